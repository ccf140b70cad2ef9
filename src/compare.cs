/*
 * Plain data types for comparing copied trades: a JTrade is one order, a CompareRow puts a master
 * trade beside its slave copy and turns price gaps into pips, a ComparePair sums up one
 * master-to-slave link, and a CompareResult gathers rows, notes, pip sizes per symbol and log end
 * times per slave. Logic lives only in the read-only getters.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>1 件の注文。決済済みなら Close* あり。</summary>
    public class JTrade
    {
        public string Terminal, TerminalName, Platform, Account, Ticket, Side, Symbol;
        public double Lots, OpenPrice;
        public DateTime OpenAt;
        public double? ClosePrice;
        public DateTime? CloseAt;
        public int CloseCount;
        public double SL, TP;
        public DateTime? SentAt;

        /// <summary>
        /// Only the exact string "buy" gives +1; anything else, including null or "Buy", counts as
        /// a sell.
        /// </summary>
        public int Dir { get { return Side == "buy" ? 1 : -1; } }
        /// <summary>
        /// Signed result in price units, positive when the trade gained: a buy opened at 1.1000 and
        /// closed at 1.1020 gives +0.0020, and a sell at the same prices gives -0.0020. Stays null
        /// while the order is open.
        /// </summary>
        public double? Move { get { return ClosePrice.HasValue ? (ClosePrice.Value - OpenPrice) * Dir : (double?)null; } }
    }

    /// <summary>1 件の約定を、マスターとスレーブで比べた行。</summary>
    public class CompareRow
    {
        public JTrade Master, Slave;
        public DateTime At;
        public string MasterAccount = "", MasterTicket = "", SlaveTicket = "", SlaveTerminal = "";
        public string Symbol = "";
        public double? OpenAdv, CloseAdv, MoveDiff;   // 有利 +
        public double? OpenDelayMs, CloseDelayMs;
        public string State = "";
        public string StateLevel = "";
        public bool OpenFromSend;             // 取引を取った時刻でなく送信時刻で測っているか
        public double Pip = 1.0;              // その通貨ペア 1pip の値段。pips 表示はこれで割る
        public string SlaveTerminalId = "";
        /// <summary>
        /// Divides a price gap by the pip size and rounds to 2 decimals, for example 0.00123 with a
        /// pip of 0.0001 gives 12.3. Null stays null.
        /// </summary>
        static double? P(double? v, double pip) { return v.HasValue ? (double?)Math.Round(v.Value / pip, 2) : null; }
        public double? OpenPips { get { return P(OpenAdv, Pip); } }     // 値段の差を pip に換えたもの
        public double? ClosePips { get { return P(CloseAdv, Pip); } }
        public double? DiffPips { get { return P(MoveDiff, Pip); } }
        public double? MasterPips { get { return Master == null ? (double?)null : P(Master.Move, Pip); } }
        public double? SlavePips { get { return Slave == null ? (double?)null : P(Slave.Move, Pip); } }
    }

    /// <summary>マスターとスレーブの組。</summary>
    public class ComparePair
    {
        public string Master = "";       // 口座番号（空ならマスター不明）
        public string SlaveId = "";      // terminal id
        public string SlaveLabel = "";   // 端末名
        public string SlaveAccount = ""; // 分かっていれば
        public int Count;                // 件数
        public string Label
        {
            // SlaveLabel is shown only when SlaveId is set. Otherwise a placeholder is shown, even
            // if a label exists.
            get { return (Master.Length > 0 ? Master : "（マスター不明）") + " → " + (SlaveId.Length > 0 ? SlaveLabel : "（コピーしたスレーブなし）") + "　" + Count + " 件"; }
        }
        /// <summary>
        /// With an empty Master the key is "|" plus SlaveId, so each slave without a known master
        /// still gets its own key.
        /// </summary>
        public string Key { get { return Master + "|" + SlaveId; } }
        public override string ToString() { return Label; }
    }

    /// <summary>マスターの約定履歴とスレーブの約定履歴を、突き合わせた結果。</summary>
    public class CompareResult
    {
        public int Terminals, Files, Links;
        public List<CompareRow> Rows = new List<CompareRow>();
        public List<string> Notes = new List<string>();
        public Dictionary<string, double> PipSizes = new Dictionary<string, double>();  // 通貨ペアごとの 1pip の値段
        public Dictionary<string, DateTime> SlaveLogEnd = new Dictionary<string, DateTime>();
    }
}
