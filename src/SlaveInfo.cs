using System;
using System.Collections.Generic;
using System.Globalization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// スレーブEAが書き出した共有メモリを読んだもの。行は「|」区切り、列は「,」区切り。
    ///   ID,口座番号,マジック番号,運用銘柄,EAバージョン,プラットフォーム,デモ(1/0)
    ///   TIME,時刻
    ///   STATE,コード,理由   （STATE,DEINIT,理由 のときはEA停止）
    ///   MASTER,マスター口座,死活(1=生存),マスター口座のポジション数
    ///   POS,スレーブ側ポジション数,有効対応表件数
    ///   PL,実現損益,含み損益,日次損失上限額,日次利益上限額,口座通貨
    ///   CNT,反映済,決済済,スキップ,エラー,自意思手動決済,仮想決済,警告
    ///   ERR,直近エラー文
    ///   SKIP,スキップ理由文
    ///   SKPL,理由コード,チケット
    ///   VIRT,仮想決済の文
    ///   VIRTL,チケット...
    ///   WARN,直近警告文
    ///   CLSL,スレーブ側が決済した注文
    ///   POSL,スレーブ側ポジション一覧。最後の列は対応するマスター口座のチケット
    /// </summary>
    public class SlaveInfo
    {
        public string Login = "";
        public string Magic = "";
        public string Symbol = "";
        public string Version = "";
        public string Platform = "";
        /// <summary>
        /// Set only from a TIME record that parses as a long; Parse discards the whole snapshot
        /// when this stays zero or below.
        /// </summary>
        public long Time;
        public bool Demo;
        public bool Deinit;
        public int DeinitReason;
        public bool MasterAlive;
        public int MasterPos;
        public int SlavePos;
        public int ActiveMap;
        public double Realized;
        public double Floating;
        public double LossLimit;
        public double ProfitLimit;
        /// <summary>スレーブ口座の通貨</summary>
        public string Currency = "";
        public int CntOpen;
        public int CntClose;
        public int CntSkip;
        public int CntError;
        public int CntSelfStall;
        public int CntVirtual;
        public int CntWarn;
        /// <summary>
        /// Stays -1 when there is no STATE record, or only a STATE,DEINIT one; any non-zero code,
        /// including -1, makes SlaveView show StateText and rate the slave warn or worse.
        /// </summary>
        public int Code = -1;
        public string StateText = "";
        public string MasterAccount = "";
        public string LastError = "";
        public string SkipText = "";
        public List<KeyValuePair<string, string>> Skips = new List<KeyValuePair<string, string>>();
        public string VirtualText = "";
        /// <summary>VIRTL行に載ったチケット</summary>
        public List<string> VirtualTickets = new List<string>();
        public string WarnText = "";
        public List<ShmPosition> Positions = new List<ShmPosition>();
        public List<ShmClose> Closes = new List<ShmClose>();
        public DateTime ReadAt;

        /// <summary>
        /// Compares the number of POSL rows with the count announced in the POS record; e.g. POS,3
        /// with two POSL rows gives false.
        /// </summary>
        public bool PositionsComplete { get { return Positions.Count == SlavePos; } }

        /// <summary>マスターのポジション一覧と紐づけができる内容か。
        /// マスターチケットが空の行が一つでもあれば紐づけができない</summary>
        public bool Linkable
        {
            get
            {
                if (Positions.Count == 0) return SlavePos == 0;        // 0件はマスターと突き合わせられる
                // A single POSL row with an empty ninth column, including one too short to have
                // it, makes the whole set unlinkable.
                foreach (ShmPosition p in Positions)
                    if (p.MasterTicket.Length == 0) return false;
                return true;
            }
        }

        /// <summary>コード6で、理由に「対応表」を含むとき</summary>
        public bool MapUnreadable { get { return Code == 6 && StateText.IndexOf("対応表", StringComparison.Ordinal) >= 0; } }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads as 1.5 whatever the machine locale;
        /// empty or invalid text gives 0.0.
        /// </summary>
        private static double D(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
        }

        /// <summary>
        /// Empty or non-numeric text gives 0, so a missing count column reads as zero.
        /// </summary>
        private static int I(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }

        /// <summary>
        /// Bounds-checked column access: At(c, 9) on an eight-column row returns an empty string.
        /// </summary>
        private static string At(string[] a, int i) { return i < a.Length ? a[i] : ""; }

        public static SlaveInfo Parse(string text)
        {
            // A snapshot lacking either the SLV, header or the <END> marker is not parsed at all.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("SLV,") || !text.Contains("<END>")) return null;

            SlaveInfo s = new SlaveInfo();
            foreach (string line in text.Split('|'))
            {
                // Split yields at least one element, so c[0] exists even for an empty record; the
                // SLV header and <END> records match no case and are ignored.
                string[] c = line.Split(',');
                switch (c[0])
                {
                    case "TIME": { long t; if (long.TryParse(At(c, 1), out t)) s.Time = t; break; }
                    case "ID": s.Login = At(c, 1); s.Magic = At(c, 2); s.Symbol = At(c, 3); s.Version = At(c, 4); s.Platform = At(c, 5); s.Demo = At(c, 6) == "1"; break;
                    case "STATE":
                        // A DEINIT state sets only Deinit and DeinitReason, leaving Code and
                        // StateText at their defaults.
                        if (At(c, 1) == "DEINIT") { s.Deinit = true; s.DeinitReason = I(At(c, 2)); }
                        else { s.Code = I(At(c, 1)); s.StateText = At(c, 2); }
                        break;
                    case "MASTER": s.MasterAccount = At(c, 1); s.MasterAlive = At(c, 2) == "1"; s.MasterPos = I(At(c, 3)); break;
                    case "POS": s.SlavePos = I(At(c, 1)); s.ActiveMap = I(At(c, 2)); break;
                    case "PL":
                        s.Realized = D(At(c, 1));
                        s.Floating = D(At(c, 2));
                        s.LossLimit = D(At(c, 3));
                        s.ProfitLimit = D(At(c, 4));
                        s.Currency = At(c, 5).Trim();
                        break;
                    case "CNT": s.CntOpen = I(At(c, 1)); s.CntClose = I(At(c, 2)); s.CntSkip = I(At(c, 3)); s.CntError = I(At(c, 4)); s.CntSelfStall = I(At(c, 5)); s.CntVirtual = I(At(c, 6)); s.CntWarn = I(At(c, 7)); break;
                    case "ERR": s.LastError = At(c, 1); break;
                    case "SKIP": s.SkipText = At(c, 1); break;
                    case "VIRT": s.VirtualText = At(c, 1); break;
                    case "VIRTL":
                        // Every column after the tag is a ticket; blank columns, e.g. from a
                        // trailing comma, are dropped after trimming.
                        for (int i = 1; i < c.Length; ++i)
                        {
                            string v = c[i].Trim();
                            if (v.Length > 0) s.VirtualTickets.Add(v);
                        }
                        break;
                    case "WARN": s.WarnText = At(c, 1); break;
                    case "SKPL":
                        // Records with fewer than three columns are skipped; each kept entry pairs
                        // the reason code (Key) with the ticket (Value).
                        if (c.Length >= 3) s.Skips.Add(new KeyValuePair<string, string>(At(c, 1), At(c, 2)));
                        break;
                    case "CLSL":
                        // CLSL: Ticket,Side,Symbol,Lots,OpenPrice,ClosePrice,CloseTime,RefTicket[,金額欄]
                        {
                            // Rows shorter than eight columns are dropped; the row and the start
                            // index 9 of the optional amount columns go to ShmReader.ReadMoney.
                            if (c.Length < 8) break;
                            ShmClose sc = new ShmClose();
                            sc.Ticket = At(c, 1); sc.Side = At(c, 2); sc.Symbol = At(c, 3);
                            sc.Lots = D(At(c, 4)); sc.OpenPrice = D(At(c, 5)); sc.ClosePrice = D(At(c, 6));
                            // Parsed through D and cast, so a fractional value is truncated toward
                            // zero.
                            sc.CloseTime = (long)D(At(c, 7));
                            sc.RefTicket = At(c, 8);
                            ShmReader.ReadMoney(sc, c, 9);
                            s.Closes.Add(sc);
                            break;
                        }
                    case "POSL":
                        // POSL: ticket,side,symbol,vol,open,sl,tp,age秒,マスターチケット
                        s.Positions.Add(new ShmPosition {
                            Ticket = At(c, 1), Type = At(c, 2), Symbol = At(c, 3),
                            Volume = D(At(c, 4)), Price = D(At(c, 5)), Sl = D(At(c, 6)), Tp = D(At(c, 7)),
                            AgeSeconds = (long)D(At(c, 8)),
                            MasterTicket = At(c, 9),
                        });
                        break;
                }
            }
            // A snapshot without a positive TIME value is discarded as a whole, even if other
            // records parsed.
            return s.Time > 0 ? s : null;
        }
    }

}
