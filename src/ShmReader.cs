/*
 * Reads the snapshot text that an MT4/MT5 terminal writes into a named shared-memory block and
 * turns it into position and close records. ShmReader opens the block read-only, and Read returns
 * the body only after ReadStable has read the same length and the same bytes twice. The static
 * Parse methods split that text on '|' into lines and on ',' into fields. The first field tags
 * TIME, ACC, PLT, CMD and CLS lines, and any other line is treated as a position. ShmClose and
 * ShmPosition hold the parsed values and format them for Japanese display. Read returns null until
 * Open succeeds, and Read, Open and Close share one lock, so the view is not disposed during a
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>共有メモリから読んだクローズ1件（CLS 行）。値は配信元の表示値（修正しない）</summary>
    public class ShmClose
    {
        public string Ticket = "";
        public string Side = "";     // BUY / SELL
        public string Symbol = "";
        public string RefTicket = ""; // CLS 行の 9 番目の欄（無ければ空）
        public double Lots;
        public double OpenPrice;
        public double ClosePrice;
        public long   CloseTime;     // Unix秒
        // 損益（行に載っているときだけある。無いものは「不明」のまま）
        public bool   HasMoney;
        public double Profit;
        public double Swap;
        public double Commission;
        /// <summary>
        /// The sum is rounded to two decimals. For example, Profit 10, Swap -0.5 and Commission
        /// -1.234 give 8.266, which becomes 8.27.
        /// </summary>
        public double Net { get { return Math.Round(Profit + Swap + Commission, 2); } }
        public string SideJp { get { return Side == "BUY" ? "買い" : (Side == "SELL" ? "売り" : Side); } }
        /// <summary>
        /// Returns an empty string when HasMoney is false, so callers can append the result without
        /// checking it first.
        /// </summary>
        public string MoneyText(string currency)
        {
            if (!HasMoney) return "";
            return "　損益 " + MoneyShort(currency);
        }
        public string MoneyShort(string currency)
        {
            if (!HasMoney) return "";
            // The three format sections give a signed value with no sign on zero. For example, Net
            // 1234.5 with "USD" gives "+1,234.5 USD", and Net 0 gives "0".
            return Net.ToString("+#,0.##;-#,0.##;0", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(currency) ? "" : " " + currency);
        }

        // 「このクローズ」の一意キー（チケット・決済時刻・ロット・決済価格）
        public string EventKey
        {
            get
            {
                var inv = CultureInfo.InvariantCulture;
                // The invariant culture keeps '.' as the decimal mark, and the formats drop
                // trailing zeros. For example, ticket 123, close time 1700000000, lots 0.10 and
                // close price 1.23450 give "123|1700000000|0.1|1.2345". Partial closes of one
                // ticket that differ in time, lots or price therefore get different keys.
                return Ticket + "|" + CloseTime.ToString(inv) + "|" + Lots.ToString("0.####", inv) + "|" + ClosePrice.ToString("0.#####", inv);
            }
        }
    }

    public class ShmPosition
    {
        public string Ticket = "";
        public string Type = "";       // BUY / SELL / BUY_LIMIT / STOP系 ...
        public string Symbol = "";
        public double Volume;
        public double Price;
        public double Sl;
        public double Tp;
        public long   Magic;
        public string Comment = "";
        public string MasterTicket = "";
        public long   AgeSeconds;

        /// <summary>
        /// This is true for any Type other than exactly BUY or SELL, including an empty or unknown
        /// type.
        /// </summary>
        public bool IsPending { get { return Type != "BUY" && Type != "SELL"; } }

        public string SideJp
        {
            get
            {
                // Unknown types fall through to the raw Type string.
                switch (Type)
                {
                    case "BUY": return "買い";
                    case "SELL": return "売り";
                    case "BUY_LIMIT": return "買い指値";
                    case "SELL_LIMIT": return "売り指値";
                    case "BUY_STOP": return "買い逆指値";
                    case "SELL_STOP": return "売り逆指値";
                    case "BUY_STOP_LIMIT": return "買いストップリミット";
                    case "SELL_STOP_LIMIT": return "売りストップリミット";
                    default: return Type;
                }
            }
        }

        public string AgeJp
        {
            get
            {
                // Each larger unit uses integer division, so remainders are dropped. For example,
                // 3725 gives "1 時間 2 分" and 90000 gives "1 日 1 時間". Negative ages land in this
                // first branch.
                if (AgeSeconds < 60) return AgeSeconds + " 秒";
                if (AgeSeconds < 3600) return (AgeSeconds / 60) + " 分";
                if (AgeSeconds < 86400) return (AgeSeconds / 3600) + " 時間 " + ((AgeSeconds % 3600) / 60) + " 分";
                return (AgeSeconds / 86400) + " 日 " + ((AgeSeconds % 86400) / 3600) + " 時間";
            }
        }
    }

    /// <summary>
    /// MT4/MT5 側が作った共有メモリを読み取り専用で開いて読む。
    /// 先頭 4 バイトが本文のバイト数、その後に UTF-16 の本文が続く。
    /// 書き込み途中の本文は捨てる。
    /// </summary>
    public class ShmReader
    {
        /// <summary>
        /// The view spans this whole size, so the largest body ReadStable accepts is MapSize - 4 =
        /// 1048572 bytes.
        /// </summary>
        public const int MapSize = 1024 * 1024;  // 書く側と同じ大きさ
        public const int ReadTries = 3; // 読み取り途中・前後で不一致のときの再試行回数

        public readonly string Name;  // 共有メモリの名前
        private MemoryMappedFile _mmf;
        private MemoryMappedViewAccessor _view;
        private readonly object _sync = new object(); // 読みながら閉じないよう直列化
        public int  LastError;   // 直近の失敗理由（0=成功 / 2=無い / 5=権限なし / -1=その他）
        public long OpenedMs;    // いつ開いたか（MonoClock）

        public ShmReader(string name) { Name = name; }
        public bool IsOpen { get { return _view != null; } }

        public bool Open()
        {
            lock (_sync)
            {
                // Calling Open again on an open reader does nothing and reports success.
                if (_view != null) return true;
                try
                {
                    // OpenExisting never creates the block, so it fails until the writer has made
                    // it.
                    _mmf = MemoryMappedFile.OpenExisting(Name, MemoryMappedFileRights.Read);
                    _view = _mmf.CreateViewAccessor(0, MapSize, MemoryMappedFileAccess.Read);
                    LastError = 0;
                    OpenedMs = MonoClock.Ms;
                    return true;
                }
                catch (FileNotFoundException) { LastError = 2; }
                catch (UnauthorizedAccessException) { LastError = 5; }
                catch (Exception) { LastError = -1; }
                // If the mapping opened but the view failed, this releases the mapping, so IsOpen
                // stays false.
                CloseCore();
                return false;
            }
        }

        public void Close() { lock (_sync) { CloseCore(); } }
        private void CloseCore()
        {
            if (_view != null) { _view.Dispose(); _view = null; }
            if (_mmf != null) { _mmf.Dispose(); _mmf = null; }
            // An OpenedMs of zero therefore means the reader is not open.
            OpenedMs = 0;
        }

        /// <summary>書き込み済み本文を返す。読めないときは null</summary>
        public string Read()
        {
            lock (_sync)
            {
                if (_view == null) return null;
                try
                {
                    // Copies the view into a local so the lambdas read the same accessor
                    // throughout the call.
                    var v = _view;
                    // The length prefix sits at offset 0 and the body starts at offset 4. An
                    // accessor exception below returns null but leaves the view open.
                    return ReadStable(() => v.ReadInt32(0), (n) => { var b = new byte[n]; v.ReadArray(4, b, 0, n); return b; }, ReadTries);
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>共有メモリの読み出し本体：異常値を弾き、前後で揃えて読み、途中読みは読み直す。末尾記号が無ければ null</summary>
        internal static string ReadStable(Func<int> readLen, Func<int, byte[]> readBody, int tries)
        {
            for (int t = 0; t < tries; t++)
            {
                if (t > 0) PauseBeforeRetry(t); // 書く側が書き終えるのを少し待つ
                int n = readLen();
                // A zero length is treated as not yet ready and is retried. If every try sees
                // zero, the result is null.
                if (n == 0) continue;
                // Impossible lengths fail at once with no retry: negative values, values above
                // 1048572, and odd counts, which cannot be whole UTF-16 text.
                if (n < 0 || n > MapSize - 4 || (n % 2) != 0) return null;
                var a = readBody(n);
                // The length is checked before and after each body read, and the body is read
                // twice. A mismatch means the writer changed the block during the read, so the
                // loop tries again.
                if (readLen() != n) continue;
                var b = readBody(n);
                if (readLen() != n || !SameBytes(a, b)) continue;
                // Encoding.Unicode is UTF-16 little-endian, so n = 10 bytes gives 5 characters.
                // Trailing NUL characters are removed before the end-marker check.
                string text = Encoding.Unicode.GetString(a).TrimEnd('\0');
                if (RequireEnd && !text.EndsWith("<END>", StringComparison.Ordinal)) return null;
                return text;
            }
            return null;
        }
        private static void PauseBeforeRetry(int t) // 再試行の前に 25µs×回数だけ待つ
        {
            // The pause spins on Stopwatch ticks for 25 µs times the try number: 25 µs before the
            // second try and 50 µs before the third. It runs while Read still holds the lock.
            long end = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.000025 * t);
            do { } while (Stopwatch.GetTimestamp() < end);
        }
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>本文の TIME 行から Unix 秒を取る（無ければ -1）</summary>
        public static long ParseTime(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            int idx = text.IndexOf("TIME,", StringComparison.Ordinal);
            if (idx < 0) return -1;
            // The value runs from after "TIME," up to the next '|'. For example,
            // "TIME,1700000000|ACC,..." gives 1700000000. A TIME field with no following '|' gives
            // -1.
            int end = text.IndexOf('|', idx);
            if (end < 0) return -1;
            long v;
            return long.TryParse(text.Substring(idx + 5, end - idx - 5), out v) ? v : -1;
        }

        /// <summary>ローカル時刻からの Unix 秒（MQL の TimeLocal() 相当）</summary>
        public static long NowMqlLocal()
        {
            // The result counts local wall-clock time as if it were UTC, matching a local-time
            // Unix value rather than true UTC seconds.
            return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>本文の BUY/SELL ポジション件数を数える。EMPTY は 0 件</summary>
        public static int CountPositions(string text)
        {
            // "|EMPTY" anywhere in the text means zero positions, whatever else the text contains.
            if (string.IsNullOrEmpty(text) || text.Contains("|EMPTY")) return 0;
            int n = 0;
            foreach (string part in text.Split('|'))
            {
                if (part.Length == 0 || part.StartsWith("TIME,") || part.StartsWith("ACC,") || part.StartsWith("PLT,") || part.StartsWith("CMD,") || part.StartsWith("CLS,") || part.StartsWith("<END>"))
                    continue;
                int commas = 0;
                foreach (char c in part) if (c == ',') commas++;
                // Lines with fewer than 9 commas (10 fields) are skipped, the same minimum
                // ParsePositions uses.
                if (commas < 9) continue;
                var f = part.Split(',');
                if (f.Length < 2) continue;
                // Only BUY and SELL count, so pending orders that ParsePositions returns are not
                // counted here.
                if (f[1] == "BUY" || f[1] == "SELL") n++;
            }
            return n;
        }

        /// <summary>本文の PLT 行から取引基盤（MT4/MT5）を取る。無い・不明なら空</summary>
        public static string ParsePlatform(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string part in text.Split('|'))
                if (part.StartsWith("PLT,", StringComparison.Ordinal))
                {
                    string v = part.Substring(4).Trim();
                    // Only the first PLT line is examined, and any value other than MT4 or MT5
                    // gives "".
                    return (v == "MT4" || v == "MT5") ? v : "";
                }
            return "";
        }

        /// <summary>本文から tag で始まるクローズ行（既定は CLS）を読む。損益の欄があれば併せて読む</summary>
        public static List<ShmClose> ParseCloses(string text, string tag)
        {
            var list = new List<ShmClose>();
            if (string.IsNullOrEmpty(text)) return list;
            // The comma is included so that tag "CLS" does not also match a line such as "CLSX,".
            string wanted = tag + ",";
            foreach (string part in text.Split('|'))
            {
                if (!part.StartsWith(wanted, StringComparison.Ordinal)) continue;
                string[] f = part.Split(',');
                // The expected layout is tag,ticket,side,symbol,lots,open,close,closeTime,
                // optionally followed by a reference and profit,swap,commission. Shorter lines are
                // dropped.
                if (f.Length < 8) continue;
                var c = new ShmClose();
                c.Ticket = f[1];
                c.Side = f[2];
                c.Symbol = f[3];
                c.Lots = Num(f[4]);
                c.OpenPrice = Num(f[5]);
                c.ClosePrice = Num(f[6]);
                c.CloseTime = (long)Num(f[7]);
                if (f.Length > 8) c.RefTicket = f[8]; // 9 番目（無ければ空）
                // Money fields 9 to 11 are read only when the line has at least 12 fields.
                ReadMoney(c, f, 9);
                list.Add(c);
            }
            return list;
        }

        public static string Px(double v)
        {
            // At least two decimals and at most five are shown. For example, 1.5 gives "1.50" and
            // 1.234567 gives "1.23457".
            return v.ToString("0.00###", CultureInfo.InvariantCulture);
        }

        public static List<ShmPosition> ParsePositions(string text)
        {
            var list = new List<ShmPosition>();
            if (string.IsNullOrEmpty(text) || text.Contains("|EMPTY")) return list;
            foreach (string part in text.Split('|'))
            {
                if (part.Length == 0 || part.StartsWith("TIME,") || part.StartsWith("ACC,") || part.StartsWith("CMD,") || part.StartsWith("PLT,") || part.StartsWith("CLS,") || part.StartsWith("<END>"))
                    continue;
                string[] f = part.Split(',');
                // The fields are ticket,type,symbol,volume,price,sl,tp,magic,comment,age.
                // MasterTicket is not filled by this parser.
                if (f.Length < 10) continue;
                var p = new ShmPosition();
                p.Ticket = f[0];
                p.Type = f[1];
                p.Symbol = f[2];
                p.Volume = Num(f[3]);
                p.Price = Num(f[4]);
                p.Sl = Num(f[5]);
                p.Tp = Num(f[6]);
                p.Magic = (long)Num(f[7]);
                p.Comment = f[8];
                p.AgeSeconds = (long)Num(f[9]);
                list.Add(p);
            }
            return list;
        }

        private static double Num(string s)
        {
            double v;
            // An unparsable field becomes 0.0, so a garbled price or volume reads as zero instead
            // of failing the line.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
        }

        /// <summary>CLS 行の損益 3 つ（利益・スワップ・手数料）を読む。無い行・欠けた行・数になっていない行は何もしない（HasMoney のまま）</summary>
        public static void ReadMoney(ShmClose x, string[] p, int at)
        {
            double profit, swap, commission;
            var inv = CultureInfo.InvariantCulture;
            var style = NumberStyles.Float;
            // All three values must parse. If any one fails, none is stored and HasMoney stays
            // false.
            if (p.Length >= at + 3 && double.TryParse(p[at], style, inv, out profit) && double.TryParse(p[at + 1], style, inv, out swap) && double.TryParse(p[at + 2], style, inv, out commission))
            {
                x.HasMoney = true;
                x.Profit = profit; x.Swap = swap; x.Commission = commission;
            }
        }

        /// <summary>本文の ACC 行から口座通貨を取る（無ければ空）</summary>
        public static string ParseCurrency(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string part in text.Split('|'))
                if (part.StartsWith("ACC,"))
                {
                    string[] f = part.Split(',');
                    // Only the first ACC line is used, and the currency is its fifth field.
                    return f.Length >= 5 ? f[4].Trim() : "";
                }
            return "";
        }

        /// <summary>本文の ACC 行から現在残高を取る（無ければ null）</summary>
        public static double? ParseBalance(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (string part in text.Split('|'))
                if (part.StartsWith("ACC,"))
                {
                    string[] f = part.Split(',');
                    double v;
                    // The balance is the second field of the first ACC line. A non-numeric value
                    // gives null even if a later ACC line exists.
                    if (f.Length >= 2 && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
                    return null;
                }
            return null;
        }

        /// <summary>
        /// This is a static flag, so changing it affects every reader in the process.
        /// </summary>
        public static bool RequireEnd = true;                // <END> が本文の必須条件
    }
}
