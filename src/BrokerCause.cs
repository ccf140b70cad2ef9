/*
 * Turns the text of a failed-copy alert into a BrokerCause. Classify looks for an MT5 RetCode
 * first and looks for an MT4 Err code only if that pattern is absent or its number does not parse.
 * It then looks the number up in the matching table, whose entry gives the kind, the English code
 * name and whether the broker side is to blame. The kind picks the Japanese title from Titles, and
 * AdviceOf later maps the same kind to advice text. Retry seconds and the copied symbol and side
 * come from the same text through their own patterns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    // ------------------------------------------------------------------
    // 業者からの応答（MT4／MT5 の戻り値）と「警報の原因」
    //   約定が通らなかったときの警報の文にあるブローカーの戻り値
    //   （MT5 は RetCode・MT4 は Err）を、
    //     ① 事象名（誰にでもすぐ分かる日本語）
    //     ② 直し方
    //   に直す。辞書にない番号は原因なし（null）とする。
    // ------------------------------------------------------------------
    public class BrokerCause
    {
        // 原因が業者側のものかは警報の重さを決める：値段が出ていない・
        // 相場が滑ったは一時的なことが多く、証拠金・ロット・SL/TP は
        // スレーブ口座側の設定の問題なので重い警報に分ける
        public bool BrokerSide;

        // 送り直そうとした秒数（取れていなければ 0）
        public int RetrySec;

        /// <summary>
        /// Broker-side causes such as no price, requote or a closed market give a warning.
        /// Account-side causes such as margin, volume or stops give a critical level.
        /// </summary>
        public Level Level
        { get { return BrokerSide ? Level.Warn : Level.Critical; } }

        public string SideJp
        {
            get
            {
                // Only the exact uppercase strings BUY and SELL are translated; anything else,
                // including an empty string, passes through unchanged.
                if (Side == "BUY") return "買い";
                if (Side == "SELL") return "売り";
                return Side;
            }
        }

        // 警報の一文・見送りのメールに混ぜる。値がなければ空
        public string What
        {
            get
            {
                // With no symbol nothing is said, even if Side is set. Example: Symbol USDJPY with
                // Side SELL gives USDJPY, a space and 売り; with an empty Side it is just USDJPY.
                if (Symbol.Length == 0) return "";
                return Symbol + (Side.Length > 0 ? " " + SideJp : "");
            }
        }

        /// <summary>
        /// Puts the numeric code in full-width parentheses after the name, e.g. Requote and 10004
        /// become Requote（10004）.
        /// </summary>
        public string CodeText
        { get { return CodeName + "（" + Code + "）"; } }

        // この文からコピー対象の銘柄と方向をさがす
        public static bool TryTarget(string text, out string symbol, out string side)
        {
            // Both outputs are set to empty before any check, so callers get empty strings rather
            // than null when false is returned.
            symbol = ""; side = "";
            if (string.IsNullOrEmpty(text)) return false;
            Match m = TargetRe.Match(text);
            if (!m.Success) return false;
            // Group 1 is the non-space token after コピー対象 and group 2 is BUY or SELL; the word
            // boundary rejects text such as BUYX.
            symbol = m.Groups[1].Value;
            side = m.Groups[2].Value;
            return true;
        }

        // 警報の文からブローカーの戻り値を探す。無ければ null
        public static BrokerCause Classify(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            Def def = null;
            int code = 0;
            // MT4 is tried only when the MT5 pattern fails or its digits overflow int. An MT5 code
            // that matches but is not in the table does not fall back to MT4 and ends in null.
            Match m = Mt5Re.Match(text);
            if (m.Success && int.TryParse(m.Groups[1].Value, out code))
                Mt5.TryGetValue(code, out def);
            else
            {
                m = Mt4Re.Match(text);
                if (m.Success && int.TryParse(m.Groups[1].Value, out code))
                    Mt4.TryGetValue(code, out def);
            }
            // Text with neither pattern, or a code absent from its table, gives no cause at all.
            if (def == null) return null;

            BrokerCause c = new BrokerCause();
            c.Kind = def.Kind;
            c.Code = code.ToString();
            c.CodeName = def.Name;
            c.BrokerSide = def.Broker;
            // Titles has an entry for every kind used in both tables, so this lookup succeeds for
            // any def reached here.
            c.Title = Titles[def.Kind];
            c.Raw = text;

            Match rm = RetryRe.Match(text);
            // If the retry phrase is missing or its number does not parse, RetrySec stays 0.
            if (rm.Success) int.TryParse(rm.Groups[1].Value, out c.RetrySec);

            // 警報の文にはコピー対象（銘柄と方向）が入る
            Match tm = TargetRe.Match(text);
            // Without a target phrase Symbol and Side keep their empty defaults, so What returns
            // an empty string.
            if (tm.Success)
            {
                c.Symbol = tm.Groups[1].Value;
                c.Side = tm.Groups[2].Value;
            }
            return c;
        }

        // 種別（reject・closed ...）からブローカーの直し方を返す
        public static string AdviceOf(string kind)
        {
            string a;
            // A null or unknown kind gives an empty string rather than null.
            return kind != null && Advices.TryGetValue(kind, out a) ? a : "";
        }

        // 警報の識別名（検知ごとに付く接尾辞）から種別を取る。
        // 原因付きの識別名（cause-reject-2026-05-21_06:00 など）以外は null
        public static string KindOfKey(string key)
        {
            string k = key ?? "";
            // The numbers are the prefix lengths, and slave-cause- does not start with cause-, so
            // the checks never overlap. Example: cause-reject-x gives reject, slave-cause-money
            // gives money, and cause- alone gives an empty string.
            string rest = k.StartsWith("cause-") ? k.Substring(6)
                : k.StartsWith("slave-cause-") ? k.Substring(12) : null;
            if (rest == null) return null;
            int cut = rest.IndexOf('-');
            return cut >= 0 ? rest.Substring(0, cut) : rest;
        }

        // 見送り警報の一文（銘柄・コード名（コード）・規定秒数の全部を言う）
        public static string SkipLine(IList<string> whats, IList<string> codes, int retrySec)
        {
            StringBuilder s = new StringBuilder();
            // Example: targets USDJPY and EURUSD, code Requote（10004） and retry 30 give
            // USDJPY・EURUSD の新規のコピーを見送りました（30秒間送り直しても通りませんでした：Requote（10004））. With retry 0 the
            // bracket holds only the codes.
            s.Append(whats.Count > 0
                ? string.Join("・", ToArray(whats)) + " の新規のコピーを見送りました"
                : "新規のコピーを見送りました");
            s.Append(retrySec > 0 ? "（" + retrySec + "秒間送り直しても通りませんでした："
                : "（");
            s.Append(string.Join("／", ToArray(codes))).Append("）");
            return s.ToString();
        }

        private static string[] ToArray(IList<string> l)
        {
            // Builds an array sized exactly to the list so string.Join can be given a plain string
            // array.
            string[] a = new string[l.Count];
            l.CopyTo(a, 0);
            return a;
        }

        // ---------------- 警報の中身から決まるもの ----------------
        public string Kind = "";
        public string Code = "";
        public string CodeName = "";
        public string Title = "";
        public string Symbol = "";
        public string Side = "";
        public string Raw = "";

        // 口座・マジックナンバー・実行環境・口座名
        // （警報の文から作ったときは空のまま）
        public string Login = "";
        public string Magic = "";
        public string Platform = "";
        public string Nick = "";

        // ---------------- 原因の辞書 ----
        private static readonly Dictionary<int, Def> Mt5 = new Dictionary<int, Def>
        {
            // broker=true：業者が出していない・相場が滑った（一時的なことが多い）
            {10021, new Def("noprice", "No prices", true)},
            {10004, new Def("requote", "Requote", true)},
            {10020, new Def("requote", "Prices changed", true)},
            {10006, new Def("reject", "Request rejected", true)},
            {10017, new Def("disabled", "Trade disabled", true)},
            {10018, new Def("closed", "Market closed", true)},
            {10012, new Def("timeout", "Request timeout", true)},
            {10031, new Def("noconn", "No connection", true)},
            {10024, new Def("busy", "Too many requests", true)},
            // broker=false：スレーブ口座・その注文の条件の設定の問題
            {10019, new Def("money", "No money", false)},
            {10014, new Def("volume", "Invalid volume", false)},
            {10016, new Def("stops", "Invalid stops", false)},
            {10026, new Def("autotrade", "AutoTrading disabled by server", false)},
            {10027, new Def("autotrade", "AutoTrading disabled by client", false)},
            {10030, new Def("fill", "Unsupported filling", false)},
            {10033, new Def("limit", "Orders limit", false)},
            {10040, new Def("limit", "Positions limit", false)},
        };

        /// <summary>
        /// MT4 codes use their own numbering; several codes can share one kind, e.g. 4, 137 and 141
        /// all map to busy.
        /// </summary>
        private static readonly Dictionary<int, Def> Mt4 = new Dictionary<int, Def>
        {
            {136, new Def("noprice", "Off quotes", true)},
            {138, new Def("requote", "Requote", true)},
            {135, new Def("requote", "Price changed", true)},
            {129, new Def("requote", "Invalid price", true)},
            {133, new Def("disabled", "Trade is disabled", true)},
            {132, new Def("closed", "Market is closed", true)},
            {128, new Def("timeout", "Trade timeout", true)},
            {6, new Def("noconn", "No connection", true)},
            {4, new Def("busy", "Server busy", true)},
            {137, new Def("busy", "Broker busy", true)},
            {141, new Def("busy", "Too many requests", true)},
            {134, new Def("money", "Not enough money", false)},
            {131, new Def("volume", "Invalid trade volume", false)},
            {130, new Def("stops", "Invalid stops", false)},
            {4109, new Def("autotrade", "Trade not allowed", false)},
            {4112, new Def("autotrade", "Automated trading disabled by server", false)},
            {148, new Def("limit", "Too many orders", false)},
        };

        // 事象名
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            {"noprice", "業者が価格を出していません"},
            {"requote", "価格が動いて約定しませんでした"},
            {"reject", "業者が注文を受け付けませんでした"},
            {"disabled", "この銘柄は今は取引できません"},
            {"closed", "市場が閉まっています"},
            {"timeout", "業者の応答が時間切れでした"},
            {"noconn", "業者との接続が切れています"},
            {"busy", "業者のサーバーが混み合っています"},
            {"money", "証拠金が足りません"},
            {"volume", "ロット数が業者の条件に合いません"},
            {"stops", "SL/TP の位置が業者の条件に合いません"},
            {"autotrade", "自動売買が許可されていません"},
            {"fill", "約定方式（フィルポリシー）が業者に合いません"},
            {"limit", "ポジション・注文の数が業者の上限に達しました"},
        };

        // 直し方
        private static readonly Dictionary<string, string> Advices = new Dictionary<string, string>
        {
            {"noprice", "業者側の一時的な問題で、EA の設定の問題ではありません。朝の日替わり（6時台）や指標の発表のときによく起きます。続くときは業者の状況を確認してください。"},
            {"requote", "相場が速く動いて、出した価格で約定できませんでした。一時的なものです。続くときは業者の状況を確認してください。"},
            {"reject", "業者がこの注文を受け付けませんでした。一時的なことが多いですが、続くときは業者に問い合わせてください。"},
            {"disabled", "業者がこの銘柄の取引を止めています（休場・取引時間外・一時停止など）。再開すれば元に戻ります。"},
            {"closed", "休場中です。市場が開けば元に戻ります（設定の問題ではありません）。"},
            {"timeout", "業者のサーバーの応答が遅れています。続くときは、業者のサーバーの状況と VPS の回線を確認してください。"},
            {"noconn", "MT4/5 と業者の接続が切れています。MT4/5 の右下の接続状態を確認してください。"},
            {"busy", "業者のサーバーが混み合っています。一時的なものです。"},
            {"money", "スレーブ口座の証拠金が足りません。入金するか、ロットの設定を見直してください。"},
            {"volume", "コピーするロット数が、業者の最小・最大・刻みに合っていません。ロットの設定（固定ロット・倍率など）を見直してください。"},
            {"stops", "SL/TP が業者の決めた最小の距離より近すぎます。SL/TP の設定を見直してください。"},
            {"autotrade", "MT4/5 の「自動売買」ボタンと、EA の設定の「自動売買を許可する」を確認してください。業者側で自動売買を止めている口座もあります。"},
            {"fill", "EA の設定の約定方式（フィルポリシー）を、業者に合うもの（自動など）にしてください。"},
            {"limit", "業者のポジション数・注文数の上限に達しています。不要なポジションを減らすか、業者の上限を確認してください。"},
        };

        /// <summary>
        /// The MT5 code follows 注文エラー and RetCode:, while the MT4 code sits inside (Err: …) after
        /// 送信エラー. Whitespace between the parts is optional.
        /// </summary>
        private static readonly Regex Mt5Re = new Regex(@"注文エラー\s*RetCode:\s*(\d+)");
        private static readonly Regex Mt4Re = new Regex(@"送信エラー\s*\(Err:\s*(\d+)\)");
        private static readonly Regex RetryRe = new Regex(@"(\d+)秒間送り直しても通りませんでした");
        private static readonly Regex TargetRe =
            new Regex(@"コピー対象\s+(\S+)\s+(BUY|SELL)\b");

        /// <summary>
        /// One table entry: the kind shared by MT4 and MT5, the English code name, and whether the
        /// broker side is at fault.
        /// </summary>
        private class Def
        {
            public string Kind;
            public string Name;
            public bool Broker;
            public Def(string kind, string name, bool broker)
            { Kind = kind; Name = name; Broker = broker; }
        }
    }
}
