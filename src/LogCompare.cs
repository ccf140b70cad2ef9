/*
 * Reads MetaTrader 4 and 5 terminal journals and Expert logs for a window of days, rebuilds each
 * terminal's trades keyed by account and ticket, and pairs each slave copy record with the master
 * trade it names, to report price and timing differences. Load drives the flow: for each
 * discovered terminal folder, ParseJournal fills a trade map and ParseExpert collects copy links
 * plus the current sync master account. Rows are then built, completed by Finish, re-timed by
 * ApplySendBase and given pip sizes. Pairs and ForPair group rows by master account and slave
 * terminal for display, and ExportCsv writes rows out. The only shared state is the static
 * compiled regexes, the window constants and the public SyncLookbackFiles setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    /// <summary>
    /// ログ突き合わせ レポートエンジン。
    /// マスター側(MQL4/5 Logs の日次ログ)の建て/決済と、スレーブEAのコピー記録
    /// 「注文：スレーブチケット N <- マスターチケット M (銘柄)」を突き合わせ、
    /// 各取引の『建値・決済値・建て/決済タイミングの差』を生成する。
    /// </summary>
    public static class LogCompare
    {
        /// <summary>
        /// Needs a tab on each side of an HH:mm:ss.fff field; LineTime reads its four groups, and a
        /// line without it counts as having no time.
        /// </summary>
        static readonly Regex RxTime = new Regex(@"\t(\d\d):(\d\d):(\d\d)\.(\d{3})\t", RegexOptions.Compiled);
        /// <summary>
        /// Groups: slave ticket, master ticket, and an optional symbol in parentheses; when the
        /// symbol group fails, the link gets an empty symbol.
        /// </summary>
        static readonly Regex RxLink = new Regex(@"注文：スレーブチケット (\d+) <- マスターチケット (\d+)(?: \(([^)]*)\))?", RegexOptions.Compiled);
        /// <summary>
        /// The digits after MT_Sync_ are taken as the master account the slave is synced to.
        /// </summary>
        static readonly Regex RxSync = new Regex(@"MT_Sync_(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Groups: account, ticket, side, lots, symbol, open price.
        /// </summary>
        static readonly Regex Rx4Open = new Regex(@"'(\d+)': order was opened : #(\d+) (buy|sell) ([\d.]+) (\S+) at ([\d.]+)", RegexOptions.Compiled);
        /// <summary>
        /// Group 7 is the close price; the optional "due ..." clause lets forced closes match the
        /// same pattern as normal ones.
        /// </summary>
        static readonly Regex Rx4Close = new Regex(@"'(\d+)': order #(\d+) (buy|sell) ([\d.]+) (\S+) at ([\d.]+) .*closed (?:due [a-z -]+ )?at price ([\d.]+)", RegexOptions.Compiled);
        /// <summary>
        /// An MT4 market request, queued so its time can become the send time of the open that
        /// follows.
        /// </summary>
        static readonly Regex Rx4Req = new Regex(@"'(\d+)': order (buy|sell) market ([\d.]+) (\S+)", RegexOptions.Compiled);
        /// <summary>
        /// An MT4 open that failed; it removes the matching queued request.
        /// </summary>
        static readonly Regex Rx4Fail = new Regex(@"'(\d+)': order (buy|sell) ([\d.]+) (\S+) opening at market", RegexOptions.Compiled);
        /// <summary>
        /// Group 6 is the order number; it joins the deal to a request through the byTicket map in
        /// ParseJournal.
        /// </summary>
        static readonly Regex Rx5Deal = new Regex(@"'(\d+)': deal #\d+ (buy|sell) ([\d.]+) (\S+) at ([\d.]+) done \(based on order #(\d+)\)", RegexOptions.Compiled);
        /// <summary>
        /// Either ", close #N" (group 5, the position being closed) or "sl: tp:" (groups 6 and 7)
        /// may follow; with neither, Position stays null and SL/TP stay 0.
        /// </summary>
        static readonly Regex Rx5Req = new Regex(@"'(\d+)': market (buy|sell) ([\d.]+) ([^,\s]+)(?:, close #(\d+)| sl: ([\d.]+) tp: ([\d.]+))?", RegexOptions.Compiled);
        /// <summary>
        /// Only the new values after "-&gt;" are captured (groups 3 and 4).
        /// </summary>
        static readonly Regex Rx5Modify = new Regex(@"'(\d+)': modify #(\d+) (?:buy|sell) [\d.]+ \S+ sl: [\d.]+, tp: [\d.]+ -> sl: ([\d.]+), tp: ([\d.]+)", RegexOptions.Compiled);
        /// <summary>
        /// Group 5, when present, is the position a failed close targeted; it must match the
        /// request's Position for removal.
        /// </summary>
        static readonly Regex Rx5Fail = new Regex(@"'(\d+)': (?:failed|rejected) market (buy|sell) ([\d.]+) ([^,\s]+)(?:, close #(\d+))?", RegexOptions.Compiled);
        /// <summary>
        /// Group 5 is the execution time in ms, which is subtracted from the line time to estimate
        /// when the order was sent.
        /// </summary>
        static readonly Regex Rx5Done = new Regex(@"'(\d+)': order #(\d+) (buy|sell) [\d.]+ / [\d.]+ (\S+) at \S+ done in ([\d.]+) ms", RegexOptions.Compiled);

        /// <summary>スレーブEAが同期先を記録するログを、何日前まで遡って探すか。</summary>
        public static int SyncLookbackFiles = 30;

        // ===== 対応付けの窓 =====
        const double Req4MatchSec = 10;     // MT4 注文送信〜開始
        /// <summary>
        /// Largest gap allowed between a request's time and the estimated send time of a "done"
        /// line.
        /// </summary>
        const double DoneMatchMs = 1000;    // MT5 注文送信〜約定
        /// <summary>
        /// A deal waits this many seconds of log time for its order's "done" line before it is
        /// treated as unmatched.
        /// </summary>
        const double DealWaitSec = 2;       // MT5 deal対応付け保留
        /// <summary>
        /// When a new request arrives, requests more than this many seconds older are dropped.
        /// </summary>
        const double ReqKeepSec = 60;       // MT5 注文送信の保持
        /// <summary>
        /// Used by ForPair to turn skipped copies near the slave's log end into a waiting state.
        /// </summary>
        const double LogWaitSec = 30;       // 「ログ待ち」猶予
        /// <summary>
        /// A slave log whose end is this old or older is treated as finished, so no waiting state
        /// is applied.
        /// </summary>
        const double LogStaleHours = 2;     // これより古いログ末尾では判定しない

        // 口座番号＋チケットで引くための辞書キー
        static string TicketKey(string account, string ticket) { return account + ":" + ticket; }

        /// <summary>
        /// Groups trades by ticket alone so a link whose master account is unknown can still be
        /// resolved; equal tickets from different accounts share one list.
        /// </summary>
        static Dictionary<string, List<JTrade>> ByTicket(Dictionary<string, JTrade> map)
        {
            var d = new Dictionary<string, List<JTrade>>();
            foreach (var t in map.Values)
            {
                List<JTrade> l; if (!d.TryGetValue(t.Ticket, out l)) { l = new List<JTrade>(); d[t.Ticket] = l; }
                l.Add(t);
            }
            return d;
        }

        /// <summary>
        /// With an account given, the lookup is exact; without one, the candidate whose OpenAt is
        /// nearest to near wins.
        /// </summary>
        static JTrade FindTicket(Dictionary<string, JTrade> map, Dictionary<string, List<JTrade>> idx, string account, string ticket, DateTime near)
        {
            JTrade t;
            // A known account that is absent from this map returns null even if the same ticket
            // exists under another account.
            if (!string.IsNullOrEmpty(account)) return map.TryGetValue(TicketKey(account, ticket), out t) ? t : null;
            List<JTrade> list;
            if (!idx.TryGetValue(ticket, out list)) return null;
            JTrade best = null;
            foreach (var c in list)
            {
                // Ties keep the earlier candidate. Example: near 10:00:10, candidates opened
                // 10:00:05 and 10:00:20 give gaps of 5 s and 10 s, so the first is chosen.
                if (best != null && Math.Abs((c.OpenAt - near).Ticks) >= Math.Abs((best.OpenAt - near).Ticks)) continue;
                best = c;
            }
            return best;
        }

        /// <summary>スレーブ側のMQLログから、いま同期しているマスター口座（最も新しい MT_Sync_ 記録）を探す。</summary>
        static string FindLastSync(string dir, DateTime before)
        {
            // An empty string means no master account was found.
            if (!Directory.Exists(dir)) return "";
            var day = new List<string>();
            try
            {
                foreach (var f in Directory.GetFiles(dir, "????????.log"))
                {
                    DateTime d;
                    // Takes only files dated strictly before the window start, because files
                    // inside the window are already read by ParseExpert.
                    if (FileDate(f, out d) && d < before) day.Add(f);
                }
            }
            catch { return ""; }
            // yyyyMMdd names in one folder sort by ordinal into date order, so scanning from the
            // end reads the newest file first.
            day.Sort(StringComparer.Ordinal);
            // i walks files from newest to oldest while k limits how many are opened.
            for (int i = day.Count - 1, k = 0; i >= 0 && k < SyncLookbackFiles; i--, k++)
                try
                {
                    var lines = ReadLines(day[i]);
                    for (int j = lines.Length - 1; j >= 0; j--)
                    {
                        // A plain substring check skips most lines before the regex runs.
                        if (lines[j].IndexOf("MT_Sync_", StringComparison.Ordinal) < 0) continue;
                        var m = RxSync.Match(lines[j]);
                        // Lines are scanned from the bottom, so the last sync line in the newest
                        // file that has one wins.
                        if (m.Success) return m.Groups[1].Value;
                    }
                }
                catch { }
            return "";
        }

        /// <summary>
        /// Parses with the invariant culture; unparseable text becomes 0, which later code reads as
        /// an unset SL/TP or price.
        /// </summary>
        static double D(string s)
        {
            double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>FileShare付きで読んでstring配列にするヘルパー</summary>
        static string[] ReadLines(string path)
        {
            byte[] bytes;
            // Sharing read, write and delete lets the terminal keep writing or rotating the log
            // while it is read.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The buffer is sized from the length at open; if the file turns out shorter, the
                // loop stops early and the array is trimmed to the bytes actually read.
                bytes = new byte[f.Length];
                int read = 0, n;
                while (read < bytes.Length && (n = f.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                if (read < bytes.Length) Array.Resize(ref bytes, read);
            }
            // An FF FE byte-order mark means UTF-16LE: the mark is skipped and the count is
            // rounded down to an even number (11 bytes → 9 → 8 decoded). Any other file is decoded
            // with the system default encoding.
            string text = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
                ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2 & ~1)
                : Encoding.Default.GetString(bytes);
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines; ParseJournal trims it, and
            // RxTime does not depend on it.
            return text.Split('\n');
        }

        /// <summary>日付ファイル名(yyyyMMdd.log)の日付。</summary>
        static bool FileDate(string path, out DateTime day)
        {
            // Stays MinValue when the name is not a date.
            day = DateTime.MinValue;
            var name = Path.GetFileName(path);
            // Twelve characters means eight date digits plus ".log"; names that are not a valid
            // date are rejected.
            return name.Length == 12 && DateTime.TryParseExact(name.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        /// <summary>タブで挟まれた時刻(HH:mm:ss.fff)から、その日の時刻を作る。timeなしの行はfalse。</summary>
        static bool LineTime(string line, DateTime day, out DateTime at)
        {
            // With no time found, at stays midnight of the file's day.
            at = day;
            var m = RxTime.Match(line);
            if (!m.Success) return false;
            // Builds the time by adding each component to the file's date, since the log line
            // carries only the time of day.
            at = day.AddHours(int.Parse(m.Groups[1].Value)).AddMinutes(int.Parse(m.Groups[2].Value))
                .AddSeconds(int.Parse(m.Groups[3].Value)).AddMilliseconds(int.Parse(m.Groups[4].Value));
            return true;
        }

        /// <summary>ディレクトリ直下の start 以降の日付ファイル（yyyyMMdd.log）を日付順で返す。</summary>
        static List<string> DatedFiles(string dir, DateTime start)
        {
            // A missing folder or a listing error gives an empty or partial list, never an
            // exception.
            var list = new List<string>();
            if (!Directory.Exists(dir)) return list;
            try
            {
                foreach (var f in Directory.GetFiles(dir, "????????.log"))
                {
                    DateTime d;
                    // start is inclusive, so a file dated on the first day of the window is read.
                    if (FileDate(f, out d) && d >= start) list.Add(f);
                }
            }
            catch { }
            // Ordinal order of yyyyMMdd names is date order, which ParseJournal and ParseExpert
            // rely on to carry state from one day to the next.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // ------------------------------------------------------------------
        // 銘柄 → 通貨ペアのコア＋ピップスの大きさ
        // ------------------------------------------------------------------

        static readonly HashSet<string> Currencies = new HashSet<string>(
            new[] { "USD", "EUR", "JPY", "GBP", "AUD", "NZD", "CAD", "CHF", "SGD", "HKD", "CNH", "MXN", "ZAR", "TRY", "SEK", "NOK", "DKK", "PLN", "HUF", "CZK", "THB" });
        /// <summary>
        /// Checked in this order after the currency-pair scan has failed.
        /// </summary>
        static readonly string[] Metals = { "XAU", "XAG", "GOLD", "SILVER" };

        /// <summary>銘柄名から取引通貨ペア（接尾辞 .r / m / +v は捨てる）。EURUSD.r→EURUSD, XAUUSD.a#→XAUUSD, US500.cash→US500。</summary>
        public static string SymbolCore(string symbol)
        {
            // Only the first run of letters and digits after uppercasing is kept, so "EURUSD.r"
            // becomes "EURUSD" and "US500.cash" becomes "US500".
            var m = Regex.Match((symbol ?? "").ToUpperInvariant(), @"[A-Z0-9]+");
            var sym = m.Success ? m.Value : "";
            // Returns the first six characters that form two known currency codes. Example:
            // "EURUSDM" matches EUR+USD at position 0 and gives "EURUSD".
            for (int i = 0; i + 6 <= sym.Length; i++)
                if (Currencies.Contains(sym.Substring(i, 3)) && Currencies.Contains(sym.Substring(i + 3, 3))) return sym.Substring(i, 6);
            // "XAUUSD" reaches this loop because XAU is not in Currencies; it finds XAU at 0, sees
            // USD after it, and returns "XAUUSD".
            foreach (var metal in Metals)
            {
                int i = sym.IndexOf(metal, StringComparison.Ordinal);
                if (i < 0) continue;
                int end = i + metal.Length;
                if (end + 3 <= sym.Length && Currencies.Contains(sym.Substring(end, 3))) end += 3;
                return sym.Substring(i, end - i);
            }
            // Anything else, such as an index name, is returned whole.
            return sym;
        }

        /// <summary>1pipの値幅。3/5桁値は×10される換算値を得たいので4/2桁値の大きさを使う。設定に同じ銘柄核があればそちら優先。</summary>
        public static double PipSize(string symbol, Dictionary<string, double> overrides)
        {
            // An override matches the raw symbol or its core, ignoring case; non-positive values
            // are ignored, and the first matching entry in enumeration order wins.
            var core = SymbolCore(symbol);
            if (overrides != null) foreach (var kv in overrides)
                    if (kv.Value > 0 && (string.Equals(kv.Key, symbol, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(kv.Key, core, StringComparison.OrdinalIgnoreCase))) return kv.Value;
            // A currency pair quoted in JPY, HUF or THB gets 0.01, any other pair 0.0001. Example:
            // USDJPY → 0.01, EURUSD → 0.0001.
            if (core.Length == 6 && Currencies.Contains(core.Substring(0, 3)) && Currencies.Contains(core.Substring(3, 3)))
                return core.EndsWith("JPY") || core.EndsWith("HUF") || core.EndsWith("THB") ? 0.01 : 0.0001;
            if (core.StartsWith("XAU") || core.StartsWith("GOLD")) return 0.1;
            if (core.StartsWith("XAG") || core.StartsWith("SILVER")) return 0.01;
            // Metals without an override and all other symbols fall back to these fixed sizes,
            // with 1 as the last default.
            return 1;
        }

        /// <summary>期間内のログを取り込み、対応表のデータを作る。</summary>
        public static CompareResult Load(int days)
        {
            return Load(days, null);
        }

        /// <summary>pipOverrides: 設定画面のピップス表示の大きさ上書き（同じ銘柄核があればPipSizeの代わりにこちらを使う）。</summary>
        public static CompareResult Load(int days, Dictionary<string, double> pipOverrides)
        {
            return Load(days, pipOverrides, null);
        }

        /// <summary>extraDirs=設定画面で追加した、この環境に未検出のデータフォルダ（TerminalDiscovery.Folders が読む）。</summary>
        public static CompareResult Load(int days, Dictionary<string, double> pipOverrides, IEnumerable<string> extraDirs)
        {
            var result = new CompareResult();
            // The window covers today and the previous days-1 days, with at least today. Example:
            // days=7 gives today plus the 6 days before it; days=0 gives today only.
            var start = DateTime.Today.AddDays(-(Math.Max(1, days) - 1));

            // --- 端末ごとに操作ログとエキスパートログを読む ---
            var folders = TerminalDiscovery.Folders(extraDirs);
            if (folders.Count == 0) { result.Notes.Add("MT4/5 のデータフォルダが見つかりません（" + TerminalDiscovery.BaseDir + "）。"); return result; }
            // trades and ticketIdx hold the same terminal keys, so later lookups can index
            // ticketIdx with any key taken from trades.
            var trades = new Dictionary<string, Dictionary<string, JTrade>>();
            var ticketIdx = new Dictionary<string, Dictionary<string, List<JTrade>>>();
            var links = new List<Link>();
            foreach (var tf in folders)
            {
                var dir = tf.Dir; var id = tf.Id; var name = tf.Name;
                bool any = false;
                var map = new Dictionary<string, JTrade>();
                // One map per terminal is shared across all its journal files, so a trade opened
                // on one day can be closed by a line on a later day.
                foreach (var fj in DatedFiles(Path.Combine(dir, "logs"), start))
                    try { ParseJournal(fj, id, name, map); result.Files++; any = true; }
                    catch (Exception ex) { result.Notes.Add(name + " の操作ログを読めません（" + Path.GetFileName(fj) + "）: " + ex.Message); }
                // Terminals with no parsed trades are left out of both dictionaries.
                if (map.Count > 0) { trades[id] = map; ticketIdx[id] = ByTicket(map); }
                // One log end per terminal, taken as the latest of its MQL4 and MQL5 logs.
                DateTime logEnd = DateTime.MinValue;
                foreach (var sub in new[] { "MQL4", "MQL5" })
                {
                    // The sync account resets for each subfolder and is carried through its files
                    // in date order, so a sync line applies to every later link in that subfolder.
                    var sync = "";
                    var logDir = Path.Combine(dir, sub, "Logs");
                    // Marks where this subfolder's links start in the shared list.
                    int from = links.Count;
                    foreach (var fe in DatedFiles(logDir, start))
                        try { ParseExpert(fe, id, name, links, ref sync, ref logEnd); result.Files++; any = true; }
                        catch (Exception ex) { result.Notes.Add(name + " のエキスパートログを読めません（" + Path.GetFileName(fe) + "）: " + ex.Message); }
                    bool hasOpen = false;
                    // Links recorded before any sync line in the window have an empty master
                    // account.
                    for (int l = from; l < links.Count; l++) if (links[l].MasterAccount.Length == 0) { hasOpen = true; break; }
                    if (hasOpen)
                    {
                        // Those links take the last sync recorded before the window, if one
                        // exists.
                        var sy = FindLastSync(logDir, start);
                        if (sy.Length > 0) for (int l = from; l < links.Count; l++) if (links[l].MasterAccount.Length == 0) links[l].MasterAccount = sy;
                    }
                }
                if (logEnd > DateTime.MinValue) result.SlaveLogEnd[id] = logEnd;
                if (any) result.Terminals++;
            }
            // Counts every link, including those later resolved to no trade.
            result.Links = links.Count;

            // --- 行を組み立てる ---
            var linked = new HashSet<string>();
            // Accounts seen as masters; only these accounts' uncopied trades are added as rows
            // below.
            var masters = new HashSet<string>();
            foreach (var l in links)
            {
                var row = new CompareRow { MasterTicket = l.MasterTicket, SlaveTicket = l.SlaveTicket, SlaveTerminal = l.SlaveTerminalName, SlaveTerminalId = l.SlaveTerminal, Symbol = l.Symbol ?? "", MasterAccount = l.MasterAccount, At = l.At };
                Dictionary<string, JTrade> sm;
                // The link does not carry the slave account, so the slave trade is found by ticket
                // nearest to the link time.
                if (trades.TryGetValue(l.SlaveTerminal, out sm)) row.Slave = FindTicket(sm, ticketIdx[l.SlaveTerminal], "", l.SlaveTicket, l.At);
                // マスターの取引は、スレーブ以外の端末から探す
                foreach (var other in trades)
                {
                    if (other.Key == l.SlaveTerminal) continue;
                    var t = FindTicket(other.Value, ticketIdx[other.Key], l.MasterAccount, l.MasterTicket, l.At);
                    if (t != null) { row.Master = t; break; }
                }
                // The account of the trade actually found replaces the account taken from the sync
                // line.
                if (row.Master != null) { row.MasterAccount = row.Master.Account; linked.Add(row.Master.Account + ":" + row.Master.Ticket); }
                if (row.MasterAccount.Length > 0) masters.Add(row.MasterAccount);
                Finish(row); result.Rows.Add(row);
            }
            // コピー先記録のないマスター取引
            foreach (var tm in trades)
                foreach (var t in tm.Value.Values)
                    if (masters.Contains(t.Account) && !linked.Contains(t.Account + ":" + t.Ticket))
                    {
                        var row = new CompareRow { Master = t, MasterAccount = t.Account, MasterTicket = t.Ticket };
                        Finish(row); result.Rows.Add(row);
                    }
            // Runs after all rows exist, so the earliest send is chosen across every slave copying
            // the same master trade.
            ApplySendBase(result.Rows);

            // 行ごとにピップスの大きさを決め、表に出ている銘柄ごとに記録する
            foreach (var row in result.Rows)
            {
                row.Pip = PipSize(row.Symbol, pipOverrides);
                var core = SymbolCore(row.Symbol);
                // The first row seen for each symbol core decides the size recorded for it.
                if (core.Length > 0 && !result.PipSizes.ContainsKey(core)) result.PipSizes[core] = row.Pip;
            }
            // Newest first, by the time Finish assigned.
            result.Rows.Sort((a, b) => b.At.CompareTo(a.At));
            // The file count is checked first, so the no-copy-record note appears only when some
            // logs were read.
            if (result.Files == 0) result.Notes.Add("この期間のログがありません。");
            else if (links.Count == 0) result.Notes.Add("この期間のスレーブEAのログに、コピーの記録（「注文：スレーブチケット … <- マスターチケット …」）がありません。");
            return result;
        }

        /// <summary>対応表の行をマスター×スレーブごとにまとめ、件数順（同数はキー順）に並べて返す。</summary>
        public static List<ComparePair> Pairs(List<CompareRow> rows)
        {
            // Keyed by master account and slave terminal id; buckets for masters with no slave use
            // an empty terminal part.
            var d = new Dictionary<string, ComparePair>();
            // スレーブ端末ごとの、スレーブ行がよく使用する口座
            var slaveAccts = new Dictionary<string, Dictionary<string, int>>();
            var withSlave = new HashSet<string>();
            // ① マスター口座 × スレーブ端末ごとの組み合わせを作る
            foreach (var r in rows)
            {
                // Rows without a slave terminal are handled in step 2.
                if (r.SlaveTerminalId.Length == 0) continue;
                withSlave.Add(r.MasterAccount);
                var key = r.MasterAccount + "|" + r.SlaveTerminalId;
                ComparePair p;
                if (!d.TryGetValue(key, out p)) d[key] = p = new ComparePair { Master = r.MasterAccount, SlaveId = r.SlaveTerminalId, SlaveLabel = r.SlaveTerminal };
                if (r.Slave != null && !string.IsNullOrEmpty(r.Slave.Account))
                {
                    Dictionary<string, int> ac;
                    if (!slaveAccts.TryGetValue(r.SlaveTerminalId, out ac)) slaveAccts[r.SlaveTerminalId] = ac = new Dictionary<string, int>();
                    // Adds one to the account's count, starting from 0 for an account not yet
                    // seen.
                    int n; ac.TryGetValue(r.Slave.Account, out n); ac[r.Slave.Account] = n + 1;
                }
            }
            // ② スレーブ行のないマスター取引の受け皿
            foreach (var r in rows)
            {
                // A bucket is made only for master accounts that have no slave row at all.
                if (r.SlaveTerminalId.Length > 0 || withSlave.Contains(r.MasterAccount)) continue;
                var key = r.MasterAccount + "|";
                if (!d.ContainsKey(key)) d[key] = new ComparePair { Master = r.MasterAccount };
            }
            // ③ 表示名をつけて件数を数え、件数順＋キー順で並べる
            var pairs = new List<ComparePair>(d.Values);
            foreach (var p in pairs)
            {
                Dictionary<string, int> ac;
                if (slaveAccts.TryGetValue(p.SlaveId, out ac))
                {
                    string best = null; int bn = 0;
                    // The most frequent account wins; on a tie the first one enumerated is kept.
                    foreach (var kv in ac) if (kv.Value > bn) { best = kv.Key; bn = kv.Value; }
                    if (best != null) { p.SlaveAccount = best; p.SlaveLabel = best + "（" + p.SlaveLabel + "）"; }
                }
                // Counts through ForPair without log ends, so added uncopied-master rows are
                // included in the count.
                p.Count = ForPair(rows, p).Count;
            }
            // Higher count first; equal counts fall back to ordinal key order so the list order is
            // stable.
            pairs.Sort((a, b) => b.Count != a.Count ? b.Count.CompareTo(a.Count) : string.CompareOrdinal(a.Key, b.Key));
            return pairs;
        }

        /// <summary>選択した組み合わせ（マスター口座+スレーブ端末）の行だけを新しい順で返す。
        /// スレーブ端末がある組み合わせには、そのスレーブにコピー記録のないマスター取引も「コピー見送り」（ログ末尾直前なら「スレーブのログ待ち」）の行として足す。</summary>
        public static List<CompareRow> ForPair(List<CompareRow> rows, ComparePair pair)
        {
            // Without log ends, no row is given the waiting state.
            return ForPair(rows, pair, null);
        }

        public static List<CompareRow> ForPair(List<CompareRow> rows, ComparePair pair, Dictionary<string, DateTime> logEnd)
        {
            DateTime end;
            // Fresh only when the slave terminal's log end is known and less than two hours before
            // now.
            bool fresh = logEnd != null && pair.SlaveId.Length > 0 && logEnd.TryGetValue(pair.SlaveId, out end)
                && (DateTime.Now - end).TotalHours < LogStaleHours;
            // ログ末尾の30秒前より後の注文は「ログ待ち」にする
            var cutoff = fresh ? logEnd[pair.SlaveId].AddSeconds(-LogWaitSec) : DateTime.MaxValue;
            var list = new List<CompareRow>();
            var linked = new HashSet<string>();
            foreach (var r in rows)
            {
                // Only rows of this exact master account and slave terminal pass.
                if (r.MasterAccount != pair.Master || r.SlaveTerminalId != pair.SlaveId) continue;
                // スレーブ端末のない組み合わせでは、スレーブチケットのない行だけを出す
                if (pair.SlaveId.Length > 0 || r.SlaveTicket.Length == 0) { list.Add(r); if (r.MasterTicket.Length > 0) linked.Add(r.MasterTicket); }
            }
            // Adds master trades of this account that were copied only to other terminals, or
            // never copied, as rows missing from this slave.
            if (pair.SlaveId.Length > 0)
            {
                foreach (var r in rows)
                {
                    if (r.MasterAccount != pair.Master) continue;
                    var t = r.Master;
                    // Rows already belonging to this slave terminal were handled above.
                    if (t == null || r.SlaveTerminalId == pair.SlaveId) continue;
                    // The set adds each master ticket once, so a trade copied to several other
                    // terminals gives only one extra row.
                    if (!linked.Add(t.Ticket)) continue;
                    var d = new CompareRow { Master = t, MasterAccount = r.MasterAccount, MasterTicket = t.Ticket, Pip = r.Pip };
                    Finish(d);
                    // The state is compared with Finish's output so only rows Finish marked as
                    // skipped become waiting.
                    if (d.State == "コピー見送り" && t.OpenAt > cutoff) { d.State = "スレーブのログ待ち"; d.StateLevel = "muted"; }
                    list.Add(d);
                }
            }
            list.Sort((a, b) => b.At.CompareTo(a.At));
            return list;
        }

        static void Finish(CompareRow r)
        {
            var m = r.Master; var s = r.Slave;
            // The row time comes from the master open, or the slave open when there is no master.
            if (m != null) { r.At = m.OpenAt; if (r.Symbol.Length == 0) r.Symbol = m.Symbol; }
            else if (s != null) r.At = s.OpenAt;
            if (r.Symbol.Length == 0 && s != null) r.Symbol = s.Symbol;
            if (m != null && s != null)
            {
                // Example with a slave Dir of 1: slave open 1.1002 against master 1.1000 gives
                // -0.0002, a worse entry for the slave.
                r.OpenAdv = -(s.OpenPrice - m.OpenPrice) * s.Dir;        // スレーブ有利が＋
                // Measured from the master's open record; ApplySendBase may re-measure it from a
                // slave's send time.
                r.OpenDelayMs = (s.OpenAt - m.OpenAt).TotalMilliseconds; // マイナス＝スレーブの建てが先
                // Close-side differences need both trades closed.
                if (m.ClosePrice != null && s.ClosePrice != null)
                {
                    r.CloseAdv = (s.ClosePrice.Value - m.ClosePrice.Value) * s.Dir;
                    r.CloseDelayMs = (s.CloseAt.Value - m.CloseAt.Value).TotalMilliseconds;
                    // When master and slave go opposite ways, the master's move is negated before
                    // the subtraction.
                    r.MoveDiff = s.Move.Value - m.Move.Value * (s.Dir == m.Dir ? 1 : -1);
                }
            }
            // States are tested in order: no slave and no slave ticket, no slave trade, no master
            // trade, both closed, only master closed, only slave closed, both open.
            if (s == null && r.SlaveTicket.Length == 0) { r.State = "コピー見送り"; r.StateLevel = "warn"; }
            else if (s == null) { r.State = "スレーブの約定ログなし"; r.StateLevel = "muted"; }
            else if (m == null) { r.State = s.ClosePrice != null ? "決済済み（マスターのログなし）" : "保有中（マスターのログなし）"; r.StateLevel = "muted"; }
            else if (m.ClosePrice != null && s.ClosePrice != null) { r.State = "決済済み"; r.StateLevel = "muted"; }
            else if (m.ClosePrice != null) { r.State = "スレーブ未決済"; r.StateLevel = "critical"; }
            else if (s.ClosePrice != null) { r.State = "スレーブのみ決済"; r.StateLevel = "warn"; }
            else { r.State = "保有中"; r.StateLevel = "info"; }
            // More than one close line on the slave trade marks a partial close.
            if (s != null && s.CloseCount > 1) r.State += "（分割決済）";
        }

        /// <summary>スレーブの送信がマスターの建ての記録より早い場合、そのマスターの建てに対する建ての遅れを、最も早いスレーブ送信時刻から測る。</summary>
        static void ApplySendBase(List<CompareRow> rows)
        {
            // マスター建てごとに、建ての記録より前のスレーブ送信のうち最も早いものを基準にする
            var bases = new Dictionary<JTrade, DateTime>();
            // Bases are keyed by the master JTrade object, and only slave sends earlier than the
            // master's open record count.
            foreach (var r in rows)
                if (r.Master != null && r.Slave != null && r.Slave.SentAt != null && r.Slave.SentAt.Value < r.Master.OpenAt)
                { DateTime cur; if (!bases.TryGetValue(r.Master, out cur) || r.Slave.SentAt.Value < cur) bases[r.Master] = r.Slave.SentAt.Value; }
            // 基準のあるマスターの行は、建ての遅れをその送信時刻から測り直す
            foreach (var r in rows)
            {
                DateTime b;
                // Every row of that master is re-measured. Example: master open 10:00:00.500,
                // slave sends at .200 and .400 → base .200; a slave opening at 10:00:00.900 gets
                // 700 ms.
                if (r.Master != null && r.Slave != null && bases.TryGetValue(r.Master, out b))
                { r.OpenDelayMs = (r.Slave.OpenAt - b).TotalMilliseconds; r.OpenFromSend = true; }
            }
        }

        /// <summary>端末の1日分の操作ログを読み、口座:チケット→取引の辞書へ。上から順に後勝ちで上書きしていく。</summary>
        static void ParseJournal(string path, string terminal, string terminalName, Dictionary<string, JTrade> map)
        {
            // A file whose name is not a date is ignored.
            DateTime day;
            if (!FileDate(path, out day)) return;
            // Requests waiting for a "done" line; entries are removed once used, failed or too
            // old.
            var reqs = new List<Req>();   // MT5 注文送信（約定と対応付ける）
            // Order number → request, filled from "done" lines so later deals for the same order
            // join directly.
            var byTicket = new Dictionary<string, Req>();
            // Deals whose order has no request yet, held for DealWaitSec.
            var deals = new List<Deal>(); // MT5 deal（注文と対応付くまで保留）
            // MT4 requests in arrival order, consumed by the first matching open.
            var queue = new List<Req>();  // MT4 建て要求
            foreach (var raw in ReadLines(path))
            {
                // Every line of interest contains "': ", so other lines are skipped cheaply.
                if (raw.IndexOf("': ", StringComparison.Ordinal) < 0) continue;
                // Removes the '\r' left by splitting CRLF text.
                var line = raw.TrimEnd('\r');
                DateTime at;
                // 2秒を過ぎても注文と対応付かないdealは、対応なしの約定として処理する
                if (deals.Count > 0 && LineTime(line, day, out at))
                    for (int i = deals.Count - 1; i >= 0; i--)
                        if ((at - deals[i].At).TotalSeconds > DealWaitSec) { ApplyUnmatched(deals[i], reqs, map, terminal, terminalName); deals.RemoveAt(i); }
                // Branches are checked in this order and each ends with continue, so a line is
                // handled by only the first branch that fits.
                if (line.Contains("order was opened"))
                {
                    // MT4: 約定された注文
                    var m = Rx4Open.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        var t = new JTrade { Terminal = terminal, TerminalName = terminalName, Platform = "MT4", Account = m.Groups[1].Value, Ticket = m.Groups[2].Value,
                            Side = m.Groups[3].Value, Lots = D(m.Groups[4].Value), Symbol = m.Groups[5].Value, OpenPrice = D(m.Groups[6].Value), OpenAt = at };
                        // A later line for the same account and ticket replaces the earlier trade.
                        map[TicketKey(t.Account, t.Ticket)] = t;
                        // 約定から10秒より古い要求は捨てる
                        var openAt = at;
                        // Requests more than 10 seconds before this open are dropped.
                        queue.RemoveAll(r => (openAt - r.At).TotalSeconds > Req4MatchSec);
                        // 口座・方向・銘柄・ロットが一致する、約定以前の最初の要求を送信時刻として充てる
                        int q = queue.FindIndex(r => r.Account == t.Account && r.Side == t.Side && r.Symbol == t.Symbol && Math.Abs(r.Lots - t.Lots) < 1e-9 && r.At <= openAt);
                        if (q >= 0) { t.SentAt = queue[q].At; queue.RemoveAt(q); }
                    }
                    continue;
                }
                if (line.Contains(" opening at market "))
                {
                    // MT4: 建てに失敗した要求は外す
                    var m = Rx4Fail.Match(line);
                    if (m.Success)
                    {
                        var acc = m.Groups[1].Value; var side = m.Groups[2].Value; var sym = m.Groups[4].Value; var lots = D(m.Groups[3].Value);
                        // Removes the first queued request with the same account, side, symbol and
                        // lots, whatever its time.
                        int q = queue.FindIndex(r => r.Account == acc && r.Side == side && r.Symbol == sym && Math.Abs(r.Lots - lots) < 1e-9);
                        if (q >= 0) queue.RemoveAt(q);
                    }
                    continue;
                }
                if (line.Contains("': order buy market ") || line.Contains("': order sell market "))
                {
                    var m = Rx4Req.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                        queue.Add(new Req { Account = m.Groups[1].Value, Side = m.Groups[2].Value, Lots = D(m.Groups[3].Value), Symbol = m.Groups[4].Value, At = at });
                    continue;
                }
                if (line.Contains("at price") && line.Contains(" closed "))
                {
                    // MT4: 決済記録（due close x / due stop out などいずれも）
                    var m = Rx4Close.Match(line);
                    JTrade t;
                    // The close is applied only to a trade already in the map for this terminal.
                    if (m.Success && LineTime(line, day, out at) && map.TryGetValue(TicketKey(m.Groups[1].Value, m.Groups[2].Value), out t))
                    {
                        // Each close overwrites price and time and increments the count, so the
                        // last close line wins.
                        t.ClosePrice = D(m.Groups[7].Value); t.CloseAt = at; t.CloseCount++;
                    }
                    continue;
                }
                if (line.Contains("': failed market ") || line.Contains("': rejected market "))
                {
                    // MT5: 失敗・拒否された注文送信は対応付けの候補から外す
                    var m = Rx5Fail.Match(line);
                    if (m.Success)
                    {
                        var acc = m.Groups[1].Value; var side = m.Groups[2].Value; var sym = m.Groups[4].Value;
                        var pos = m.Groups[5].Success ? m.Groups[5].Value : null;
                        // Position must match too, so a failed close does not remove an open
                        // request or the other way round.
                        int q = reqs.FindIndex(r => !r.Used && r.Account == acc && r.Side == side && r.Symbol == sym && r.Position == pos);
                        if (q >= 0) reqs.RemoveAt(q);
                    }
                    continue;
                }
                if (line.Contains("': market "))
                {
                    // MT5: 注文送信を集める（placed for execution の行は除く）
                    if (line.Contains("placed for execution")) continue;
                    var m = Rx5Req.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        // Requests more than 60 seconds older than this one are dropped.
                        reqs.RemoveAll(r => (at - r.At).TotalSeconds > ReqKeepSec);
                        reqs.Add(new Req { Account = m.Groups[1].Value, Side = m.Groups[2].Value, Symbol = m.Groups[4].Value,
                            Position = m.Groups[5].Success ? m.Groups[5].Value : null,
                            SL = m.Groups[6].Success ? D(m.Groups[6].Value) : 0, TP = m.Groups[7].Success ? D(m.Groups[7].Value) : 0, At = at });
                    }
                    continue;
                }
                if (line.Contains("': modify #"))
                {
                    // MT5: SL/TPの変更
                    var m = Rx5Modify.Match(line);
                    JTrade t;
                    // Only trades already in the map get the new SL/TP, which ApplyUnmatched later
                    // uses to find closes.
                    if (m.Success && map.TryGetValue(TicketKey(m.Groups[1].Value, m.Groups[2].Value), out t))
                    {
                        t.SL = D(m.Groups[3].Value); t.TP = D(m.Groups[4].Value);
                    }
                    continue;
                }
                if (line.Contains("': order #") && line.Contains(" done in "))
                {
                    var m = Rx5Done.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        var acc = m.Groups[1].Value; var ord = m.Groups[2].Value; var sym = m.Groups[4].Value;
                        // Example: a line at 10:00:01.250 saying "done in 250 ms" gives an
                        // estimated send of 10:00:01.000.
                        var doneAt = at.AddMilliseconds(-D(m.Groups[5].Value));
                        // Picks the nearest unused request within 1000 ms; a first candidate
                        // exactly at the limit is still accepted.
                        Req best = null; double bestGap = DoneMatchMs;
                        foreach (var r in reqs)
                        {
                            if (r.Used || r.Account != acc || r.Side != m.Groups[3].Value || r.Symbol != sym) continue;
                            double gap = Math.Abs((r.At - doneAt).TotalMilliseconds);
                            if (gap < bestGap || (best == null && gap <= bestGap)) { best = r; bestGap = gap; }
                        }
                        if (best != null)
                        {
                            // Binds the order to the request, and a deal already waiting for this
                            // order is applied at once.
                            best.Used = true; reqs.Remove(best); byTicket[ord] = best;
                            for (int i = 0; i < deals.Count; i++) if (deals[i].Order == ord)
                                    { ApplyDeal(deals[i], best, map, terminal, terminalName); deals.RemoveAt(i); break; }
                        }
                    }
                    continue;
                }
                if (line.Contains("deal #"))
                {
                    var m = Rx5Deal.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        var d = new Deal { Account = m.Groups[1].Value, Side = m.Groups[2].Value, Lots = D(m.Groups[3].Value), Symbol = m.Groups[4].Value, Price = D(m.Groups[5].Value), Order = m.Groups[6].Value, At = at };
                        Req r;
                        // Applied at once when the order's request is already known; otherwise
                        // held.
                        if (byTicket.TryGetValue(d.Order, out r)) ApplyDeal(d, r, map, terminal, terminalName);
                        else deals.Add(d);
                    }
                }
            }
            // Deals still waiting at the end of the file are resolved without a request.
            foreach (var d in deals) ApplyUnmatched(d, reqs, map, terminal, terminalName);
        }

        /// <summary>約定記録をチケット辞書へ反映する（positionあり＝決済、なし＝新規建て）。</summary>
        static void ApplyDeal(Deal d, Req r, Dictionary<string, JTrade> map, string terminal, string terminalName)
        {
            // A request with a position is a close; the deal closes that position if it is in the
            // map.
            if (r != null && r.Position != null)
            {
                JTrade t;
                if (map.TryGetValue(TicketKey(d.Account, r.Position), out t)) { t.ClosePrice = d.Price; t.CloseAt = d.At; t.CloseCount++; }
                return;
            }
            // Otherwise a new MT5 trade is recorded under the deal's order number, with SL/TP and
            // send time only when a request is known.
            map[TicketKey(d.Account, d.Order)] = new JTrade { Terminal = terminal, TerminalName = terminalName, Platform = "MT5", Account = d.Account, Ticket = d.Order,
                Side = d.Side, Lots = d.Lots, Symbol = d.Symbol, OpenPrice = d.Price, OpenAt = d.At,
                SL = r != null ? r.SL : 0, TP = r != null ? r.TP : 0, SentAt = r != null ? (DateTime?)r.At : null };
        }

        /// <summary>注文と対応付かない約定記録を、直前の決済注文、またはSL/TPが約定値に最も近い反対方向の保有中取引に充てる。どれもなければ新規建てとして記録する。</summary>
        static void ApplyUnmatched(Deal d, List<Req> reqs, Dictionary<string, JTrade> map, string terminal, string terminalName)
        {
            // 10秒以内に送った未使用の決済注文があれば、そのpositionに充てる
            int qi = reqs.FindIndex(r => !r.Used && r.Position != null && r.Account == d.Account && r.Side == d.Side && r.Symbol == d.Symbol && r.At <= d.At && (d.At - r.At).TotalSeconds <= Req4MatchSec);
            // Removing the request first means a second deal cannot reuse it.
            if (qi >= 0) { var r0 = reqs[qi]; reqs.RemoveAt(qi); ApplyDeal(d, r0, map, terminal, terminalName); return; }
            JTrade bestAny = null, bestWithin = null, fallback = null;
            // eps scales with the price (1.1 → 1.1e-7) to absorb rounding when testing which side
            // of a level the deal falls on.
            double gAny = double.MaxValue, gWithin = double.MaxValue, eps = d.Price * 1e-7;
            foreach (var c in map.Values)
            {
                // A candidate is open, has the same account, symbol and lots, the opposite side,
                // and opened no later than the deal.
                if (c.ClosePrice != null || c.Account != d.Account || c.Symbol != d.Symbol || c.Side == d.Side || Math.Abs(c.Lots - d.Lots) > 1e-9 || c.OpenAt > d.At) continue;
                // The oldest candidate is kept as a fallback when no SL/TP is set.
                if (fallback == null || c.OpenAt < fallback.OpenAt) fallback = c;
                bool buy = c.Side == "buy";
                // l=0 tests the TP and l=1 the SL; a level of 0 or less counts as unset.
                for (int l = 0; l < 2; l++)
                {
                    double sl = l == 0 ? c.TP : c.SL;
                    if (sl <= 0) continue;
                    double g = Math.Abs(sl - d.Price);
                    // Example: a buy with TP 1.1050 and a deal at 1.1052 is within, 0.0002 away;
                    // the same deal against a TP of 1.1060 is not.
                    bool within = l == 0
                        ? (buy ? sl <= d.Price + eps : sl >= d.Price - eps)  // buy=TPが上 / sell=TPが下
                        : (buy ? sl >= d.Price - eps : sl <= d.Price + eps); // SLは逆
                    if (within && g < gWithin) { gWithin = g; bestWithin = c; }
                    if (g < gAny) { gAny = g; bestAny = c; }
                }
            }
            // Preference: nearest level the price has reached, then nearest level of any kind,
            // then the oldest open candidate.
            var match = bestWithin ?? bestAny ?? fallback;
            // With no candidate, the deal is recorded as a new open.
            if (match != null) { match.ClosePrice = d.Price; match.CloseAt = d.At; match.CloseCount++; }
            else ApplyDeal(d, null, map, terminal, terminalName);
        }

        /// <summary>スレーブEAのログから、コピー記録（注文：スレーブチケット X <- マスターチケット Y）と同期先のマスター口座を集める。</summary>
        static void ParseExpert(string path, string terminal, string terminalName, List<Link> links, ref string masterAccount, ref DateTime logEnd)
        {
            // A file whose name is not a date is ignored.
            DateTime day;
            if (!FileDate(path, out day)) return;
            var lines = ReadLines(path);
            // The last timed line in the file gives its end, and logEnd keeps the latest over all
            // files.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                DateTime t;
                if (!LineTime(lines[i], day, out t)) continue;
                if (t > logEnd) logEnd = t;
                break;
            }
            foreach (var line in lines)
            {
                // The sync account is updated in line order, so each link takes the most recent
                // sync line before it.
                if (line.IndexOf("MT_Sync_", StringComparison.Ordinal) >= 0)
                {
                    var m = RxSync.Match(line);
                    if (m.Success) masterAccount = m.Groups[1].Value;
                }
                // Lines without the master-ticket marker cannot be links.
                if (line.IndexOf("マスターチケット", StringComparison.Ordinal) < 0) continue;
                var lm = RxLink.Match(line);
                if (!lm.Success) continue;
                DateTime at;
                // A link line without a time gets midnight of the file's day.
                LineTime(line, day, out at);
                links.Add(new Link { SlaveTerminal = terminal, SlaveTerminalName = terminalName, SlaveTicket = lm.Groups[1].Value, MasterTicket = lm.Groups[2].Value,
                    Symbol = lm.Groups[3].Success ? lm.Groups[3].Value : "", MasterAccount = masterAccount, At = at });
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling any quotes
        /// inside it.
        /// </summary>
        static string Csv(string s)
        {
            s = s ?? "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Null becomes an empty field; the invariant culture keeps '.' as the decimal mark.
        /// </summary>
        static string N(double? v, string fmt) { return v == null ? "" : v.Value.ToString(fmt, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null becomes an empty field.
        /// </summary>
        static string Tm(DateTime? d) { return d == null ? "" : d.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }

        /// <summary>対応表のCSVを書く（UTF-8 BOM付き, Excel向け）。</summary>
        public static void ExportCsv(List<CompareRow> rows, string path)
        {
            var s = new StringBuilder();
            // Column order here must match the field order built for each row below.
            s.AppendLine("状態,銘柄,マスター口座,マスターチケット,マスター売買,マスターロット,マスター建て時刻,マスター建値,マスター決済時刻,マスター決済値,マスター値幅,スレーブ口座,スレーブ端末,スレーブチケット,スレーブ売買,スレーブロット,スレーブ建て時刻,スレーブ建値,スレーブ決済時刻,スレーブ決済値,スレーブ値幅,建値差(スレーブ有利+),決済値差(スレーブ有利+),値幅差(スレーブ−マスター),建ての遅れms,決済の遅れms,1pipの大きさ,建値差pips,決済差pips,値幅差pips,マスター値幅pips,スレーブ値幅pips,建ての遅れの起点");
            foreach (var r in rows)
            {
                var m = r.Master; var x = r.Slave;
                // One field per header column in the same order; missing master or slave trades
                // give empty fields.
                var f = new[] {
                    r.State, r.Symbol, r.MasterAccount, r.MasterTicket,
                    m != null ? m.Side : "", m != null ? N(m.Lots, "0.00") : "", m != null ? Tm(m.OpenAt) : "", m != null ? N(m.OpenPrice, "0.#####") : "", m != null ? Tm(m.CloseAt) : "", m != null ? N(m.ClosePrice, "0.#####") : "", m != null ? N(m.Move, "0.#####") : "",
                    x != null ? x.Account : "", r.SlaveTerminal, r.SlaveTicket,
                    x != null ? x.Side : "", x != null ? N(x.Lots, "0.00") : "", x != null ? Tm(x.OpenAt) : "", x != null ? N(x.OpenPrice, "0.#####") : "", x != null ? Tm(x.CloseAt) : "", x != null ? N(x.ClosePrice, "0.#####") : "", x != null ? N(x.Move, "0.#####") : "",
                    N(r.OpenAdv, "0.#####"), N(r.CloseAdv, "0.#####"), N(r.MoveDiff, "0.#####"), N(r.OpenDelayMs, "0"), N(r.CloseDelayMs, "0"),
                    N(r.Pip, "0.#####"), N(r.OpenPips, "0.##"), N(r.ClosePips, "0.##"), N(r.DiffPips, "0.##"), N(r.MasterPips, "0.##"), N(r.SlavePips, "0.##"),
                    r.OpenDelayMs == null ? "" : (r.OpenFromSend ? "スレーブの送信（マスターの記録が遅れたため）" : "マスターの記録")
                };
                // Fields are joined with commas, each quoted by Csv as needed.
                for (int i = 0; i < f.Length; i++) { if (i > 0) s.Append(','); s.Append(Csv(f[i])); }
                s.AppendLine();
            }
            // UTF8Encoding(true) writes a byte-order mark so Excel detects UTF-8.
            File.WriteAllText(path, s.ToString(), new UTF8Encoding(true));
        }

        /// <summary>スレーブEAのコピー記録1件。</summary>
        class Link
        {
            /// <summary>
            /// Terminal id of the slave, matching the keys in Load's trades dictionary.
            /// </summary>
            public string SlaveTerminal;
            public string SlaveTerminalName;
            public string SlaveTicket;
            public string MasterTicket;
            /// <summary>
            /// Empty until a sync line, or FindLastSync, supplies an account.
            /// </summary>
            public string MasterAccount;
            public string Symbol;
            /// <summary>
            /// Midnight of the file's day when the link line had no time.
            /// </summary>
            public DateTime At;
        }

        /// <summary>注文送信の記録。</summary>
        class Req
        {
            public string Account;
            public string Side;
            public string Symbol;
            /// <summary>
            /// The position a close request targets; null for an open request.
            /// </summary>
            public string Position;
            public double SL;
            public double TP;
            /// <summary>
            /// Only MT4 requests set this; MT5 requests leave it 0.
            /// </summary>
            public double Lots;
            public DateTime At;
            /// <summary>
            /// Set once a "done" line has claimed the request.
            /// </summary>
            public bool Used;
        }

        /// <summary>MT5 の約定(deal)記録。</summary>
        class Deal
        {
            public string Account;
            public string Side;
            public string Symbol;
            /// <summary>
            /// The order number the deal says it was based on; it joins the deal to a request and
            /// becomes the ticket of a new MT5 trade.
            /// </summary>
            public string Order;
            public double Lots;
            public double Price;
            public DateTime At;
        }
    }
}
