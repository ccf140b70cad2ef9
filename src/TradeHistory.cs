/*
 * Keeps an in-memory list of trade records (copied, uncopied, slave-only and master-only) and
 * stores them as JSON lines in monthly files. Load fills the list and its indexes from the last
 * few monthly files, and must run before anything else. Update is the per-cycle entry point: under
 * _lock it diffs master positions, then slave positions, then skip reasons and uncopied checks,
 * and it queues every changed record through Save. After releasing _lock it calls FlushUnsaved to
 * append the queued lines and MaybeCompact to compact or split the file. Wherever both locks are
 * held, _ioLock is taken before _lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    // コピー・未コピー・スレーブ単発ポジションの履歴
    //
    // ファイル：trades_YYYYMM.jsonl（月別）。1行＝1件の JSON で、同じ ID の行はあとのものが新しい
    //   ・大きくなったら trades_YYYYMM.N.jsonl に移し、保有中の分だけを今のファイルに引き継ぐ
    //   ・書き足しが溜まったら、または日が変わったら、ID ごとに1行へ詰め直す
    public class TradeHistory
    {
        /// <summary>
        /// Cap on records held in memory. NewRecord trims back to this count once the list passes
        /// 6000, and LoadCore keeps only this many newest lines. In both places open records are
        /// kept beyond the cap.
        /// </summary>
        public const int MaxRecords = 5000;
        const int LoadMonths = 3;    // 起動時に読む月数（今月を含む）
        // 書けていない行をこの文字数まで溜める。超えた分は捨てる
        const int UnsavedMaxChars = 8 * 1024 * 1024;
        /// <summary>
        /// CleanLine can only recover a run-together line when a record's JSON starts with exactly
        /// this text.
        /// </summary>
        const string IdHead = "{\"Id\":\"";      // 1行の先頭（CleanLine が使う）
        /// <summary>
        /// Used for both master and slave tickets. The first sample missing a ticket only stamps
        /// GoneSince, and later samples close it once this much time has passed. For example, a
        /// ticket missing at t and checked again at t+1 s is still held; at t+2 s it closes with
        /// close time t.
        /// </summary>
        public static double GoneHoldSec = 2;   // ポジションが見えなくなってから決済と思うまでの猶予

        /// <summary>
        /// A slave's Pending list is settled only when no ticket is still waiting and this many
        /// seconds have passed since PendingAt.
        /// </summary>
        public static double SettleSec = 3;     // 決済が揃ってから確定損益の差を割り当てるまでの待ち

        /// <summary>
        /// Compared with MPos.FirstSeen. A master position younger than this is never reported as
        /// master-only or uncopied.
        /// </summary>
        public static double UncopiedSec = 10;  // マスターに現れてから未コピーと判定するまでの猶予（秒）
        /// <summary>
        /// Measured from _trackingSince, which ResetTracking also moves forward.
        /// </summary>
        public static double WarmupSec = 15;    // 追跡を始めた直後は未コピーの判定をしない（秒）

        /// <summary>
        /// KeepThroughStale counts from the first stale sample. Until this many seconds have
        /// passed, a stale account keeps its last position state instead of being marked Fresh.
        /// </summary>
        public static double StaleKeepSec = 60; // 応答が古くなっても直前の状態を保つ長さ（秒）

        // 決済の明細と、ポジションが消えた時刻の近さ
        public static double DetailKnownSec = 15;
        /// <summary>
        /// A slave ticket that vanished while its track was Fresh waits up to this long for a
        /// matching close detail before it is closed with an unknown time.
        /// </summary>
        public static double DetailWaitSec = 6;

        /// <summary>
        /// Same-day compaction needs at least this many appended bytes, and also at least as many
        /// as the compacted size. For example, a 20 MB compacted file plus 16 MB appended is
        /// skipped, and compaction waits until 20 MB has been appended.
        /// </summary>
        public static long CompactMinBytes = 16 * 1024 * 1024;   // これだけ書き足したら詰め直す
        /// <summary>
        /// After a failed split, MaybeSplit returns false without trying until this many seconds
        /// have passed.
        /// </summary>
        public static double SplitRetrySec = 60; // 移し替えに失敗したあと待つ時間
        /// <summary>
        /// MaybeCompact estimates the size as _compactedSize + _appended to decide when to try a
        /// split. MaybeSplit then checks the real file length against this same value.
        /// </summary>
        public static long SplitAtBytes = 24 * 1024 * 1024;

        /// <summary>
        /// State of one visible master ticket. FirstSeen is the sample time it first appeared,
        /// OpenAt is that time moved back by the position's age, and GoneSince is set while it is
        /// missing.
        /// </summary>
        class MPos
        {
            /// <summary>
            /// Last sampled position. It stays null only for entries never filled, and
            /// DetectUncopied and FillMaster check for that.
            /// </summary>
            public ShmPosition Pos;
            public DateTime FirstSeen;
            public DateTime OpenAt;
            public DateTime? GoneSince;
        }

        /// <summary>
        /// Tracking for one master account. While Fresh is true, the next ok sample re-baselines:
        /// records missing from the list are closed with an unknown time, and uncopied detection is
        /// suppressed.
        /// </summary>
        class MTrack
        {
            public DateTime? StaleSince;
            public bool Fresh = true;
            public Dictionary<string, MPos> Open = new Dictionary<string, MPos>();
            public string Currency = "";          // マスター口座の通貨
        }

        /// <summary>
        /// Tracking for one slave ticket. Rec is the same TradeRecord object held in _records, so
        /// changes here are what Save writes.
        /// </summary>
        class SPos
        {
            public TradeRecord Rec;
            public DateTime? GoneSince;
            /// <summary>
            /// Set when the disappearance was first seen on a Fresh track, so the real close time
            /// is not known from the position list alone.
            /// </summary>
            public bool GoneUnknown;
            /// <summary>
            /// Read time of the slave sample that carried a close detail for this ticket, set in
            /// ApplySlaveMoney.
            /// </summary>
            public DateTime? DetailAt;
            /// <summary>
            /// Example: GoneSince 10 s and DetailAt 17 s after some base time differ by 7 s, which
            /// is at most DetailKnownSec, so the result is true. With either time missing it is
            /// false.
            /// </summary>
            public bool DetailNear { get { return DetailAt.HasValue && GoneSince.HasValue
                && Math.Abs((GoneSince.Value - DetailAt.Value).TotalSeconds) <= DetailKnownSec; } }
        }

        /// <summary>
        /// Tracking for one slave key, plus its realized-profit bookkeeping. LastRealized follows
        /// the account's realized figure while nothing is pending. HoldBase freezes it into
        /// PendingBase when a close starts. Settle later spreads the change across Pending.
        /// </summary>
        class STrack
        {
            public DateTime? StaleSince;
            public bool Fresh = true;
            public Dictionary<string, SPos> Open = new Dictionary<string, SPos>();
            /// <summary>
            /// The same record can be added twice, once for a partial close and again for the final
            /// close; Settle removes the duplicates.
            /// </summary>
            public List<TradeRecord> Pending = new List<TradeRecord>();
            public bool HasRealized;
            public double LastRealized;
            public bool BaseHeld;
            public double PendingBase;
            public DateTime PendingAt;
            public DateTime BaseAt;   // PendingBase を取った時刻（日次リセットの判定に使う）
            public double ExactAcc;   // 決済明細で確定した損益の合計（確定損益の差から引く）
        }

        /// <summary>
        /// Running totals of close details for one master ticket. Money is the sum of net amounts.
        /// PxLots / Lots gives the lot-weighted close price. At is the last update time, used by
        /// PruneMoney after 24 hours.
        /// </summary>
        class MClose { public bool HasMoney; public double Money; public double PxLots; public double Lots; public DateTime At; }

        readonly string _dir;
        readonly Action<string> _log;
        readonly object _lock = new object();      // 記録と追跡の状態
        /// <summary>
        /// FlushUnsaved and MaybeSplit take this lock and then _lock inside it. Monitor locks are
        /// re-entrant, so MaybeSplit can call FlushUnsaved while already holding it.
        /// </summary>
        readonly object _ioLock = new object();    // ファイルの書き足し・詰め直し・移し替え
        /// <summary>
        /// Kept oldest first: NewRecord appends, and LoadCore reverses its newest-first read before
        /// adding.
        /// </summary>
        readonly List<TradeRecord> _records = new List<TradeRecord>();
        /// <summary>
        /// Key is "SlaveKey:STicket". A later Index call for the same key replaces the earlier
        /// record.
        /// </summary>
        readonly Dictionary<string, TradeRecord> _bySlave = new Dictionary<string, TradeRecord>();
        /// <summary>
        /// Key is "MAccount:MTicket". The list holds every record tied to that master ticket, one
        /// per slave plus any master-only record, with no duplicates.
        /// </summary>
        readonly Dictionary<string, List<TradeRecord>> _byMaster = new Dictionary<string, List<TradeRecord>>();
        /// <summary>
        /// Key is "MAccount:MTicket|SlaveKey", with an empty slave part for records without SLogin.
        /// The first record indexed for a key is kept, and OpenSlaveRecord removes the empty-slave
        /// entry when it adopts a master-only record.
        /// </summary>
        readonly Dictionary<string, TradeRecord> _byPair = new Dictionary<string, TradeRecord>();

        readonly Dictionary<string, MTrack> _masters = new Dictionary<string, MTrack>();
        readonly Dictionary<string, STrack> _slaves = new Dictionary<string, STrack>();

        readonly Dictionary<string, KeyValuePair<string, DateTime>> _skipWhy = new Dictionary<string, KeyValuePair<string, DateTime>>();   // マスター口座:チケット|スレーブ → 見送り理由（1時間経てば捨てる）
        readonly Dictionary<string, string> _slaveMasterOf = new Dictionary<string, string>();   // スレーブ名 → 追っているマスター口座
        /// <summary>
        /// Keys are "M"/"S", then the account or slave key, then the event key with an NthKey
        /// suffix. PruneMoney removes them after 15 minutes, so an event repeated within that
        /// window is counted only once.
        /// </summary>
        readonly Dictionary<string, DateTime> _seenMoney = new Dictionary<string, DateTime>();                 // 取り込んだ決済明細
        readonly Dictionary<string, MClose> _mMoney = new Dictionary<string, MClose>();                          // マスター口座:チケット
        /// <summary>
        /// Limits PruneMoney to one pass every 5 minutes.
        /// </summary>
        DateTime _lastMoneyPrune = DateTime.MinValue;
        /// <summary>
        /// Sequence suffix that keeps Ids distinct when two records are created within the same
        /// clock tick.
        /// </summary>
        int _seq;
        long _appended;               // 最後の詰め直しのあと書き足したバイト数
        long _compactedSize;          // 詰め直した直後のファイルの大きさ
        int _unsavedLines;            // 書けていない行数
        /// <summary>
        /// EnsureTrailingNewline runs once per path. MaybeCompact clears this field because it
        /// rewrites the file; MaybeSplit sets it because the file it writes ends with CRLF.
        /// </summary>
        string _newlineChecked;       // 末尾の改行を確かめたファイル
        /// <summary>
        /// Replaced as a whole on each Update, so a warning disappears once its condition stops.
        /// </summary>
        List<string> _warnings = new List<string>();
        /// <summary>
        /// Start of the current tracking run; DetectUncopied waits WarmupSec from this time.
        /// </summary>
        DateTime _trackingSince = DateTime.Now;
        /// <summary>
        /// Raised by every Save, by each load and by each coverage update after a split.
        /// GetIfChanged compares it with the caller's copy.
        /// </summary>
        int _version = 1;
        /// <summary>
        /// MinValue means no write failure is outstanding. FlushUnsaved resets it after a
        /// successful write and uses it to report lines recovered from earlier failures.
        /// </summary>
        DateTime _lastSaveError = DateTime.MinValue;
        DateTime _coveredFrom = DateTime.MinValue;   // これより前の記録は読み込んでいない
        /// <summary>
        /// Day of the last compaction. When the date changes, MaybeCompact compacts regardless of
        /// size.
        /// </summary>
        DateTime _compactDay = DateTime.Today;
        DateTime _nextSplitTry = DateTime.MinValue;
        DateTime _lastSplitError = DateTime.MinValue;
        /// <summary>
        /// Lines queued by Save under _lock. Only FlushUnsaved moves them to disk.
        /// </summary>
        readonly StringBuilder _unsaved = new StringBuilder();

        /// <summary>
        /// Only stores the folder and the logger. No file is touched until Load or Update runs.
        /// </summary>
        public TradeHistory(string dir, Action<string> log)
        {
            _dir = dir;
            _log = log;
        }

        /// <summary>
        /// Only year and month are used, with invariant digits, so every day of a month maps to the
        /// same trades_yyyyMM.jsonl file.
        /// </summary>
        string FileFor(DateTime month) { return Path.Combine(_dir, "trades_" + month.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl"); }

        /// <summary>
        /// Scans the raw text instead of parsing JSON. It returns what follows "name":" up to the
        /// next quote, with escapes left as they are. The result is empty when the key is absent or
        /// its value is not a string.
        /// </summary>
        static string Field(string line, string name)
        {
            var i = line.IndexOf("\"" + name + "\":\"", StringComparison.Ordinal);
            if (i < 0) return "";
            // Skips the key plus four characters: two quotes, the colon and the opening quote. For
            // name "Id" that is six characters, which lands on the first character of the value.
            i += name.Length + 4;
            var j = line.IndexOf('"', i);
            return j < 0 ? "" : line.Substring(i, j - i);
        }

        // 決済の時刻（なければ建てた時刻）を行から得る。保有中は null
        static DateTime? LineTime(string line)
        {
            // Open detection is a plain substring test. An open line gets no time, so the
            // MaxRecords cut and the time filters never drop it.
            if (line.IndexOf("\"IsOpen\":true", StringComparison.Ordinal) >= 0) return null;
            var hasSlave = Field(line, "STicket").Length > 0;
            // Slave times are used when STicket is set, otherwise master times. A closed line with
            // no parsable time gets MinValue, so it counts as the oldest.
            return TradeRecord.P(Field(line, hasSlave ? "SCloseAt" : "MCloseAt")) ?? TradeRecord.P(Field(line, hasSlave ? "SOpenAt" : "MOpenAt")) ?? DateTime.MinValue;
        }

        // 決済の時刻（なければ建てた時刻）。保有中は null
        static DateTime? RecordTime(TradeRecord r) { return r.IsOpen ? (DateTime?)null : (r.CloseTime ?? r.OpenTime ?? DateTime.MinValue); }

        // 改行が抜けてつながった行は最後の行の頭から使う。JSON の形でなければ捨てる
        static string CleanLine(string line)
        {
            if (line.Length < 2) return null;
            var at = line.LastIndexOf(IdHead, StringComparison.Ordinal);
            if (at > 0) line = line.Substring(at);
            return line[0] != '{' || line[line.Length - 1] != '}' ? null : line;
        }

        // ID ごとに1件へまとめて、ID が最初に出てきた順に並べる
        // rewrite なら、重複を詰めたものを書き戻す（コンパクト用）
        List<string> ReadLatest(string path, bool rewrite)
        {
            var order = new List<string>();
            var latest = new Dictionary<string, string>();
            var inFile = 0;
            // The shared read, write and delete modes let this read proceed while another handle
            // appends to the file or replaces it.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var rd = new StreamReader(fs, new UTF8Encoding(false)))
            { string line;
              while ((line = rd.ReadLine()) != null)
              {
                var ok = CleanLine(line);
                // Every non-blank line counts toward inFile, including rejected ones. Dropping a
                // bad line is therefore enough to trigger a rewrite.
                if (ok == null) { if (line.Trim().Length > 0) inFile++; continue; }
                var id = Field(ok, "Id");
                if (id.Length == 0) { inFile++; continue; }
                inFile++;
                if (!latest.ContainsKey(id)) order.Add(id);
                latest[id] = ok;      // あとの行が新しい
              }
            }
            var sorted = new List<string>(order.Count);
            foreach (var id in order) sorted.Add(latest[id]);

            // Example: five lines, two with the same Id and one unreadable, give inFile 5 and
            // three merged lines, so the file is rewritten. A file with nothing to drop is left
            // untouched.
            if (rewrite && inFile > sorted.Count)
            {
                var tmp = path + ".tmp";
                try
                {
                    using (var wr = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                        foreach (var line in sorted) wr.Write(line + "\r\n");
                    ReplaceFile(tmp, path);
                    _log("コピー履歴を詰め直しました " + Path.GetFileName(path) + "（" + inFile + " 行 → " + sorted.Count + " 行）");
                }
                catch (Exception ex)
                {
                    // The .tmp file is removed on failure so the next rewrite starts clean. Errors
                    // from the delete itself are ignored.
                    try { File.Delete(tmp); } catch (Exception) { }
                    _log("コピー履歴の詰め直しに失敗 " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            return sorted;
        }

        // 置き換えに失敗したらコピーで上書きする
        static void ReplaceFile(string tmp, string path)
        {
            try { File.Replace(tmp, path, null); }
            catch (Exception) { File.Copy(tmp, path, true); File.Delete(tmp); }
        }

        // 最後の行に改行がなければ足す（書き足す行が前の行とつながらないように）
        static void EnsureTrailingNewline(string path)
        {
            // Only the last byte is checked for LF. Anything else, including a lone CR, gets CRLF
            // appended, so the next appended line starts on its own line.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                // An empty file needs no newline, and seeking one byte back from its end would be
                // invalid.
                if (fs.Length == 0) return;
                fs.Seek(-1, SeekOrigin.End);
                if (fs.ReadByte() == 0x0A) return;
                fs.Seek(0, SeekOrigin.End);
                var crlf = new byte[] { 0x0D, 0x0A };
                fs.Write(crlf, 0, 2);
            }
        }

        /// <summary>
        /// Must run once at start, before Update. After loading it splits an oversized
        /// current-month file, so the first appends go to a small file. It then forces a garbage
        /// collection.
        /// </summary>
        public void Load()
        {
            LoadCore();
            // 今月のファイルが大きすぎれば起動時に移し替えておく
            if (MaybeSplit(FileFor(DateTime.Today))) UpdateCoverageAfterSplit();
            GC.Collect();
        }

        /// <summary>
        /// Reads the monthly main files, oldest month first, and merges their lines by Id so later
        /// months win. It keeps the newest lines up to MaxRecords plus every open one, parses them
        /// and rebuilds the indexes. It also works out _coveredFrom, the earliest time for which
        /// the list is complete. Split parts (.N files) are not read here.
        /// </summary>
        void LoadCore()
        {
            lock (_lock)
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var order = new List<string>();
                var latest = new Dictionary<string, string>();

                var start = DateTime.Today;
                DateTime monthStart = new DateTime(start.Year, start.Month, 1);     // 今月の初日
                // With LoadMonths 3, ago runs 2, 1, 0. The current month is read last, so its line
                // replaces older lines with the same Id.
                for (var ago = LoadMonths - 1; ago >= 0; ago--)
                {
                    var path = FileFor(monthStart.AddMonths(-ago));
                    if (!File.Exists(path)) continue;
                    try
                    {
                        foreach (var line in ReadLatest(path, true))
                        {
                            var id = Field(line, "Id");
                            if (!latest.ContainsKey(id)) order.Add(id);
                            latest[id] = line;
                        }
                    }
                    catch (Exception ex) { _log("履歴の読み込みに失敗 " + Path.GetFileName(path) + ": " + ex.Message); }
                }

                // 読んだ月より古いファイルがあれば、そこから先は読んでいない
                foreach (var path in Directory.Exists(_dir) ? Directory.GetFiles(_dir, "trades_*.jsonl") : new string[0])
                    if (string.CompareOrdinal(Path.GetFileName(path), Path.GetFileName(FileFor(monthStart.AddMonths(-2)))) < 0) { _coveredFrom = monthStart.AddMonths(-2); break; }

                var loaded = new List<TradeRecord>();
                var kept = 0;
                // Walks Ids from the latest first appearance backwards. Open lines count toward
                // kept, but they are never skipped.
                for (var i = order.Count - 1; i >= 0; i--)     // 新しい方から MaxRecords 件まで
                {
                    var line = latest[order[i]];
                    var t = LineTime(line);
                    // Example: after 5000 lines are kept, a closed line whose time is T is
                    // skipped, and coverage moves up to T if T is later than the current value.
                    if (t.HasValue && kept >= MaxRecords) { if (t.Value > _coveredFrom) _coveredFrom = t.Value; continue; }   // 保有中は上限を超えても残す
                    TradeRecord r;
                    // A line that fails to deserialize is skipped without logging, the same as a
                    // line without an Id.
                    try { r = ser.Deserialize<TradeRecord>(line); }
                    catch (Exception) { continue; }
                    if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                    r.Normalize();
                    loaded.Add(r);
                    kept++;
                }
                // Brings the newest-first list back to the oldest-first order used by _records.
                loaded.Reverse();

                _records.AddRange(loaded);

                // 移し替えたファイルがあれば、読んだ中でいちばん古い時刻から先だけが揃っている
                var split = false;
                if (Directory.Exists(_dir)) foreach (var path in Directory.GetFiles(_dir, "trades_*.jsonl"))
                    if (Path.GetFileNameWithoutExtension(path).IndexOf('.') >= 0) { split = true; break; }
                // Split parts are never loaded here, so coverage is limited to the oldest closed
                // record actually in memory. If no loaded record is closed, coverage becomes the
                // current time.
                if (split)
                {
                    var oldest = DateTime.Now;
                    foreach (var r in loaded) { var rt = RecordTime(r); if (rt.HasValue && rt.Value < oldest) oldest = rt.Value; }
                    if (oldest > _coveredFrom) _coveredFrom = oldest;
                }

                Reindex();

                // Resets the compaction counters to the current file. ReadLatest has just
                // compacted that file, so its length is the new compacted size.
                var fi = new FileInfo(FileFor(DateTime.Today));
                _compactedSize = fi.Exists ? fi.Length : 0;
                _appended = 0;
                _compactDay = DateTime.Today;
                _version++;
            }
        }

        /// <summary>
        /// Runs after each Update, under _ioLock. On the same day it tries a split once the
        /// estimated size reaches SplitAtBytes. It compacts when the date changed, or when enough
        /// has been appended. When the month changed it also compacts the previous month's file
        /// once, and it may split again after compacting.
        /// </summary>
        void MaybeCompact()
        {
            bool day;
            string path;
            lock (_ioLock)
            {
                day = DateTime.Today != _compactDay;
                // Uses the tracked counters instead of reading the file length on every cycle.
                if (!day && _compactedSize + _appended >= SplitAtBytes)
                {
                    try
                    {
                        // A successful split leaves only open records in the current file. The
                        // appended count is zeroed, coverage is updated, and compaction is
                        // skipped.
                        if (MaybeSplit(FileFor(DateTime.Today))) { _appended = 0; UpdateCoverageAfterSplit(); return; }
                    }
                    catch (Exception ex) { LogSplitError(ex); }
                }
                if (!day && (_appended < CompactMinBytes || _appended < _compactedSize)) return;
                try
                {
                    // 月が変わったら前の月のファイルも最後に一度詰める
                    if (day && _compactDay.Month != DateTime.Today.Month && File.Exists(FileFor(_compactDay)))
                        ReadLatest(FileFor(_compactDay), true);
                    path = FileFor(DateTime.Today);
                    if (File.Exists(path))
                    {
                        ReadLatest(path, true);
                        _compactedSize = new FileInfo(path).Length;
                    }
                    else _compactedSize = 0;
                    // The result is not checked here. On success MaybeSplit has already set
                    // _compactedSize to the size of the new small file.
                    MaybeSplit(path);
                }
                catch (Exception ex) { _log("コピー履歴の詰め直しに失敗: " + ex.Message); }
                // The counters reset even after a failed compaction, so the next attempt waits for
                // the thresholds or the next date change instead of retrying every cycle.
                _appended = 0;
                _compactDay = DateTime.Today;
                // The file may have been rewritten, so the next flush checks its last byte again.
                _newlineChecked = null;
            }
        }

        /// <summary>
        /// Delays the next split attempt by SplitRetrySec and logs at most once every 10 minutes,
        /// so a file that stays locked does not flood the log.
        /// </summary>
        void LogSplitError(Exception e)
        {
            _nextSplitTry = DateTime.Now.AddSeconds(SplitRetrySec);
            if ((DateTime.Now - _lastSplitError).TotalMinutes >= 10)
            {
                _lastSplitError = DateTime.Now;
                _log("コピー履歴の移し替えに失敗: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first free name from .1 to .999. For example, with .1 and .2 present it
        /// returns .3. It returns null when all are taken, and MaybeSplit then gives up.
        /// </summary>
        string NextSplitName(string cur)
        {
            var name = Path.GetFileNameWithoutExtension(cur);
            for (var n = 1; n < 1000; n++)
            {
                var path = Path.Combine(_dir, name + "." + n + ".jsonl");
                if (!File.Exists(path)) return path;
            }
            return null;
        }

        // 今月のファイルが SplitAtBytes を超えたら別名に移し、保有中の記録だけを書き直す
        bool MaybeSplit(string cur)
        {
            lock (_ioLock)
            {
                // Respects the wait set by LogSplitError after a failure.
                if (DateTime.Now < _nextSplitTry) return false;
                long size;
                try
                {
                    if (!File.Exists(cur)) return false;
                    size = new FileInfo(cur).Length;
                }
                catch (Exception) { return false; }
                // The real file length decides, even when the caller's estimate was higher.
                if (size < SplitAtBytes) return false;
                var moveTo = NextSplitName(cur);
                if (moveTo == null) return false;
                try
                {
                    // Re-enters _ioLock, which is allowed because Monitor locks are re-entrant.
                    FlushUnsaved();
                    File.Move(cur, moveTo);
                    var open = new List<TradeRecord>();
                    lock (_lock)
                    {
                        // Clones are taken so the serializer reads stable copies after _lock is
                        // released.
                        foreach (var r in _records) if (r.IsOpen) open.Add(r.Clone());
                    }
                    var ser = new JavaScriptSerializer();
                    long written = 0;
                    using (var fs = new FileStream(cur, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var wr = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        foreach (var r in open)
                        {
                            var line = ser.Serialize(r) + "\r\n";
                            wr.Write(line);
                            // Counts the UTF-8 bytes written, so _compactedSize matches the new
                            // file exactly.
                            written += Encoding.UTF8.GetByteCount(line);
                        }
                    }
                    _compactedSize = written;
                    _newlineChecked = cur;
                    // MB uses integer division. For example, 25,165,824 bytes is logged as 24.
                    _log("コピー履歴が大きくなったので、ここまでを " + Path.GetFileName(moveTo) + " に移しました（" + size / (1024 * 1024) + "MB。保有中 " + open.Count + " 件は引き継ぎ）");
                    return true;
                }
                catch (Exception ex)
                {
                    LogSplitError(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Records that went into the split part are not reread on the next start, so coverage
        /// moves up to the oldest closed record still in memory. The version bump makes the next
        /// GetIfChanged return a fresh snapshot.
        /// </summary>
        void UpdateCoverageAfterSplit()
        {
            lock (_lock)
            {
                var oldest = DateTime.Now;
                foreach (var r in _records) { var rt = RecordTime(r); if (rt.HasValue && rt.Value < oldest) oldest = rt.Value; }
                if (oldest > _coveredFrom) _coveredFrom = oldest;
                _version++;
            }
        }

        public DateTime CoveredFrom { get { lock (_lock) return _coveredFrom; } }

        // 読み込んでいない古い記録を from 以降の分だけ読む（今の一覧にあるものは除く）
        public List<TradeRecord> LoadOlder(DateTime from)
        {
            var have = new HashSet<string>();
            lock (_lock)
            {
                foreach (var r in _records) have.Add(r.Id);
            }
            var files = new List<string>(Directory.Exists(_dir) ? Directory.GetFiles(_dir, "trades_*.jsonl") : new string[0]);
            files.Sort(StringComparer.Ordinal);
            var order = new List<string>();
            var latest = new Dictionary<string, string>();
            foreach (var path in files)
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // The "trades_" prefix is 7 characters and is followed by six digits, so 13
                // characters are needed. Names that do not parse are never skipped by month.
                var ym = name.Length >= 13 ? name.Substring(7, 6) : "";
                DateTime month;
                // A month is skipped only when it ends on or before from. For example, when from
                // falls in the middle of a month, that month's files are read and the previous
                // month's are not. With from at MinValue, every file is read.
                if (from > DateTime.MinValue && DateTime.TryParseExact(ym, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out month)
                    && month.AddMonths(1) <= from) continue;
                try
                {
                    foreach (var line in ReadLatest(path, false))
                    {
                        var id = Field(line, "Id");
                        if (!latest.ContainsKey(id)) order.Add(id);
                        latest[id] = line;
                    }
                }
                catch (Exception ex) { _log("履歴の読み込みに失敗 " + Path.GetFileName(path) + ": " + ex.Message); }
            }
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var result = new List<TradeRecord>();
            for (var i = order.Count - 1; i >= 0; i--)
            {
                if (have.Contains(order[i])) continue;
                var line = latest[order[i]];
                var t = LineTime(line);
                if (t.HasValue && t.Value < from) continue;
                TradeRecord r;
                try { r = ser.Deserialize<TradeRecord>(line); }
                catch (Exception) { continue; }
                if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                r.Normalize();
                result.Add(r);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds all three lookups from _records. It is needed after records are removed,
        /// because Index only adds.
        /// </summary>
        void Reindex()
        {
            _bySlave.Clear();
            _byMaster.Clear();
            _byPair.Clear();
            foreach (var r in _records) Index(r);
        }

        /// <summary>
        /// Called for every new or adopted record. Records without a master ticket appear only in
        /// _bySlave. The pair key uses the slave key only when SLogin is set.
        /// </summary>
        void Index(TradeRecord r)
        {
            if (r.HasSlave) _bySlave[r.SlaveKey + ":" + r.STicket] = r;
            if (r.MTicket.Length == 0) return;
            var mkey = r.MAccount + ":" + r.MTicket;
            List<TradeRecord> list;
            if (!_byMaster.TryGetValue(mkey, out list)) { list = new List<TradeRecord>(); _byMaster[mkey] = list; }
            if (!list.Contains(r)) list.Add(r);
            var pair = mkey + "|" + (r.SLogin.Length > 0 ? r.SlaveKey : "");
            // The first record for a pair stays. DetectUncopied and OpenSlaveRecord use this to
            // avoid creating a second record for the same master ticket and slave.
            if (!_byPair.ContainsKey(pair)) _byPair[pair] = r;
        }

        // 1件を書き足し待ちに積む（ファイルへは FlushUnsaved で書く）
        void Save(TradeRecord r)
        {
            _version++;
            var line = new JavaScriptSerializer().Serialize(r) + "\r\n";
            if (_unsaved.Length + line.Length <= UnsavedMaxChars)
            {
                _unsaved.Append(line);
                _unsavedLines++;
                return;
            }
            if ((DateTime.Now - _lastSaveError).TotalMinutes >= 10)
            {
                _lastSaveError = DateTime.Now;
                _log("履歴の保存待ちが多すぎるため、この行は書けませんでした");
            }
        }

        /// <summary>
        /// The queued text is taken and cleared under _lock, then written holding only _ioLock, so
        /// tracking work is not blocked by disk I/O. On failure the text is put back in front of
        /// anything queued since, which keeps the lines in order for the next try.
        /// </summary>
        void FlushUnsaved()
        {
            lock (_ioLock)
            {
                string text;
                int lines;
                lock (_lock)
                {
                    if (_unsaved.Length == 0) return;
                    text = _unsaved.ToString();
                    lines = _unsavedLines;
                    _unsaved.Length = 0;
                    _unsavedLines = 0;
                }
                try
                {
                    Directory.CreateDirectory(_dir);
                    // Lines always go to today's file, so a record's lines can span months.
                    // LoadCore merges months oldest first, so the latest line still wins.
                    var path = FileFor(DateTime.Today);
                    // Checked once per path, so a file ending without a newline does not run into
                    // the first appended line.
                    if (_newlineChecked != path && File.Exists(path)) EnsureTrailingNewline(path);
                    _newlineChecked = path;
                    File.AppendAllText(path, text, new UTF8Encoding(false));
                    _appended += Encoding.UTF8.GetByteCount(text);
                    // The recovery message appears only after a logged failure, and only when the
                    // write carried more than one line.
                    if (lines > 1 && _lastSaveError != DateTime.MinValue)
                        _log("書けていなかったコピー履歴 " + lines + " 行を書き足しました");
                    _lastSaveError = DateTime.MinValue;
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        _unsaved.Insert(0, text);
                        _unsavedLines += lines;
                    }
                    if ((DateTime.Now - _lastSaveError).TotalMinutes >= 10)
                    {
                        _lastSaveError = DateTime.Now;
                        _log("履歴の保存に失敗（あとで書き足します）: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The Id is the current ticks in hex plus the sequence number, so a record created with
        /// sequence 7 ends in "-7". Callers hold _lock. The new record is open, so the trim below
        /// never removes it.
        /// </summary>
        TradeRecord NewRecord()
        {
            var r = new TradeRecord { Id = DateTime.Now.Ticks.ToString("x") + "-" + (++_seq), IsOpen = true };
            _records.Add(r);
            // Example: 6001 records means 1001 are dropped, taking closed records from the oldest
            // end. Open records are skipped, and trimming stops early if too few closed ones
            // exist. Coverage moves up to the latest close time removed.
            if (_records.Count > 6000)
            {
                // 古い決済済みから捨てて MaxRecords 件に戻す
                var drop = _records.Count - MaxRecords;
                var i = 0;
                while (i < _records.Count && drop > 0)
                {
                    if (_records[i].IsOpen) { i++; continue; }
                    var t = RecordTime(_records[i]);
                    if (t.HasValue && t.Value > _coveredFrom) _coveredFrom = t.Value;
                    _records.RemoveAt(i);
                    drop--;
                }
                // Removed records must also leave the lookups, so they are rebuilt from scratch.
                Reindex();
            }
            return r;
        }

        /// <summary>
        /// A note already contained in Note is not added again. A new note is joined to the
        /// existing text with a full-width slash.
        /// </summary>
        static void AddNote(TradeRecord r, string note)
        {
            if (r.Note.Contains(note)) return;
            r.Note = r.Note.Length > 0 ? r.Note + "／" + note : note;
        }

        // 変わっていれば新しい順の写しを返す。変わっていなければ null
        public List<TradeRecord> GetIfChanged(ref int version)
        {
            lock (_lock)
            {
                if (version == _version) return null;
                version = _version;
                var list = new List<TradeRecord>(_records.Count);
                for (var i = _records.Count - 1; i >= 0; i--) list.Add(_records[i].Clone());
                return list;
            }
        }

        /// <summary>
        /// Returns a copy, because Update replaces the list under _lock.
        /// </summary>
        public List<string> Warnings { get { lock (_lock) return new List<string>(_warnings); } }

        /// <summary>
        /// Records stay untouched. The next master sample re-baselines as Fresh and closes missing
        /// records with an unknown time. Slave tracks are rebuilt from open records, and uncopied
        /// detection waits WarmupSec again.
        /// </summary>
        public void ResetTracking()
        {
            lock (_lock)
            {
                _masters.Clear();
                _slaves.Clear();
                _trackingSince = DateTime.Now;
            }
        }

        /// <summary>
        /// Masters go first, so slave records created this cycle can copy master details through
        /// FillMaster. Skip reasons are gathered before DetectUncopied so new uncopied records get
        /// them. File work runs after _lock is released.
        /// </summary>
        public void Update(List<MasterSample> masters, List<SlaveSample> slaves, DateTime now)
        {
            lock (_lock)
            {
                var warn = new List<string>();
                var seenMasters = new HashSet<string>();
                var seenSlaves = new HashSet<string>();
                foreach (var m in masters)
                {
                    seenMasters.Add(m.Account);
                    UpdateMaster(m, now);
                }
                foreach (var s in slaves) seenSlaves.Add(UpdateSlave(s, now, warn));
                foreach (var kv in _masters)
                {
                    if (seenMasters.Contains(kv.Key)) continue;
                    // A master account missing from this sample becomes Fresh and its gone marks
                    // are cleared, so no close is recorded for the gap. The next ok sample
                    // re-baselines instead.
                    kv.Value.Fresh = true;
                    foreach (var p in kv.Value.Open.Values) p.GoneSince = null;
                }
                foreach (var kv in _slaves)
                    if (!seenSlaves.Contains(kv.Key)) ResetSlaveTrack(kv.Value);
                TakeSkipReasons(slaves, now);
                DetectUncopied(masters, slaves, now);
                PruneMoney(now);
                _warnings = warn;
            }
            FlushUnsaved();
            MaybeCompact();
        }

        /// <summary>
        /// Close details are applied before any state check, so they are recorded even from stale
        /// or non-ok samples. A stale sample keeps the old state for up to StaleKeepSec. Any other
        /// non-ok sample marks the account Fresh. An ok sample is diffed against the tracked
        /// tickets.
        /// </summary>
        void UpdateMaster(MasterSample m, DateTime now)
        {
            MTrack tr;
            if (!_masters.TryGetValue(m.Account, out tr)) { tr = new MTrack(); _masters[m.Account] = tr; }
            if (!string.IsNullOrEmpty(m.Currency)) tr.Currency = m.Currency;
            ApplyMasterMoney(m, tr, now);
            // A Fresh account is not held through staleness. After StaleKeepSec the sample falls
            // through to the non-ok branch and the account becomes Fresh.
            if (m.State == "stale" && m.PosList != null && !tr.Fresh && KeepThroughStale(ref tr.StaleSince, now)) return;
            if (m.State != "stale") tr.StaleSince = null;
            if (m.State != "ok" || m.PosList == null)
            {
                tr.Fresh = true;
                foreach (var p in tr.Open.Values) p.GoneSince = null;
                return;
            }
            var cur = new Dictionary<string, ShmPosition>();
            foreach (var p in m.PosList)
                if (!p.IsPending && p.Ticket.Length > 0) cur[p.Ticket] = p;
            // A sample time that is missing or later than now is replaced by now, so gone and open
            // times are never in the future.
            var seenAt = m.At.HasValue && m.At.Value <= now ? m.At.Value : now;

            // 追跡を始め直したときは、一覧にない記録を決済済み（時刻不明）にする
            if (tr.Fresh)
                foreach (var r in _records)
                    if (r.MAccount == m.Account && r.MTicket.Length > 0 && !r.MasterClosed && !cur.ContainsKey(r.MTicket))
                        CloseMaster(r, null);

            foreach (var kv in cur)
            {
                MPos mp;
                if (!tr.Open.TryGetValue(kv.Key, out mp))
                {
                    // For example, a position reported 90 s old gets OpenAt 90 s before the sample
                    // time.
                    mp = new MPos { FirstSeen = seenAt, OpenAt = seenAt.AddSeconds(-kv.Value.AgeSeconds) };
                    tr.Open[kv.Key] = mp;
                    // A ticket that shows up again after being counted as closed reopens its
                    // records.
                    ReopenMaster(m.Account + ":" + kv.Key);
                }
                mp.Pos = kv.Value;
                mp.GoneSince = null;
            }
            foreach (var ticket in new List<string>(tr.Open.Keys))
            {
                if (cur.ContainsKey(ticket)) continue;
                var mp = tr.Open[ticket];
                // The first miss only stamps the time. Closing waits for a later sample past
                // GoneHoldSec, and the first-miss time becomes the close time.
                if (!mp.GoneSince.HasValue) { mp.GoneSince = seenAt; continue; }
                if ((now - mp.GoneSince.Value).TotalSeconds < GoneHoldSec) continue;
                tr.Open.Remove(ticket);
                List<TradeRecord> recs;
                if (_byMaster.TryGetValue(m.Account + ":" + ticket, out recs))
                    foreach (var r in recs)
                        if (!r.MasterClosed) CloseMaster(r, mp.GoneSince);
            }
            tr.Fresh = false;
        }

        /// <summary>
        /// Each new close event is added into the ticket's MClose and then pushed to every record
        /// of that ticket. Records created later pick up the stored totals through FillMaster.
        /// _seenMoney stops the same event from being counted again in later cycles.
        /// </summary>
        void ApplyMasterMoney(MasterSample m, MTrack tr, DateTime now)
        {
            if (m.Closes == null) return;
            var nth = new Dictionary<string, int>();
            foreach (var c in m.Closes)
            {
                if (c.Ticket.Length == 0) continue;
                // Events with the same EventKey in one sample count separately. For example, the
                // second one gets the "#1" suffix.
                var seenKey = NthKey(nth, "M" + m.Account + ":" + c.EventKey);
                if (_seenMoney.ContainsKey(seenKey)) continue;
                _seenMoney[seenKey] = now;
                var mkey = m.Account + ":" + c.Ticket;
                MClose mc;
                if (!_mMoney.TryGetValue(mkey, out mc)) { mc = new MClose(); _mMoney[mkey] = mc; }
                mc.At = now;
                if (c.HasMoney)
                {
                    mc.HasMoney = true;
                    // Rounded to cents after each addition, so repeated sums do not build up
                    // floating-point noise.
                    mc.Money = Math.Round(mc.Money + c.Net, 2);
                }
                if (c.ClosePrice > 0 && c.Lots > 0)
                {
                    // Lot-weighted close price. Example: 0.1 lots closed at 1.2000 and 0.3 lots at
                    // 1.2040 give PxLots 0.4812 and Lots 0.4, so the price is 1.2030.
                    mc.PxLots += c.ClosePrice * c.Lots;
                    mc.Lots += c.Lots;
                }
                List<TradeRecord> recs;
                if (_byMaster.TryGetValue(mkey, out recs))
                    foreach (var r in recs)
                    {
                        PutMasterClose(r, mc, tr.Currency);
                        Save(r);
                    }
            }
        }

        /// <summary>
        /// Overwrites the record with the running totals instead of adding to it, so calling it
        /// again with the same MClose gives the same result.
        /// </summary>
        static void PutMasterClose(TradeRecord r, MClose mc, string currency)
        {
            if (mc.HasMoney)
            {
                r.MProfit = mc.Money;
                if (!string.IsNullOrEmpty(currency)) r.MCurrency = currency;
            }
            if (mc.Lots > 0)
            {
                r.MClosePrice = mc.PxLots / mc.Lots;
                r.MCloseLots = mc.Lots;
            }
        }

        /// <summary>
        /// Each new slave close event is added to ExactAcc, even when no record matches, so Settle
        /// leaves that amount out of the realized difference. A matching record gets its profit
        /// from the detail, and DetailAt is stamped when the ticket is still tracked for that same
        /// record.
        /// </summary>
        void ApplySlaveMoney(string key, SlaveInfo info, STrack tr, DateTime now)
        {
            var nth = new Dictionary<string, int>();
            var readAt = info.ReadAt > DateTime.MinValue && info.ReadAt <= now ? info.ReadAt : now;
            foreach (var c in info.Closes)
            {
                if (c.Ticket.Length == 0) continue;
                var seenKey = NthKey(nth, "S" + key + ":" + c.EventKey);
                if (_seenMoney.ContainsKey(seenKey)) continue;
                _seenMoney[seenKey] = now;
                if (c.HasMoney) tr.ExactAcc += c.Net;
                TradeRecord r;
                if (!_bySlave.TryGetValue(key + ":" + c.Ticket, out r)) continue;
                SPos sp;
                // Tickets re-created under a different record are not stamped, so an old detail
                // cannot date a newer position.
                if (tr.Open.TryGetValue(c.Ticket, out sp) && ReferenceEquals(sp.Rec, r)) sp.DetailAt = readAt;
                if (c.HasMoney)
                {
                    // The first exact detail replaces an estimated profit, and later details add
                    // to it. Example: an estimate of 12.34, then details of 10.00 and 2.50, gives
                    // 10.00 and then 12.50. Group flags are cleared because the amount is now the
                    // record's own.
                    r.Profit = Math.Round((r.ProfitExact ? (r.Profit ?? 0) : 0) + c.Net, 2);
                    r.ProfitExact = true;
                    r.ProfitGroup = 0;
                    r.ProfitInGroup = false;
                    if (info.Currency.Length > 0) r.Currency = info.Currency;
                }
                if (c.ClosePrice > 0 && c.Lots > 0)
                {
                    // Lot-weighted running average. With SCloseLots still 0, the result is simply
                    // the detail's close price.
                    r.SClosePrice = (r.SClosePrice * r.SCloseLots + c.ClosePrice * c.Lots) / (r.SCloseLots + c.Lots);
                    r.SCloseLots += c.Lots;
                }
                Save(r);
            }
        }

        // 同じキーが続けて来たら #1, #2 … を付けて別物として扱う
        internal static string NthKey(Dictionary<string, int> nth, string key)
        {
            int n;
            nth.TryGetValue(key, out n);
            nth[key] = n + 1;
            return n == 0 ? key : key + "#" + n;
        }

        /// <summary>
        /// Once an event key has been pruned, the same event arriving again would be counted again.
        /// MClose totals are kept for 24 hours so records created later can still use them.
        /// </summary>
        void PruneMoney(DateTime now)
        {
            if ((now - _lastMoneyPrune).TotalMinutes < 5) return;
            _lastMoneyPrune = now;
            foreach (var k in new List<string>(_seenMoney.Keys))
                if ((now - _seenMoney[k]).TotalMinutes > 15) _seenMoney.Remove(k);
            foreach (var k in new List<string>(_mMoney.Keys))
                if ((now - _mMoney[k].At).TotalHours > 24) _mMoney.Remove(k);
        }

        /// <summary>
        /// A record with a slave only marks the master side closed, and its slave side still
        /// decides IsOpen. A record without a slave closes, and a null time marks the close as
        /// unknown.
        /// </summary>
        void CloseMaster(TradeRecord r, DateTime? at)
        {
            r.MasterClosed = true;
            r.MCloseAt = at.HasValue ? TradeRecord.T(at.Value) : "";
            if (!r.HasSlave)
            {
                r.IsOpen = false;
                r.CloseUnknown = !at.HasValue;
            }
            Save(r);
        }

        /// <summary>
        /// Reverses CloseMaster for every closed record of the ticket and saves each one that
        /// changed.
        /// </summary>
        void ReopenMaster(string masterKey)
        {
            List<TradeRecord> recs;
            if (!_byMaster.TryGetValue(masterKey, out recs)) return;
            foreach (var r in recs)
            {
                if (!r.MasterClosed) continue;
                r.MasterClosed = false;
                r.MCloseAt = "";
                if (!r.HasSlave)
                {
                    r.IsOpen = true;
                    r.CloseUnknown = false;
                }
                Save(r);
            }
        }

        /// <summary>
        /// Starts the stale timer on the first stale sample. Callers clear it themselves as soon as
        /// a sample is not stale.
        /// </summary>
        static bool KeepThroughStale(ref DateTime? since, DateTime now)
        {
            if (!since.HasValue) since = now;
            return (now - since.Value).TotalSeconds < StaleKeepSec;
        }

        /// <summary>
        /// Open entries are kept but their gone marks are cleared, so nothing closes because of the
        /// gap. Because Fresh is set, tickets that vanish in the next usable sample get unknown
        /// close times. StaleSince is left as it is.
        /// </summary>
        static void ResetSlaveTrack(STrack tr)
        {
            tr.Fresh = true;
            tr.Pending.Clear();
            tr.BaseHeld = false;
            tr.HasRealized = false;
            tr.ExactAcc = 0;
            foreach (var sp in tr.Open.Values)
            {
                sp.GoneSince = null;
                sp.GoneUnknown = false;
            }
        }

        // スレーブ1つぶんを更新し、その識別キーを返す
        string UpdateSlave(SlaveSample s, DateTime now, List<string> warn)
        {
            var info = s.Info;
            // The key is login_magic when the sample has a login. Otherwise the sample name is
            // used, without the slave prefix. OpenSlaveRecord builds its own key the same way from
            // login and magic.
            var key = info != null && info.Login.Length > 0 ? info.Login + "_" + info.Magic
                : s.Name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal) ? s.Name.Substring(ShmDiscovery.SlavePrefix.Length) : s.Name;
            STrack tr;
            if (!_slaves.TryGetValue(key, out tr))
            {
                tr = new STrack();
                _slaves[key] = tr;
                // A new track is seeded from open records with this key, so positions carried over
                // from a load or a reset are followed instead of re-created.
                foreach (var r in _records)
                    if (r.IsOpen && r.HasSlave && r.SlaveKey == key) tr.Open[r.STicket] = new SPos { Rec = r };
            }
            // Same rule as for masters. A Fresh track or a Deinit sample is not held through
            // staleness.
            if (s.State == "stale" && info != null && !info.Deinit && !tr.Fresh && KeepThroughStale(ref tr.StaleSince, now)) return key;
            if (s.State != "stale") tr.StaleSince = null;

            var usable = s.State == "ok" && info != null && !info.Deinit;
            // Without the complete position list, tickets would seem to disappear. The track is
            // reset instead, and a warning is shown whose text depends on whether any positions
            // were sent.
            if (usable && !info.PositionsComplete)
            {
                usable = false;
                warn.Add("スレーブ " + info.Login + "/" + info.Magic + (info.Positions.Count == 0
                    ? " はポジションの明細を送らない版のEAのため、履歴を記録できません（v6.39 以降に更新すると記録されます）。"
                    : " はポジションが " + info.Positions.Count + " 件を超えているため、超えている間は履歴を記録できません（明細は " + info.Positions.Count + " 件まで）。"));
            }
            if (!usable)
            {
                ResetSlaveTrack(tr);
                return key;
            }
            // Runs before the diff, so DetailAt is set for tickets vanishing in this cycle and
            // ExactAcc is up to date before Settle.
            ApplySlaveMoney(key, info, tr, now);
            var readAt = info.ReadAt > DateTime.MinValue && info.ReadAt <= now ? info.ReadAt : now;

            var cur = new Dictionary<string, ShmPosition>();
            foreach (var p in info.Positions)
                if (p.Ticket.Length > 0) cur[p.Ticket] = p;
            foreach (var kv in cur)
            {
                var pos = kv.Value;
                SPos sp;
                if (!tr.Open.TryGetValue(kv.Key, out sp))
                {
                    sp = new SPos { Rec = OpenSlaveRecord(info, pos, readAt) };
                    tr.Open[kv.Key] = sp;
                }
                sp.GoneSince = null;
                sp.GoneUnknown = false;
                var rec = sp.Rec;
                // The 1e-9 tolerance ignores floating-point noise. A real decrease is a partial
                // close: lots are reduced and the record is noted. With a baseline available, the
                // base is frozen and the record joins Pending, so it gets a share of the realized
                // change.
                if (pos.Volume < rec.SLots - 1e-9)
                {
                    rec.SLots = pos.Volume;
                    AddNote(rec, "一部決済あり");
                    if (!tr.Fresh && tr.HasRealized)
                    {
                        HoldBase(tr, now);
                        tr.Pending.Add(rec);
                        tr.PendingAt = now;
                    }
                    Save(rec);
                }
                else if (pos.Volume > rec.SLots + 1e-9)
                {
                    rec.SLots = pos.Volume;
                    Save(rec);
                }
                // A copy record whose master details were not yet available retries on each cycle
                // until FillMaster finds them.
                if (rec.Kind == "copy" && rec.MSymbol.Length == 0 && FillMaster(rec)) Save(rec);
            }

            // While any ticket is still in its grace period, settling and base release are
            // postponed, so one realized difference covers every close in a burst.
            var waiting = false;
            foreach (var ticket in new List<string>(tr.Open.Keys))
            {
                if (cur.ContainsKey(ticket)) continue;
                var sp = tr.Open[ticket];
                if (!sp.GoneSince.HasValue)
                {
                    sp.GoneSince = readAt;
                    // A first miss on a Fresh track has no trustworthy time.
                    sp.GoneUnknown = tr.Fresh;
                    // The base is frozen at the last realized value before the close reaches
                    // Realized.
                    if (!tr.Fresh && tr.HasRealized) HoldBase(tr, now);
                    waiting = true;
                    continue;
                }
                if ((now - sp.GoneSince.Value).TotalSeconds < GoneHoldSec) { waiting = true; continue; }
                // Example: a ticket gone at t on a Fresh track with no nearby detail is closed as
                // unknown at t+6 s. With a detail within 15 s of t, it closes at the first check
                // after GoneHoldSec, using the known time.
                var detail = sp.GoneUnknown && sp.DetailNear;
                if (sp.GoneUnknown && !detail && (now - sp.GoneSince.Value).TotalSeconds < DetailWaitSec) { waiting = true; continue; }
                tr.Open.Remove(ticket);
                var rec = sp.Rec;
                rec.IsOpen = false;
                // Unknown closes lose their close time and do not join Pending. Because no base
                // was held for them, no realized difference can be given to them.
                if (sp.GoneUnknown && !detail)
                {
                    rec.CloseUnknown = true;
                    rec.SCloseAt = "";
                }
                else
                {
                    var at = sp.GoneSince.Value;
                    // Uses the earlier of the gone time and the detail time.
                    if (detail && sp.DetailAt.Value < at) at = sp.DetailAt.Value;
                    rec.SCloseAt = TradeRecord.T(at);
                    rec.CloseUnknown = false;
                    // Without a held base, for example before any realized value has been seen,
                    // the record gets no estimated profit.
                    if (tr.BaseHeld)
                    {
                        tr.Pending.Add(rec);
                        if (at > tr.PendingAt) tr.PendingAt = at;
                    }
                }
                Save(rec);
            }
            if (tr.Pending.Count > 0 && !waiting && (now - tr.PendingAt).TotalSeconds >= SettleSec)
                Settle(tr, info.Realized, now);
            if (tr.Pending.Count == 0 && !waiting) tr.BaseHeld = false;
            // While nothing is held, the baseline follows Realized every cycle. ExactAcc is
            // cleared because those detail amounts are already part of the new baseline.
            if (!tr.BaseHeld)
            {
                tr.LastRealized = info.Realized;
                tr.HasRealized = true;
                tr.ExactAcc = 0;
            }
            tr.Fresh = false;
            return key;
        }

        /// <summary>
        /// Freezes only the first time. Later closes in the same burst share the same base, and
        /// BaseAt feeds the daily-reset check.
        /// </summary>
        static void HoldBase(STrack tr, DateTime now)
        {
            if (tr.BaseHeld) return;
            tr.PendingBase = tr.LastRealized;
            tr.BaseHeld = true;
            tr.BaseAt = now;
        }

        // 基準を取ってから30分の区切りをまたぎ、確定損益が基準の半分未満へ逆向きに動いたら日次リセットとみなす
        public static bool LooksLikeDailyReset(double baseValue, double realizedNow, DateTime baseAt, DateTime now)
        {
            if (Math.Abs(baseValue) < 0.01) return false;
            if (baseAt.Ticks / 18000000000L == now.Ticks / 18000000000L) return false;
            return Math.Abs(realizedNow) < Math.Abs(baseValue) * 0.5 && Math.Sign(realizedNow - baseValue) == -Math.Sign(baseValue);
        }

        // 確定損益の差（決済明細で確定した分を除く）を、保留中の決済にまとめて付ける
        void Settle(STrack tr, double realizedNow, DateTime now)
        {
            var diff = Math.Round(realizedNow - tr.PendingBase - tr.ExactAcc, 2);
            var reset = LooksLikeDailyReset(tr.PendingBase, realizedNow, tr.BaseAt, now);
            tr.ExactAcc = 0;
            var targets = new List<TradeRecord>();
            foreach (var r in tr.Pending)
                if (!targets.Contains(r) && !r.ProfitExact) targets.Add(r);
            if (targets.Count == 0)
            {
                tr.Pending.Clear();
                return;
            }
            // A suspected daily reset makes the difference meaningless, so the profits are cleared
            // and a note is added instead of a wrong amount.
            if (reset)
            {
                foreach (var r in targets)
                {
                    r.Profit = null;
                    r.ProfitGroup = 0;
                    r.ProfitInGroup = false;
                    AddNote(r, "損益不明（EA の本日確定損益が日次リセットをまたいだ）");
                    Save(r);
                }
                tr.Pending.Clear();
                return;
            }
            var first = targets[0];
            // Adds to any estimate from an earlier partial close instead of replacing it.
            first.Profit = Math.Round((first.Profit ?? 0) + diff, 2);
            if (targets.Count > 1) first.ProfitGroup = targets.Count;
            Save(first);
            for (var i = 1; i < targets.Count; i++)
            {
                targets[i].ProfitInGroup = true;
                Save(targets[i]);
            }
            tr.Pending.Clear();
        }

        /// <summary>
        /// A ticket that already has a record is reopened. Otherwise a known master ticket ("0" and
        /// empty do not count) first looks for an uncopied record of this pair, then for a
        /// master-only record, and adopts it. Failing that, a new record is made. The time argument
        /// is the sample read time, and the open time is moved back by the position's age.
        /// </summary>
        TradeRecord OpenSlaveRecord(SlaveInfo info, ShmPosition pos, DateTime now)
        {
            var key = info.Login + "_" + info.Magic;
            TradeRecord r;
            if (_bySlave.TryGetValue(key + ":" + pos.Ticket, out r))
            {
                r.IsOpen = true;
                r.SCloseAt = "";
                r.CloseUnknown = false;
                Save(r);
                return r;
            }
            var mt = pos.MasterTicket ?? "";
            var copied = mt.Length > 0 && mt != "0";
            if (copied)
            {
                var mkey = info.MasterAccount + ":" + mt;
                TradeRecord found;
                if (_byPair.TryGetValue(mkey + "|" + key, out found) && found.Kind == "uncopied")
                {
                    r = found;
                    AddNote(r, "未コピーと判定した後にコピーされた");
                }
                else if (_byPair.TryGetValue(mkey + "|", out found) && found.Kind == "master")
                {
                    r = found;
                    // Removing the pair key without a slave means no other slave can adopt the
                    // same master-only record. Index then adds the key with this slave's part.
                    _byPair.Remove(mkey + "|");
                }
            }
            if (r == null) r = NewRecord();
            r.Kind = copied ? "copy" : "slave";
            r.IsOpen = true;
            r.CloseUnknown = false;
            r.MAccount = info.MasterAccount;
            if (copied) r.MTicket = mt;
            r.SLogin = info.Login;
            r.SMagic = info.Magic;
            r.STicket = pos.Ticket;
            r.SSymbol = pos.Symbol;
            r.SSide = pos.Type;
            r.SLots = pos.Volume;
            r.SPrice = pos.Price;
            r.SOpenAt = TradeRecord.T(now.AddSeconds(-pos.AgeSeconds));
            if (info.Currency.Length > 0) r.Currency = info.Currency;
            // "0" is given a different note from an empty master ticket.
            if (!copied) AddNote(r, mt == "0" ? "EAの対応表にないポジション（手動発注など）" : "コピー元不明（対応を送らない版のEA）");
            FillMaster(r);
            Index(r);
            Save(r);
            return r;
        }

        // マスター側の内容を、見えているポジションか同じチケットのほかの記録から埋める
        bool FillMaster(TradeRecord r)
        {
            if (r.MTicket.Length == 0) return false;
            MTrack tr;
            var currency = _masters.TryGetValue(r.MAccount, out tr) ? tr.Currency : "";
            if (currency.Length > 0) r.MCurrency = currency;
            MClose mc;
            if (_mMoney.TryGetValue(r.MAccount + ":" + r.MTicket, out mc)) PutMasterClose(r, mc, currency);
            MPos mp;
            if (_masters.TryGetValue(r.MAccount, out tr) && tr.Open.TryGetValue(r.MTicket, out mp) && mp.Pos != null)
            {
                r.MSymbol = mp.Pos.Symbol;
                r.MSide = mp.Pos.Type;
                r.MLots = mp.Pos.Volume;
                r.MPrice = mp.Pos.Price;
                r.MOpenAt = TradeRecord.T(mp.OpenAt);
                return true;
            }
            List<TradeRecord> recs;
            if (!_byMaster.TryGetValue(r.MAccount + ":" + r.MTicket, out recs)) return false;
            foreach (var o in recs)
            {
                if (ReferenceEquals(o, r) || o.MSymbol.Length == 0) continue;
                r.MSymbol = o.MSymbol;
                r.MSide = o.MSide;
                r.MLots = o.MLots;
                r.MPrice = o.MPrice;
                r.MOpenAt = o.MOpenAt;
                // The close state is copied as well, so a slave record created after the master
                // closed shows that close.
                r.MasterClosed = o.MasterClosed;
                r.MCloseAt = o.MCloseAt;
                if (r.MClosePrice == 0 && o.MClosePrice > 0)
                {
                    r.MClosePrice = o.MClosePrice;
                    r.MCloseLots = o.MCloseLots;
                }
                if (!r.MProfit.HasValue && o.MProfit.HasValue)
                {
                    r.MProfit = o.MProfit;
                    r.MCurrency = o.MCurrency;
                }
                return true;
            }
            return false;
        }

        // スレーブが送った見送り理由を控え、未コピーの記録に添える
        void TakeSkipReasons(List<SlaveSample> slaves, DateTime now)
        {
            foreach (var s in slaves)
            {
                var info = s.Info;
                if (info == null || info.Deinit || string.IsNullOrEmpty(info.MasterAccount)) continue;
                _slaveMasterOf[s.Name] = info.MasterAccount;
                if (info.Skips == null) continue;
                var key = info.Login + "_" + info.Magic;
                foreach (var kv in info.Skips)
                {
                    var pair = info.MasterAccount + ":" + kv.Key + "|" + key;
                    // An existing entry keeps its first time, so expiry counts from when the
                    // reason was first seen.
                    if (_skipWhy.ContainsKey(pair)) continue;
                    _skipWhy[pair] = new KeyValuePair<string, DateTime>(kv.Value, now);
                    TradeRecord r;
                    if (_byPair.TryGetValue(pair, out r) && r.Kind == "uncopied" && !r.Note.Contains("見送り："))
                    {
                        AddNote(r, "見送り：" + kv.Value);
                        Save(r);
                    }
                }
            }
            var old = new List<string>();
            foreach (var kv in _skipWhy)
                if ((now - kv.Value.Value).TotalHours >= 1) old.Add(kv.Key);
            foreach (var k in old) _skipWhy.Remove(k);
        }

        // マスターにあってスレーブにないポジションを記録する
        void DetectUncopied(List<MasterSample> masters, List<SlaveSample> slaves, DateTime now)
        {
            if ((now - _trackingSince).TotalSeconds < WarmupSec) return;
            foreach (var m in masters)
            {
                MTrack tr;
                if (m.State != "ok" || !_masters.TryGetValue(m.Account, out tr) || tr.Fresh) continue;
                var anySlave = false;
                var linked = new List<SlaveInfo>();
                foreach (var s in slaves)
                {
                    var info = s.Info;
                    if (s.State != "ok" || info == null || info.Deinit || info.MasterAccount != m.Account) continue;
                    anySlave = true;
                    STrack st;
                    if (info.PositionsComplete && info.Linkable && _slaves.TryGetValue(info.Login + "_" + info.Magic, out st) && !st.Fresh)
                        linked.Add(info);
                }
                foreach (var kv in tr.Open)
                {
                    var mp = kv.Value;
                    if (mp.GoneSince.HasValue || mp.Pos == null) continue;
                    // Positions that are gone or younger than UncopiedSec are skipped, which
                    // leaves time for the copy to appear.
                    if ((now - mp.FirstSeen).TotalSeconds < UncopiedSec) continue;
                    var mkey = m.Account + ":" + kv.Key;
                    if (!anySlave)
                    {
                        // Any existing record for the ticket, of any kind, prevents a master-only
                        // record. A ticket is therefore recorded this way at most once while it
                        // stays indexed.
                        if (_byMaster.ContainsKey(mkey)) continue;
                        var r = NewRecord();
                        r.Kind = "master";
                        SetMaster(r, m.Account, kv.Key, mp);
                        var known = false;
                        foreach (var sm in _slaveMasterOf)
                            if (sm.Value == m.Account) { known = true; break; }
                        // The note depends on whether any slave has ever reported following this
                        // master account.
                        AddNote(r, known ? "スレーブ停止中（稼働状況が届いていない）" : "稼働状況を送るスレーブが見つからない（v6.36以前か、別のWindowsセッション）");
                        Index(r);
                        Save(r);
                        continue;
                    }
                    foreach (var info in linked)
                    {
                        var skey = info.Login + "_" + info.Magic;
                        // An existing pair record, whether copy or uncopied, stops a duplicate on
                        // every later cycle.
                        if (_byPair.ContainsKey(mkey + "|" + skey)) continue;
                        var has = false;
                        foreach (var p in info.Positions)
                            if (p.MasterTicket == kv.Key) { has = true; break; }
                        if (has) continue;
                        var r = NewRecord();
                        r.Kind = "uncopied";
                        SetMaster(r, m.Account, kv.Key, mp);
                        r.SLogin = info.Login;
                        r.SMagic = info.Magic;
                        KeyValuePair<string, DateTime> why;
                        if (_skipWhy.TryGetValue(mkey + "|" + skey, out why)) AddNote(r, "見送り：" + why.Key);
                        Index(r);
                        Save(r);
                    }
                }
            }
        }

        /// <summary>
        /// Needs p.Pos to be set. DetectUncopied skips entries without it before calling.
        /// </summary>
        static void SetMaster(TradeRecord r, string account, string ticket, MPos p)
        {
            r.MAccount = account;
            r.MTicket = ticket;
            r.MSymbol = p.Pos.Symbol;
            r.MSide = p.Pos.Type;
            r.MLots = p.Pos.Volume;
            r.MPrice = p.Pos.Price;
            r.MOpenAt = TradeRecord.T(p.OpenAt);
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote, CR or LF, doubling the quotes inside.
        /// For example, a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        static string Csv(string s)
        {
            s = s ?? "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal separator is always a point and never
        /// collides with the comma delimiter.
        /// </summary>
        static string Num(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes the given rows, in their order, as one CSV with a 35-column header. The cells
        /// array below must keep the same column count and order. The file at path is overwritten.
        /// </summary>
        public static void ExportCsv(List<TradeRecord> rows, string path, Dictionary<string, double> pipOverrides)
        {
            var sb = new StringBuilder();
            sb.AppendLine("種別,状態,エントリー,決済,保有（秒）,マスター銘柄,スレーブ銘柄,マスター売買,スレーブ売買,マスター口座,マスターチケット,スレーブ口座,magic,スレーブチケット,マスターロット,スレーブロット,マスターエントリー価格,スレーブエントリー価格,マスター決済価格,スレーブ決済価格,建値差(スレーブ有利+),決済差(スレーブ有利+),1pipの大きさ,建値差pips,決済差pips,マスター損益,マスター通貨,スレーブ損益,スレーブ通貨,損益の出し方,同時決済の件数,損益は合計に含む,マスターのエントリー時刻,マスターの決済時刻,備考");
            var pips = new PipCache(pipOverrides);
            foreach (var r in rows)
            {
                var openDiff = PriceDiff.RecordOpen(r);
                var closeDiff = PriceDiff.RecordClose(r);
                double pip = 0;
                // A pip size is looked up only when a price difference exists. The slave symbol is
                // preferred over the master's.
                if (openDiff.HasValue || closeDiff.HasValue)
                {
                    bool found;
                    pip = pips.Get(r.SSymbol.Length > 0 ? r.SSymbol : r.MSymbol, out found);
                }
                var kind = r.Kind == "copy" ? "コピー" : r.Kind == "uncopied" ? "未コピー" : r.Kind == "master" ? "スレーブなし" : "対応なし";
                var hasMaster = r.MSymbol.Length > 0;
                var open = r.OpenTime;
                var close = r.CloseTime;
                // Left empty for open records, for missing times, or when the close is before the
                // open. Otherwise it is whole seconds, truncated, so 90.7 s becomes 90.
                var held = r.IsOpen || !open.HasValue || !close.HasValue || !(close.Value >= open.Value)
                    ? "" : ((long)(close.Value - open.Value).TotalSeconds).ToString();
                var cells = new[]
                {
                    kind,
                    r.IsOpen ? "保有中" : r.CloseUnknown ? "決済済み（時刻不明）" : "決済済み",
                    r.HasSlave ? r.SOpenAt : r.MOpenAt,
                    r.HasSlave ? r.SCloseAt : r.MCloseAt,
                    held,
                    r.MSymbol,
                    r.SSymbol,
                    r.MSide,
                    r.SSide,
                    r.MAccount,
                    r.MTicket,
                    r.SLogin,
                    r.SMagic,
                    r.STicket,
                    hasMaster ? Num(r.MLots, "0.00") : "",
                    r.HasSlave ? Num(r.SLots, "0.00") : "",
                    hasMaster ? Num(r.MPrice, "0.#####") : "",
                    r.HasSlave ? Num(r.SPrice, "0.#####") : "",
                    r.MClosePrice > 0 ? Num(r.MClosePrice, "0.#####") : "",
                    r.SClosePrice > 0 ? Num(r.SClosePrice, "0.#####") : "",
                    openDiff.HasValue ? Num(openDiff.Value, "0.#####") : "",
                    closeDiff.HasValue ? Num(closeDiff.Value, "0.#####") : "",
                    pip > 0 ? Num(pip, "0.#####") : "",
                    openDiff.HasValue ? Num(openDiff.Value / pip, "0.##") : "",
                    closeDiff.HasValue ? Num(closeDiff.Value / pip, "0.##") : "",
                    r.MProfit.HasValue ? Num(r.MProfit.Value, "0.##") : "",
                    r.MProfit.HasValue ? r.MCurrency : "",
                    r.Profit.HasValue ? Num(r.Profit.Value, "0.##") : "",
                    r.Profit.HasValue ? r.Currency : "",
                    r.Profit.HasValue ? (r.ProfitExact ? "決済明細" : "確定損益の差") : "",
                    r.ProfitGroup > 1 ? r.ProfitGroup.ToString() : "",
                    r.ProfitInGroup ? "はい" : "",
                    r.MOpenAt,
                    r.MCloseAt,
                    r.Note
                };
                for (var i = 0; i < cells.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Csv(cells[i]));
                }
                sb.AppendLine();
            }
            // Written as UTF-8 with a byte order mark, unlike the JSON lines files, which are
            // written without one.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
