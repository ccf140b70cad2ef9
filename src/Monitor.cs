/*
 * Runs the copy-trade watch. The constructor loads settings and trade history, works out the
 * startup grace period and builds the per-account readers, and Start writes the alive record and
 * launches five background loops. The shm loop reads each master's shared memory and then each
 * slave's. The logs loop tails terminal logs and journals and sends the daily summary, the proc
 * loop checks MT processes, windows, CPU, memory, disks and portable installs, the slaves loop
 * rediscovers shared memory names and feeds the history, and the alive loop keeps the heartbeat
 * file and the startup, daily and cleanup jobs. Findings go through AddEvent into newest-first
 * lists and the Notifier queue, with Config and shared collections guarded by _lock, config edits
 * by _cfgLock taken first, and the alive record by _aliveLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 監視の本体。共有メモリ・ログ・プロセス・画面を見て、異常を通知する。
    /// スレッドを 5 本回す（shm / logs / proc / slaves / alive）。
    /// どのスレッドで起こった通知も Notifier のキューを通すので、送信が遅れたり詰まったりしても監視は止まらない。
    /// </summary>
    public class Monitor
    {
        /// <summary>
        /// Version appears in the start log line, in the alive record written by StartAlive and in
        /// the daily alive report.
        /// </summary>
        public const string Version = "2.45";
        public const string VersionFull = "2.45.0.0";

        public const int MaxAccounts = 10;
        /// <summary>
        /// Caps _events and _alerts separately; both are newest-first, so trimming past this count
        /// drops the oldest entries at the tail.
        /// </summary>
        public const int MaxEvents = 300;
        /// <summary>
        /// The check runs only while nothing has ever been read for that account (LastTextMs is 0),
        /// and it counts from reader.OpenedMs rather than from startup.
        /// </summary>
        public const int UnreadableSeconds = 60; // マスターの共有メモリをこれより長く読めていなかったら知らせる

        /// <summary>
        /// Replaced as a whole object under _lock by ApplyConfig and SaveConfig rather than edited
        /// in place; loops copy it into a local cfg first so one pass works against one settings
        /// object even if a save lands midway.
        /// </summary>
        public AppConfig Config;
        /// <summary>
        /// When set, ListMt returns this list instead of enumerating real windows, so window checks
        /// can be driven without MT running.
        /// </summary>
        public Func<List<MtWindow>> MtList;
        /// <summary>
        /// Holds the MonoClock.Ms of the last logged process-list or CPU/memory failure; 0 means
        /// none yet, and a new log needs a gap of 600000 on that clock.
        /// </summary>
        long _pcErrorMs;
        /// <summary>
        /// MonoClock.Ms of the last disk check; the proc loop runs CheckDisks again only after a
        /// gap of 60000, or at once while this is 0.
        /// </summary>
        long _lastDiskMs;
        long _diskErrorMs;
        /// <summary>
        /// Set before Start; it makes StartHold grant the 180-second grace even long after boot,
        /// and it is written into the alive record and mentioned in the start, restart and stop
        /// texts.
        /// </summary>
        public static bool AutoStarted;
        /// <summary>
        /// When non-null it replaces WinEvents.Read in AnalyzePrevRun and QuickShutdownInfo; a null
        /// list from it is treated as an unreadable event log.
        /// </summary>
        public Func<DateTime, List<WinEvent>> WinEventsRead;

        // 前回の終わり方（alive.json）と、今回の生存記録
        AliveRecord _alive;               // 今回の生存記録（Last を定期的に上書きする）
        AliveRecord _prevAlive;           // 前回の生存記録（起動時に読んだもの。「起動の知らせ」に使う）
        bool _aliveEnded;                 // 終了が書けたら二度と書き換えない
        PrevRun _prevRun;                 // 前回の終わり方の判定結果
        int _holdSec;                     // 起動時の猶予（実際に使った秒数）
        long _startMs;                    // 起動した時刻（MonoClock.Ms）
        /// <summary>
        /// Volatile because StartAlive sets it on the caller's thread while the alive loop reads
        /// and clears it; while it is true the start event is kept silent and MaybeRestartReport
        /// still has a report to send.
        /// </summary>
        volatile bool _reportPending;     // 「起動の知らせ」をまだ出していない
        DateTime? _dailyAliveFor;         // 毎日の知らせを最後に出した日
        DateTime? _suspendAt;             // Windows がスリープに入った時刻
        /// <summary>
        /// RebuildTargets sets it; LoopSlavesOnce clears it before enumerating, so a request that
        /// arrives during a discovery pass triggers one more.
        /// </summary>
        volatile bool _rediscover;        // 共有メモリの見直しを今すぐに頼む
        /// <summary>
        /// Built with a delegate that reads Config each time, so a settings swap reaches the
        /// notifier without rebuilding it.
        /// </summary>
        public readonly Notifier Notifier;
        public readonly TradeHistory History; // 売買の履歴。起動のときに読む
        long _historyErrorMs;             // 履歴の更新で例外を吐いたときの最終時刻（記録にスパムを残さない）
        DateTime? _dailySentFor;      // 本日のまとめを送った日
        volatile bool _stop;

        // 立っている間、監視のスレッドは休む
        public volatile bool Paused;

        long _saveFailLogMs = 0; // 設定を保存できないときのログを 1 分に 1 回に抑える

        /// <summary>
        /// Process id to exe name from the latest proc pass; null when that pass had no process
        /// list, and then window and portable lookups fall back to matching by configured process
        /// names.
        /// </summary>
        Dictionary<uint, string> _mtPids = null;

        PcView _pcView = null;
        readonly object _lock = new object();
        /// <summary>
        /// Fixed at construction and reported as the start of the whole run; RunSince, by contrast,
        /// is reset by Resume.
        /// </summary>
        public readonly DateTime Started = DateTime.Now;
        public DateTime RunSince = DateTime.Now;
        /// <summary>
        /// Taken before _lock in ApplyConfig and SaveConfig, never the other way round in this
        /// class, so two settings edits cannot interleave their clone, save and swap steps.
        /// </summary>
        readonly object _cfgLock = new object();     // 設定の編集と保存を一つずつ行う

        readonly List<MonEvent> _events = new List<MonEvent>();
        /// <summary>
        /// Keeps only non-Ok events, so warnings survive even after a burst of Ok events pushes
        /// them out of _events; MergeEvents joins the two lists for the snapshot.
        /// </summary>
        readonly List<MonEvent> _alerts = new List<MonEvent>();
        /// <summary>
        /// Last terminal discovery result; RebuildTargets only replaces it when given a non-null
        /// list, and DiskRoots and DiscoverPortable read it under _lock.
        /// </summary>
        List<TerminalInfo> _terminals = new List<TerminalInfo>();
        /// <summary>
        /// Keyed by master account number; each reader opens the name ShmDiscovery.MasterPrefix
        /// plus the account.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<ShmReader, ShmState>> _shm = new Dictionary<string, KeyValuePair<ShmReader, ShmState>>();
        /// <summary>
        /// Keyed by TerminalInfo.Key; keeping an existing entry across rebuilds keeps that tail's
        /// reading position.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<LogTail, LogRules>> _tails = new Dictionary<string, KeyValuePair<LogTail, LogRules>>();
        ProcessState _proc = new ProcessState();
        readonly MtWindowWatch _mtWatch = new MtWindowWatch();
        List<MtWindow> _mtWins = new List<MtWindow>();
        readonly CauseGrouper _causes = new CauseGrouper();
        readonly ConnWatch _conn = new ConnWatch();
        /// <summary>
        /// Keyed by journal folder, case-insensitively, so terminals that share one folder are
        /// tailed once.
        /// </summary>
        readonly Dictionary<string, LogTail> _journals = new Dictionary<string, LogTail>(StringComparer.OrdinalIgnoreCase);
        public Func<IntPtr, bool> MtMinimize = MtWindows.Minimize;
        public Func<double> MtIdle = MtWindows.IdleMinutes;
        readonly PcUsageWatch _pc = new PcUsageWatch();
        public Func<PcSample> PcRead = PcUsage.Read;
        readonly DiskWatch _disk = new DiskWatch();
        List<DiskView> _diskView = new List<DiskView>();
        public Func<IEnumerable<string>, List<DiskSample>> DiskRead = DiskWatch.Read;
        /// <summary>
        /// Internal error titles mapped to the MonoClock.Ms when last reported; it is locked on
        /// itself because every loop thread can report errors.
        /// </summary>
        readonly Dictionary<string, long> _internalErrorAt = new Dictionary<string, long>();
        /// <summary>
        /// Touched only by the shm loop, so it is used without _lock; each pass drops accounts that
        /// are no longer in _shm.
        /// </summary>
        readonly Dictionary<string, MasterTrack> _mtrack = new Dictionary<string, MasterTrack>();

        /// <summary>
        /// Per-master read bookkeeping kept beside ShmState, used to tell a master that went quiet
        /// after reading from one that was never readable.
        /// </summary>
        class MasterTrack
        {
            /// <summary>
            /// MonoClock.Ms of the last read that returned text; 0 means the account has not been
            /// read once, which selects the unreadable check instead of the silence check.
            /// </summary>
            public long LastTextMs = 0;
            public bool UnreadableAlerted = false;   // 読めていない通知を出し中（読めるようになったら戻す）
        }

        /// <summary>
        /// Order matters here: RecordWriter.OnStuck and the Notifier are wired before anything can
        /// log, and _holdSec and _holdMissingUntil are set before RebuildTargets because it copies
        /// _holdMissingUntil into every new ShmState and SlaveTarget.
        /// </summary>
        public Monitor()
        {
            Config = AppConfig.Load();
            RecordWriter.OnStuck = Log;
            Notifier = new Notifier(delegate { return Config; }, Log);
            // Given events are added with notify false, so a notification the Notifier gave up on
            // is listed in the UI and not queued again.
            Notifier.OnGaveUp = delegate(MonEvent e) { AddEvent(e, false); }; // 送るのをあきらめた知らせをイベントの一覧に
            History = new TradeHistory(AppConfig.RecordDir, Log);
            History.Load();
            _bootAt = WinEvents.BootTime();
            _holdSec = StartHold(_bootAt, DateTime.Now);
            // Turns the hold into a wall-clock deadline: 180 seconds started at 09:00:00 gives
            // 09:03:00, while a hold of 0 gives DateTime.MinValue, which is always in the past.
            _holdMissingUntil = _holdSec > 0 ? DateTime.Now.AddSeconds(_holdSec) : DateTime.MinValue;
            RebuildTargets(TerminalDiscovery.Discover(Config.data_dirs));
            // Runs after Config is loaded because it reads daily_summary_time to decide whether
            // today's summary already counts as sent.
            InitDailySummary();
        }

        // 起動直後の猶予（秒）。
        //               OS が起動して 10 分たっていない（再起動）        →  180 秒
        //               それ以降で、自動起動（ログオン）で起動した       →  180 秒
        //               それ以降で、手で起動した                          →  0（すぐ見る）
        // 環境変数 MONITOR_START_HOLD で秒数を固定できる。テストからは StartHoldSeconds で固定する。
        public static int StartHoldSeconds = -1;
        /// <summary>
        /// MaybeRestartReport compares uptime in whole seconds with this; until it passes, no
        /// restart report is sent even if every account is present.
        /// </summary>
        public static int ReportMinSeconds = 20; // 起動のあと何秒経ったら「起動の知らせ」を出し始めるか（テストから下げる）
        /// <summary>
        /// The first MaybeCleanupRecords call only schedules the first cleanup this many seconds
        /// ahead; it does not clean on that call.
        /// </summary>
        public static double CleanupFirstSec = 60; // 起動してから最初に記録フォルダを掃除するまで待つ時間（テストでは引く）
        // 記録フォルダの自動掃除：以後の間隔（秒）
        public static double CleanupEverySec = 21600;
        /// <summary>
        /// Applied to the shm thread when Start creates it.
        /// </summary>
        public static ThreadPriority ShmThreadPriority = ThreadPriority.Highest;

        /// <summary>
        /// Precedence is the static override, then a non-negative integer in MONITOR_START_HOLD,
        /// then the boot rule. With no override, a boot 4 minutes ago gives 180, a boot 2 hours ago
        /// with AutoStarted false gives 0, and with AutoStarted true it gives 180. An unparsable
        /// value such as "abc" or a negative value such as "-5" falls through to the boot rule.
        /// </summary>
        internal static int StartHold(DateTime bootAt, DateTime now)
        {
            if (StartHoldSeconds >= 0) return StartHoldSeconds;
            int envHold;
            if (int.TryParse(Environment.GetEnvironmentVariable("MONITOR_START_HOLD") ?? "", out envHold) && envHold >= 0) return envHold;
            // An unknown boot time arrives as DateTime.MinValue and so never counts as a recent
            // boot.
            bool afterBoot = bootAt > DateTime.MinValue && (now - bootAt).TotalMinutes < 10;
            if (!afterBoot && !AutoStarted) return 0;
            return 180;
        }

        // 口座番号から、MT4/5 の画面のタイトルに出ている業者名を引く
        internal string BrokerOfLogin(string login)
        {
            // Copies the window list under _lock and searches the copy, so title parsing runs
            // without holding the lock; the first window for the login whose title yields a
            // non-empty broker name wins, and no window or no name gives "". CauseGrouper.Flush
            // receives this method as its lookup.
            if (string.IsNullOrEmpty(login)) return "";
            List<MtWindow> wins;
            lock (_lock) wins = _mtWins != null ? new List<MtWindow>(_mtWins) : null;
            if (wins == null) return "";
            foreach (MtWindow w in wins)
                if (w.Login == login)
                {
                    string b = MtWindows.BrokerOf(w.Title);
                    if (b.Length > 0) return b;
                }
            return "";
        }

        /// <summary>設定を編集して保存する。保存に失敗したら反映しない。</summary>
        public bool UpdateConfig(Action<AppConfig> edit, bool rebuildTargets = false)
        {
            // Keeps the old settings when saving fails; the target readers are rebuilt only when
            // rebuildTargets is true.
            return ApplyConfig(edit, rebuildTargets, false);
        }

        /// <summary>
        /// 設定を編集して保存する。
        /// applyEvenIfSaveFails が true のときは、保存に失敗しても設定を反映し、失敗を知らせる。
        /// false のときは失敗したら反映しない。
        /// </summary>
        bool ApplyConfig(Action<AppConfig> edit, bool rebuildTargets, bool applyEvenIfSaveFails)
        {
            // Clones and edits under _lock so the edit starts from the current settings, saves
            // outside _lock, and runs terminal discovery before the second lock so disk scans do
            // not block readers. The edit delegate runs while _lock is held, so it must not wait
            // on anything that needs _lock. When the save fails and applyEvenIfSaveFails is false,
            // Config is left untouched and false is returned.
            bool ok;
            lock (_cfgLock)
            {
                AppConfig next;
                lock (_lock)
                {
                    next = Config.Clone();
                    edit(next);
                }
                ok = next.Save();
                if (!ok && !applyEvenIfSaveFails) { NoteSaveFailure(); return false; }
                List<TerminalInfo> terms = rebuildTargets ? TerminalDiscovery.Discover(next.data_dirs) : null;
                lock (_lock)
                {
                    Config = next;
                    if (rebuildTargets) RebuildTargets(terms);
                }
            }
            // Reached only when the save failed but the settings were applied anyway, so the user
            // still hears that the file was not written.
            if (!ok) NoteSaveFailure();
            return ok;
        }

        /// <summary>
        /// The log line is held to one per 60000 on MonoClock.Ms, but the warning event is added
        /// and queued on every failure; the message comes from AppConfig.LastSaveError.
        /// </summary>
        void NoteSaveFailure()
        {
            string msg = AppConfig.LastSaveError;
            long nowMs = MonoClock.Ms;
            if (_saveFailLogMs == 0 || nowMs - _saveFailLogMs >= 60000)
            {
                _saveFailLogMs = nowMs;
                Log("設定の保存に失敗: " + msg);
            }
            AddEvent(MonEvent.Make(Level.Warn, "config-save", "設定を保存できません",
                "config.json に書けませんでした（" + msg + "）。ほかのプログラムが開いているか、フォルダに書き込めません。監視は続けていますが、次に起動したときにこの設定は戻ります。"), true);
        }

        /// <summary>
        /// Unlike ApplyConfig this installs the given object itself rather than a clone, always
        /// rediscovers terminals and rebuilds targets, and applies the settings whether or not the
        /// save worked; it returns the save result.
        /// </summary>
        public bool SaveConfig(AppConfig c)
        {
            bool ok;
            lock (_cfgLock)
            {
                ok = c.Save();
                List<TerminalInfo> terms = TerminalDiscovery.Discover(c.data_dirs);
                lock (_lock) { Config = c; RebuildTargets(terms); }
            }
            if (ok) AddEvent(MonEvent.Make(Level.Info, "config", "設定を保存しました", "監視対象と通知先を更新しました。"), true);
            else NoteSaveFailure();
            Log(ok ? "設定を保存" : "設定を保存（ファイルには書けず）"); return ok;
        }

        /// <summary>
        /// Callers hold _lock, except the constructor, which calls it before any loop thread
        /// exists. It reconciles masters, log tails, journals, slave targets and slave readers with
        /// the current Config.
        /// </summary>
        void RebuildTargets(List<TerminalInfo> terminals)
        {
            // Reads Config after ApplyConfig or SaveConfig has already swapped in the new
            // settings.
            AppConfig cfg = Config;
            List<string> dead = new List<string>();
            // Removals are gathered into a list first because a Dictionary cannot be changed while
            // it is being enumerated; each removed master's reader is closed.
            foreach (string acct in _shm.Keys) if (!cfg.accounts.Contains(acct)) dead.Add(acct);
            foreach (string acct in dead) { _shm[acct].Key.Close(); _shm.Remove(acct); }
            foreach (string acct in cfg.accounts)
            {
                if (!_shm.ContainsKey(acct))
                {
                    // Only a new state gets the startup hold deadline; an existing state keeps its
                    // history and current state and only has its thresholds refreshed below.
                    ShmState st = new ShmState(acct, cfg.stale_seconds, cfg.stale_hold_seconds, cfg.missing_hold_seconds);
                    st.StaleCritical = cfg.master_stale_critical_seconds;
                    st.HoldMissingUntil = _holdMissingUntil;
                    _shm[acct] = new KeyValuePair<ShmReader, ShmState>(new ShmReader(ShmDiscovery.MasterPrefix + acct), st);
                }
                else
                {
                    ShmState st = _shm[acct].Value;
                    st.StaleSeconds = cfg.stale_seconds;
                    st.StaleHold = cfg.stale_hold_seconds;
                    st.MissingHold = cfg.missing_hold_seconds;
                    st.StaleCritical = cfg.master_stale_critical_seconds;
                }
            }

            // ログ：ターミナルが見つかったものから追う
            if (terminals != null) _terminals = terminals;
            // An empty terminals list in the settings means every discovered terminal; otherwise
            // only terminals whose Id is listed get a tail.
            HashSet<string> wanted = new HashSet<string>(cfg.terminals);
            HashSet<string> kept = new HashSet<string>();
            foreach (TerminalInfo info in _terminals)
            {
                if (wanted.Count > 0 && !wanted.Contains(info.Id)) continue;
                kept.Add(info.Key);
                // An existing tail is reused so it keeps its reading position; only its stall
                // threshold is updated.
                if (!_tails.ContainsKey(info.Key))
                    _tails[info.Key] = new KeyValuePair<LogTail, LogRules>(new LogTail(info), new LogRules(info, cfg.stall_per_hour));
                else
                    _tails[info.Key].Value.StallPerHour = cfg.stall_per_hour;
            }
            List<string> deadLogs = new List<string>();
            foreach (string key in _tails.Keys) if (!kept.Contains(key)) deadLogs.Add(key);
            foreach (string key in deadLogs) _tails.Remove(key);

            // 操作ログ：同じフォルダは一度だけ追う
            HashSet<string> wantedJ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The same filter as for tails applies; a terminal with an empty JournalDir is
            // skipped, and HashSet.Add returning false skips a folder already taken.
            foreach (TerminalInfo info in _terminals)
            {
                if (wanted.Count > 0 && !wanted.Contains(info.Id)) continue;
                string dir = info.JournalDir;
                if (dir.Length == 0 || !wantedJ.Add(dir)) continue;
                // The journal tail gets a synthetic TerminalInfo whose LogsDir is the journal
                // folder and whose Kind is "logs".
                if (!_journals.ContainsKey(dir))
                    _journals[dir] = new LogTail(new TerminalInfo { Id = info.Id, Name = info.Name, Kind = "logs", LogsDir = dir, DataDir = info.DataDir });
            }
            List<string> deadJ = new List<string>();
            foreach (string key in _journals.Keys) if (!wantedJ.Contains(key)) deadJ.Add(key);
            foreach (string key in deadJ) _journals.Remove(key);

            // スレーブの稼働状況（MT_SlaveStatus_<口座番号>_<magic番号>）
            List<string> deadTargets = new List<string>();
            // Slave targets mirror slave_accounts exactly: missing entries are removed, and new
            // ones start with the startup hold deadline.
            foreach (string entry in _slaveTargets.Keys) if (!cfg.slave_accounts.Contains(entry)) deadTargets.Add(entry);
            foreach (string entry in deadTargets) _slaveTargets.Remove(entry);
            foreach (string entry in cfg.slave_accounts)
            {
                if (!_slaveTargets.ContainsKey(entry))
                    _slaveTargets[entry] = new SlaveTarget(entry) { HoldMissingUntil = _holdMissingUntil };
                // The missing-hold value is refreshed on every target, both new and existing.
                _slaveTargets[entry].MissingHold = cfg.missing_hold_seconds;
            }
            List<string> deadSlaves = new List<string>();
            // With auto-discovery off, any slave reader no longer wanted is dropped. With it on,
            // an unwanted reader is dropped only once its State is "deinit". Every kept reader
            // gets the current thresholds.
            foreach (string name in _slaves.Keys)
            {
                bool wantedS = SlaveWanted(name);
                if (!cfg.auto_discover_slaves && !wantedS) deadSlaves.Add(name);
                else if (_slaves[name].State == "deinit" && !wantedS) deadSlaves.Add(name);
                else ApplySlaveConfig(_slaves[name]);
            }
            foreach (string name in deadSlaves) { _slaves[name].Reader.Close(); _slaves.Remove(name); }
            // Makes the slaves loop enumerate shared memory on its next pass instead of waiting
            // out the 5000 interval.
            _rediscover = true;
        }

        /// <summary>
        /// Guards _alive, _aliveEnded, _suspendAt and _prevAlive, which the caller's thread, the
        /// alive loop and power events all touch.
        /// </summary>
        readonly object _aliveLock = new object(); // _alive / _aliveEnded / _suspendAt
        string _prevShort = "";
        DateTime _bootAt = DateTime.MinValue;
        DateTime _holdMissingUntil = DateTime.MinValue; // 起動の猶予が明けた時刻
        /// <summary>
        /// StartAlive sets this to the larger of 60 and the startup hold, or to 60 when there is no
        /// hold.
        /// </summary>
        int _reportMaxSec = 60; // この秒数たっても全部の口座がそろわないときは、そろった分だけで「起動の知らせ」を出す

        readonly Dictionary<string, SlaveState> _slaves = new Dictionary<string, SlaveState>();
        readonly Dictionary<string, SlaveTarget> _slaveTargets = new Dictionary<string, SlaveTarget>();
        /// <summary>
        /// Set from ShmDiscovery.LastError when enumeration returns null, and "" otherwise; while
        /// it is non-empty, targets without a magic number are not sampled.
        /// </summary>
        string _slaveDiscoveryError = "";
        /// <summary>
        /// Time of the last ClearAlerts, copied into every snapshot.
        /// </summary>
        DateTime _ackAt = DateTime.MinValue;
        /// <summary>
        /// Filled from each master read and handed to every slave before it samples.
        /// </summary>
        readonly MasterPriceBook _prices = new MasterPriceBook();
        readonly Dictionary<string, HashSet<string>> _prevMasterSets = new Dictionary<string, HashSet<string>>();
        readonly Dictionary<string, List<KeyValuePair<DateTime, int>>> _masterChanges = new Dictionary<string, List<KeyValuePair<DateTime, int>>>();
        long _nextCleanupMs = -1; // 記録フォルダの自動掃除を次に見るときの MonoClock.Ms（-1 はまだ一度も見ていない）
        /// <summary>
        /// Sorted pid list from the previous proc pass; a different list triggers an early
        /// portable-install scan.
        /// </summary>
        string _lastPortableKey = null;
        long _lastPortableScanMs = 0;
        /// <summary>
        /// Each flag lets WarnMaxAccounts warn once per run for its kind of account.
        /// </summary>
        bool _maxMastersWarned = false;
        bool _maxSlavesWarned = false;
        /// <summary>
        /// MonoClock.Ms of the last shared memory enumeration; 0 forces one on the first slaves
        /// pass.
        /// </summary>
        long _lastDiscoverMs = 0;

        // マスターのポジションの入れ替わり（新規と決済の数）を 3 分ぶん覚える
        void RecordMasterChanges(Dictionary<string, HashSet<string>> masterOpen)
        {
            // Compares each master's open tickets with the previous set: going from {A,B} to {B,C}
            // counts C as new and A as gone, and stores 2 with the current time. An account seen
            // for the first time only records its baseline. Accounts missing from masterOpen keep
            // their old set, and entries older than 180 seconds are pruned from every list, not
            // just the ones updated now.
            DateTime now = DateTime.Now;
            foreach (KeyValuePair<string, HashSet<string>> kv in masterOpen)
            {
                HashSet<string> prev;
                if (_prevMasterSets.TryGetValue(kv.Key, out prev))
                {
                    int changed = 0;
                    foreach (string t in kv.Value) if (!prev.Contains(t)) changed++;
                    foreach (string t in prev) if (!kv.Value.Contains(t)) changed++;
                    if (changed > 0)
                    {
                        List<KeyValuePair<DateTime, int>> list;
                        if (!_masterChanges.TryGetValue(kv.Key, out list))
                        {
                            list = new List<KeyValuePair<DateTime, int>>();
                            _masterChanges[kv.Key] = list;
                        }
                        list.Add(new KeyValuePair<DateTime, int>(now, changed));
                    }
                }
                _prevMasterSets[kv.Key] = kv.Value;
            }
            foreach (List<KeyValuePair<DateTime, int>> list in _masterChanges.Values)
                list.RemoveAll(x => (now - x.Key).TotalSeconds > 180);
        }

        /// <summary>
        /// Returns 0 for an account that never changed; counting inside the window is left to
        /// SlaveState.CountChanges.
        /// </summary>
        int MasterChangesBetween(string account, DateTime from, DateTime to)
        {
            List<KeyValuePair<DateTime, int>> list;
            if (!_masterChanges.TryGetValue(account, out list)) return 0;
            return SlaveState.CountChanges(list, from, to);
        }

        /// <summary>
        /// Returns "" for a null account, a missing table, a missing entry or a null nickname, so
        /// callers can concatenate the result directly.
        /// </summary>
        public string NickOf(string account)
        {
            Dictionary<string, string> nicks = Config != null ? Config.nicknames : null;
            string nick;
            if (account == null || nicks == null || !nicks.TryGetValue(account, out nick)) return "";
            return nick ?? "";
        }

        /// <summary>
        /// The trailing underscore in the prefix keeps logins apart: for login 123 it counts names
        /// for 123_7 but not 1234_7. An empty login gives 0.
        /// </summary>
        int SlaveCountOf(string login)
        {
            if (string.IsNullOrEmpty(login)) return 0;
            string prefix = ShmDiscovery.SlavePrefix + login + "_";
            int n = 0;
            lock (_lock)
            {
                foreach (string name in _slaves.Keys)
                    if (name.StartsWith(prefix, StringComparison.Ordinal)) n++;
            }
            return n;
        }

        /// <summary>
        /// Copies thresholds from the current settings and wires the lookups a slave needs:
        /// nickname, the number of slaves on the same account and the master's recent position
        /// changes. LossAlert is forced to 0 on every call.
        /// </summary>
        void ApplySlaveConfig(SlaveState st)
        {
            AppConfig cfg = Config;
            st.StaleSeconds = cfg.stale_seconds;
            st.StaleHold = cfg.stale_hold_seconds;
            st.BehindSeconds = cfg.slave_behind_seconds;
            st.WarnBehind = cfg.slave_warn_behind;
            st.WarnOutOfHours = cfg.slave_warn_out_of_hours;
            st.LossAlert = 0;
            st.NickOf = NickOf;
            st.SlavesOnAccount = SlaveCountOf;
            st.MasterChanges = MasterChangesBetween;
            st.NotifyTrades = cfg.notify_position_change;
        }

        bool SlaveWanted(string shmName)
        {
            // A slave is wanted if a slave_accounts entry matches its name, or if
            // slave_status_names lists it either with or without the slave prefix; empty names are
            // skipped.
            foreach (string entry in Config.slave_accounts)
                if (SlaveTarget.Matches(entry, shmName)) return true;
            foreach (string name in Config.slave_status_names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                if (name == shmName || ShmDiscovery.SlavePrefix + name == shmName) return true;
            }
            return false;
        }

        public void ClearRegistered(bool masters)
        {
            // Applied even if the file cannot be written, and the rebuild closes the readers of
            // the cleared accounts; auto-discovery, when on, registers the still-running ones
            // again.
            ApplyConfig(c =>
            {
                if (masters) c.accounts = new List<string>();
                else c.slave_accounts = new List<string>();
            }, true, true);
            string what = masters ? "マスター" : "スレーブ";
            // Reads Config after the swap, so the event text reflects the auto-discovery setting
            // that is now in force.
            bool auto = masters ? Config.auto_discover_masters : Config.auto_discover_slaves;
            Log(what + "口座の登録をクリア（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, masters ? "clear-masters" : "clear-slaves", what + "口座の登録をクリアしました",
                auto ? "動いている" + what + "EAは自動で見つけて登録し直します。" : "自動追加がオフです。監視する口座を「Discord通知設定」タブで入力してください。"), true);
        }

        /// <summary>
        /// 口座を監視から外す。動いている口座は数秒で自動的に見つけて登録し直す。
        /// 口座と magic の組を指定したときは、その EA だけを外す（magic が "-" のときは口座の下の EA をすべて外す）。
        /// </summary>
        public void RemoveRegistered(string account, string magic, bool master)
        {
            // A master is removed only by exact account. A slave is removed by bare account or
            // account_magic; with magic "-", every account_... entry goes as well. Example:
            // account 123 and magic 7 remove "123" and "123_7", while magic "-" also removes
            // "123_9".
            if (string.IsNullOrEmpty(account)) return;
            ApplyConfig(c =>
            {
                if (master) c.accounts.RemoveAll(a => a == account);
                else c.slave_accounts.RemoveAll(e => e == account || e == account + "_" + magic || (magic == "-" && e.StartsWith(account + "_", StringComparison.Ordinal)));
            }, true, true);
            string what = master ? "マスター（口座 " + account + "）"
                : "スレーブ（口座 " + account + (string.IsNullOrEmpty(magic) || magic == "-" ? "" : " magic " + magic) + "）";
            Log("口座を監視から外す（ユーザー操作）: " + what);
            // The event key carries both account and magic, so removals of different EAs stay
            // separate events.
            AddEvent(MonEvent.Make(Level.Info, "remove-" + account + "-" + magic, what + "を監視から外しました",
                "動いていれば数秒で自動的に見つけて登録し直します。止まっている口座だけが外れます。"), true);
        }


        /// <summary>
        /// UI からの保存で使う書き込み。
        /// 保存に失敗しても設定は反映し、失敗を知らせる。
        /// </summary>
        public void SaveUiConfig(Action<AppConfig> edit)
        {
            // Applies the edit even when saving fails, and does not rebuild the target readers.
            ApplyConfig(edit, false, true);
        }

        // マスターとスレーブの登録をまとめて消す
        public void ClearRegisteredAll()
        {
            // Clears both lists in one edit, so a single save and a single rebuild cover masters
            // and slaves together.
            ApplyConfig(c => { c.accounts = new List<string>(); c.slave_accounts = new List<string>(); }, true, true);
            Log("監視口座をクリア（ユーザー操作・マスターとスレーブ）");
            AddEvent(MonEvent.Make(Level.Info, "clear-accounts", "監視口座をクリアしました",
                "動いているマスター・スレーブは数秒で自動的に見つけて登録し直します。止まっている口座だけが登録から外れます。"), true);
        }

        /// <summary>今出ている異常・注意を確認済みにする。</summary>
        public void ClearAlerts()
        {
            // Every state is acknowledged under one hold of _lock, so a snapshot never shows half
            // of them cleared. The disk view is refreshed at once because the next disk check can
            // be up to 60000 away on MonoClock.Ms.
            lock (_lock)
            {
                _ackAt = DateTime.Now;
                foreach (var kv in _shm) kv.Value.Value.Ack();
                foreach (SlaveState st in _slaves.Values) st.Ack();
                foreach (SlaveTarget t in _slaveTargets.Values) t.Ack();
                _proc.Rebase(); // プロセス：今の数を基準にする
                _pc.Ack();      // PC 使用率
                _disk.Ack();    // ディスク
                _diskView = _disk.View;
            }
            Log("異常表示をクリア（ユーザー操作）");
            // Added with notify false: the clear is listed but not queued for sending.
            AddEvent(MonEvent.Make(Level.Info, "clear", "異常表示をクリアしました", "今出ている異常・注意を確認済みにしました。状態が変わるか、新しい異常が起きればまた表示します。"), false);
        }

        /// <summary>
        /// Appends one line per call to a file per local day named from yyyyMMdd, with an HH:mm:ss
        /// prefix and CRLF ending, through RecordWriter.
        /// </summary>
        public void Log(string text)
        {
            DateTime now = DateTime.Now;
            RecordWriter.Append(System.IO.Path.Combine(AppConfig.RecordDir, "monitor_" + now.ToString("yyyyMMdd") + ".log"), now.ToString("HH:mm:ss") + " " + text + "\r\n");
        }

        /// <summary>
        /// イベントを一覧に積み、正常以外はログに書き、notify のときは通知のキューに積む。
        /// </summary>
        public void AddEvent(MonEvent ev, bool notify)
        {
            // Annotation runs first so that the stored, logged and sent text all include the
            // connection note; a failure there is logged and the event still goes through.
            try { AnnotateConn(ev); }
            catch (Exception ex) { Log("接続の原因の添え書きで例外: " + ex.Message); }
            lock (_lock)
            {
                // Inserted at index 0 so the lists stay newest-first; Ok events go only into
                // _events, every other level into both lists.
                _events.Insert(0, ev);
                if (_events.Count > MaxEvents) _events.RemoveRange(MaxEvents, _events.Count - MaxEvents);
                if (ev.Level != Level.Ok)
                {
                    _alerts.Insert(0, ev);
                    if (_alerts.Count > MaxEvents) _alerts.RemoveRange(MaxEvents, _alerts.Count - MaxEvents);
                }
            }
            // Newlines are flattened to " / " so each event stays on one log line.
            if (ev.Level != Level.Ok) Log("[" + ev.Level + "] " + ev.Title + ": " + ev.Text.Replace("\n", " / "));
            // A Silent event is still stored and logged, but is never pushed to the Notifier.
            if (notify && !ev.Silent) Notifier.Push(ev, false);
        }

        // ── MT4/5 の接続の記録と添え書き（ConnWatch）──

        void AnnotateConn(MonEvent ev)
        {
            // Recovers a login from the event key: "shm-stale-12345" gives 12345, and a
            // slave-stale key with the slave prefix and "12345_7" is stripped of the prefix and
            // cut at the underscore to give 12345. Keys containing recover or back mark a
            // recovery; other keys leave login null and nothing is added.
            string key = ev.Key ?? "";
            string login = null;
            bool recover = false;
            if (key.StartsWith("shm-stale-", StringComparison.Ordinal)) login = key.Substring("shm-stale-".Length);
            else if (key.StartsWith("shm-missing-", StringComparison.Ordinal)) login = key.Substring("shm-missing-".Length);
            else if (key.StartsWith("shm-recover-", StringComparison.Ordinal)) { login = key.Substring("shm-recover-".Length); recover = true; }
            else if (key.StartsWith("slave-stale-", StringComparison.Ordinal)) login = LoginOfShmName(key.Substring("slave-stale-".Length));
            else if (key.StartsWith("slave-recover-", StringComparison.Ordinal)) { login = LoginOfShmName(key.Substring("slave-recover-".Length)); recover = true; }
            else if (key.StartsWith("slave-missing-", StringComparison.Ordinal)) login = LoginOfEntry(key.Substring("slave-missing-".Length));
            else if (key.StartsWith("slave-back-", StringComparison.Ordinal)) { login = LoginOfEntry(key.Substring("slave-back-".Length)); recover = true; }
            else if (key.StartsWith("slave-state-", StringComparison.Ordinal))
            {
                string nm = key.Substring("slave-state-".Length);
                lock (_lock)
                {
                    SlaveState st;
                    // An exact slave name counts only as a recovery of its master's account, and
                    // only for an Ok event flagged RecoverFromMaster.
                    if (_slaves.TryGetValue(nm, out st))
                    {
                        if (ev.Level == Level.Ok && st.Info != null && ev.RecoverFromMaster)
                        {
                            login = st.Info.MasterAccount;
                            recover = true;
                        }
                    }
                    else
                    {
                        // 「名前-番号」のキー
                        int cut = nm.LastIndexOf('-');
                        if (cut > 0 && _slaves.TryGetValue(nm.Substring(0, cut), out st) && st.Info != null)
                        {
                            string seq = nm.Substring(cut + 1);
                            if (seq == "1" || seq == "2") login = st.Info.MasterAccount;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(login)) return;
            bool direct;
            string note;
            lock (_lock)
            {
                // On recovery, an empty recovery note with a pending alert resolves that pending
                // alert; otherwise pending is cleared. Either way the recovery is noted.
                if (recover)
                {
                    note = _conn.RecoverNote(login, ev.At);
                    if (note.Length == 0 && _conn.HasPending(login)) _conn.ResolvePending(login, ev.At);
                    else _conn.ClearPending(login);
                    _conn.NoteRecovered(login);
                }
                else
                {
                    // For alerts, only Warn and Critical are recorded; a direct cause clears
                    // pending, and otherwise a Warn or Critical is left pending so a later journal
                    // line can explain it.
                    if (ev.Level == Level.Warn || ev.Level == Level.Critical) _conn.NoteAlert(login, ev.At);
                    note = _conn.CauseFor(login, ev.At, out direct);
                    if (direct) _conn.ClearPending(login);
                    else if (ev.Level == Level.Warn || ev.Level == Level.Critical) _conn.MarkPending(login, ev.At, ev.Title);
                }
            }
            if (note.Length == 0) return;
            ev.Text = (ev.Text ?? "") + note;
            // Advice is added only to non-recovery events that have none yet, so advice set by the
            // producer is kept.
            if (!recover && ev.AdviceText == null)
                ev.AdviceText = ConnWatch.AdviceLost;
        }

        /// <summary>
        /// Strips the slave prefix if present and then applies the entry rule, so a full slave name
        /// and a bare entry give the same login.
        /// </summary>
        static string LoginOfShmName(string name)
        {
            string n = name ?? "";
            if (n.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)) n = n.Substring(ShmDiscovery.SlavePrefix.Length);
            return LoginOfEntry(n);
        }

        /// <summary>
        /// Cuts at the first underscore and accepts the rest only if it is 1 to 20 ASCII digits;
        /// "abc_1" gives null.
        /// </summary>
        static string LoginOfEntry(string entry)
        {
            string e = entry ?? "";
            int cut = e.IndexOf('_');
            e = cut >= 0 ? e.Substring(0, cut) : e;
            return IsAccountNumber(e) ? e : null;
        }

        /// <summary>
        /// The journal folder keys the connection record; the terminal name is used only when no
        /// folder is set.
        /// </summary>
        static string ConnKey(LogTail j)
        {
            return string.IsNullOrEmpty(j.Terminal.LogsDir) ? j.Terminal.Name : j.Terminal.LogsDir;
        }

        /// <summary>操作ログを読み、接続の記録に入れる。新しい行だけ。</summary>
        void PollJournals()
        {
            // With read_logs off no journal is read, but late causes are still collected after the
            // loop.
            List<LogTail> journals;
            lock (_lock) journals = Config.read_logs ? new List<LogTail>(_journals.Values) : new List<LogTail>();
            foreach (LogTail j in journals)
            {
                try
                {
                    // On first use the tail is started and the connection record seeded from the
                    // end of the current file, so the first poll only yields lines written later.
                    if (!j.Started)
                    {
                        j.Start();
                        if (j.CurrentPath != null)
                        {
                            int seeded;
                            lock (_lock) seeded = _conn.Seed(j.CurrentPath, LogTail.DateOfPath(j.CurrentPath), ConnKey(j));
                            if (seeded > 0) Log("操作ログ " + j.Terminal.Name + ": 末尾から接続の記録を " + seeded + " 行読みました");
                        }
                    }
                    List<string> lines = j.Poll();
                    if (lines.Count == 0) continue;
                    // The date comes from the file path and is passed to ConnWatch.Parse with each
                    // line's time; lines that neither parse as a record nor as a connection event
                    // are skipped without logging.
                    DateTime d = LogTail.DateOfPath(j.CurrentPath);
                    foreach (string line in lines)
                    {
                        LogRecord r = LogTail.Parse(line);
                        if (r == null) continue;
                        ConnEvent ce = ConnWatch.Parse(r.Msg, r.Time, d);
                        if (ce == null) continue;
                        List<MonEvent> evs;
                        lock (_lock) evs = _conn.Feed(ce, ConnKey(j));
                        Log("操作ログ " + j.Terminal.Name + " " + r.Time + ": " + r.Msg);
                        foreach (MonEvent e in evs) AddEvent(e, true);
                    }
                }
                catch (Exception ex) { Log("操作ログの読み取りで例外 " + j.Terminal.Name + ": " + ex.Message); }
            }
            List<MonEvent> late;
            // Taken after all journals are read, so causes whose lines arrived in this pass count
            // before they are released as late.
            lock (_lock) late = _conn.TakeLateCauses(DateTime.Now);
            foreach (MonEvent e in late) AddEvent(e, true);
        }

        public MonEvent TestNotify(string channel)
        {
            // The result is added with notify false, so it is listed but not pushed to the queue
            // again.
            MonEvent ev = Notifier.Test(channel);
            AddEvent(ev, false);
            return ev;
        }

        public void SetDiscordEnabled(bool on)
        {
            // Applied even if the save fails. Turning Discord off also drops whatever Discord
            // sends are still queued, and the count goes into both the log and the event.
            ApplyConfig(c => { c.discord_enabled = on; }, false, true);
            int dropped = on ? 0 : Notifier.DropPendingDiscord("送らない（Discord への通知を止めたため）");
            Log("Discord への通知を" + (on ? "再開" : "止めました") + "（ユーザー操作）" + (dropped > 0 ? "　送信待ち " + dropped + " 件は送りません" : ""));
            AddEvent(MonEvent.Make(Level.Info, on ? "discord-on" : "discord-off", on ? "Discord への通知を再開しました" : "Discord への通知を止めました",
                on ? "異常とポジションの通知を、また Discord に送ります（設定の「通知の内容」のとおり）。" :
                     "止めている間は Discord に何も送りません。異常やポジションの通知は、この画面の「通知」タブには残ります。テスト送信だけは送ります。"
                     + (dropped > 0 ? "\n送信待ちだった " + dropped + " 件は送りません。" : "")), false);
        }

        /// <summary>
        /// Any state not listed, including a missing one, shows the checking label; only the daily
        /// summary uses it.
        /// </summary>
        static string MasterStateJp(string state)
        {
            switch (state)
            {
                case "ok": return "正常";
                case "stale": return "応答なし";
                case "missing": return "停止";
                case "dead": return "EA停止";
                default: return "確認中";
            }
        }

        /// <summary>
        /// The process drops to BelowNormal priority, with any failure ignored. _startMs is set
        /// before StartAlive because MaybeRestartReport measures uptime from it, and StartAlive
        /// runs before the loops start so the alive loop sees _prevAlive and _reportPending.
        /// </summary>
        public void Start()
        {
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception) { }
            Log("起動 v" + Version);
            if (AppConfig.LoadNote.Length > 0)
            {
                Log("設定: " + AppConfig.LoadNote);
                AddEvent(MonEvent.Make(Level.Warn, "config-load", "設定ファイルの読み込み", AppConfig.LoadNote), true);
            }
            foreach (string note in AppConfig.LoadIgnored) Log("設定: " + note);
            _startMs = MonoClock.Ms;
            string prev = StartAlive();
            SwitchAutoStart();
            new Thread(LoopShm) { IsBackground = true, Name = "shm", Priority = ShmThreadPriority }.Start();
            new Thread(LoopLogs) { IsBackground = true, Name = "logs" }.Start();
            new Thread(LoopProc) { IsBackground = true, Name = "proc" }.Start();
            new Thread(LoopSlaves) { IsBackground = true, Name = "slaves" }.Start();
            new Thread(LoopAlive) { IsBackground = true, Name = "alive" }.Start();
            MonEvent ev = MonEvent.Make(Level.Info, "start", "監視を開始しました",
                TargetsText() + prev + (AutoStarted ? "\nWindows のサインインで自動で起動しました。" : ""));
            // While a restart report is pending the start event is only listed; MaybeRestartReport
            // sends the report later.
            ev.Silent = _reportPending;
            AddEvent(ev, true);
        }

        // 前回の記録を読み、今回の生存記録を書き始める。前回が普通に終わったときは、その説明を返す
        string StartAlive()
        {
            // Reads the previous record, treating a failed read as none, then writes a fresh
            // record whose started and last are both now. A previous run that ended normally is
            // judged here at once without the event log; otherwise the judgement is deferred to
            // AnalyzePrevRun on the alive loop.
            string dir = AppConfig.RecordDir;
            DateTime now = DateTime.Now;
            AliveRecord prev = null;
            try { prev = AliveFile.Read(dir); }
            catch (Exception) { }
            bool written;
            lock (_aliveLock)
            {
                _prevAlive = prev;
                int pid = 0;
                try
                {
                    using (Process p = Process.GetCurrentProcess()) pid = p.Id;
                }
                catch (Exception) { }
                _alive = new AliveRecord { pid = pid, version = Version, started = AliveRecord.T(now), last = AliveRecord.T(now), autostart = AutoStarted };
                _aliveEnded = false;
                written = AliveFile.Write(dir, _alive);
            }
            if (!written) Log("記録\\alive.json に書けませんでした（次に起動したときに、前回の終わり方を知らせられません）");
            // For example, a hold of 180 gives 180 and a hold of 0 gives 60.
            _reportMaxSec = _holdSec > 0 ? Math.Max(60, _holdSec) : 60;
            if (prev == null)
            {
                Log("前回の記録なし（alive.json）");
                return "";
            }
            if (prev.end == "normal")
            {
                PrevRun run = PrevRun.Analyze(prev, now, null, null, null);
                _prevRun = run;
                _prevShort = run.Short;
                Log(run.Short);
                // Only a plain "normal" kind produces the start-event text; any other kind returns
                // "" and leaves no report pending.
                if (run.Kind != "normal") return "";
                return "\n前回：" + run.From.ToString("MM/dd HH:mm") + " に終了（約 " + AliveWords.Dur(now - run.From) + " 監視していませんでした）";
            }
            // A pending report is set only when the previous record has a parsable last or started
            // time, since AnalyzePrevRun needs one of them.
            _reportPending = AliveRecord.P(prev.last).HasValue || AliveRecord.P(prev.started).HasValue;
            return "";
        }

        // 前回が普通に終わらなかったとき、Windows のイベントログも見て終わり方を調べる
        void AnalyzePrevRun()
        {
            // Runs once, on the alive loop, and only when a report is pending for a previous run
            // that did not end normally. The Windows event log is read from 5 minutes before the
            // last heartbeat (or start) of that run, crash records after its start are looked up,
            // and the verdict is stored.
            AliveRecord prev, cur;
            lock (_aliveLock)
            {
                prev = _prevAlive;
                cur = _alive;
            }
            if (prev == null || prev.end == "normal" || !_reportPending) return;
            DateTime? lastSeen = AliveRecord.P(prev.last) ?? AliveRecord.P(prev.started);
            if (!lastSeen.HasValue)
            {
                _reportPending = false;
                return;
            }
            ShutdownInfo shutdown = null;
            try
            {
                string error = "";
                DateTime since = lastSeen.Value.AddMinutes(-5);
                List<WinEvent> events = WinEventsRead != null ? WinEventsRead(since) : WinEvents.Read(since, out error);
                shutdown = ShutdownInfo.From(events, lastSeen.Value);
                // A null event list means the log could not be read; the error is kept on the
                // shutdown info so the analysis can say so.
                if (events == null)
                {
                    shutdown.Error = error;
                    Log("Windows のイベントログを読めませんでした: " + error);
                }
            }
            catch (Exception ex) { Log("Windows のイベントログの読み取りで例外: " + ex.Message); }
            DateTime startedAt = (cur == null ? (DateTime?)null : AliveRecord.P(cur.started)) ?? Started;
            string crash = AliveFile.CrashAfter(AppConfig.RecordDir, AliveRecord.P(prev.started) ?? lastSeen.Value);
            PrevRun run = PrevRun.Analyze(prev, startedAt, _bootAt > DateTime.MinValue ? (DateTime?)_bootAt : null, shutdown, crash);
            _prevRun = run;
            _prevShort = run.Short;
            Log("前回の終わり方: " + run.Kind + "　" + run.Short + (run.Reason.Length > 0 ? "　理由: " + run.Reason : ""));
            // If the verdict needs no report, pending is cleared and MaybeRestartReport will send
            // nothing.
            if (!run.NeedsReport) _reportPending = false;
        }

        void MaybeRestartReport()
        {
            // Waits for AnalyzePrevRun to set _prevRun. With ReportMinSeconds 20 and _reportMaxSec
            // 60, at 30 seconds with one master missing it keeps waiting, and at 60 seconds it
            // sends with whatever is present. Pending is cleared before the event is built, so the
            // report goes out once.
            if (!_reportPending || _prevRun == null) return;
            long upSec = (MonoClock.Ms - _startMs) / 1000;
            if (upSec < ReportMinSeconds) return;
            if (upSec < _reportMaxSec && !AllRegisteredPresent()) return;
            _reportPending = false;
            MonEvent ev = AliveReport.Restart(_prevRun, StatusCount.From(GetSnapshot()), AutoStarted);
            Log("起動の知らせ: " + ev.Title + " / " + ev.Text.Replace("\n", " / "));
            AddEvent(ev, true);
        }

        /// <summary>
        /// Also true when nothing is registered, so an empty setup sends its report as soon as
        /// ReportMinSeconds has passed.
        /// </summary>
        bool AllRegisteredPresent()
        {
            lock (_lock)
            {
                foreach (var kv in _shm)
                    if (kv.Value.Value.State != "ok") return false;
                foreach (SlaveTarget t in _slaveTargets.Values)
                    if (t.State != "ok") return false;
                return true;
            }
        }

        void MaybeDailyAlive()
        {
            // An empty or unparsable time disables the daily alive report.
            string hhmm = AppConfig.NormalizeTime(Config.daily_alive_time);
            TimeSpan at;
            if (string.IsNullOrEmpty(hhmm) || !TimeSpan.TryParseExact(hhmm, "hh\\:mm", CultureInfo.InvariantCulture, out at)) return;
            DateTime now = DateTime.Now;
            // The first call only sets a baseline: started at 09:00 with the time set to 08:00,
            // today counts as done and the first report comes tomorrow; with 10:00, yesterday
            // counts and the report fires at 10:00 today.
            if (!_dailyAliveFor.HasValue)
            {
                _dailyAliveFor = now.TimeOfDay >= at ? now.Date : now.Date.AddDays(-1);
                return;
            }
            if (now.TimeOfDay < at || _dailyAliveFor.Value >= now.Date) return;
            _dailyAliveFor = now.Date;
            Snapshot snap = GetSnapshot();
            MonEvent ev = AliveReport.Daily(StatusCount.From(snap), snap.Overall, Paused, Started, Version);
            Log("毎日の知らせ: " + ev.Title + " / " + ev.Text.Replace("\n", " / "));
            AddEvent(ev, true);
        }

        /// <summary>
        /// The first call only schedules; from then on, cleanup runs when MonoClock.Ms passes the
        /// stored mark, and the mark moves ahead by CleanupEverySec before the work starts.
        /// </summary>
        void MaybeCleanupRecords()
        {
            long nowMs = MonoClock.Ms;
            if (_nextCleanupMs < 0)
            {
                _nextCleanupMs = nowMs + (long)(CleanupFirstSec * 1000);
                return;
            }
            if (nowMs < _nextCleanupMs) return;
            _nextCleanupMs = nowMs + (long)(CleanupEverySec * 1000);
            CleanupRecordsNow();
        }

        /// <summary>
        /// Returns null when cleanup is disabled or no settings exist. A size limit of 500 MB
        /// becomes 524288000 bytes, and 0 turns the size limit off. The event uses level Ok with
        /// notify false, so deletions are listed but not sent.
        /// </summary>
        internal RecordCleanup.Result CleanupRecordsNow()
        {
            AppConfig cfg = Config;
            if (cfg == null || !cfg.record_cleanup) return null;
            RecordCleanup.Result r = RecordCleanup.Run(AppConfig.RecordDir, DateTime.Now, cfg.record_keep_days,
                cfg.record_max_mb > 0 ? cfg.record_max_mb * 1024L * 1024L : 0L);
            if (r.Files > 0)
            {
                List<string> why = new List<string>();
                if (r.ByDays > 0) why.Add(cfg.record_keep_days + " 日より前の " + r.ByDays + " 個");
                if (r.BySize > 0) why.Add("記録フォルダが " + cfg.record_max_mb + " MB を超えていたので古い順に " + r.BySize + " 個");
                Log("古い記録を " + r.Files + " 個（" + RecordCleanup.Mb(r.Bytes) + "）消しました（" + string.Join("・", why.ToArray()) + "）。記録フォルダ "
                    + RecordCleanup.Mb(r.TotalBefore) + " → " + RecordCleanup.Mb(r.TotalAfter) + "：" + string.Join("、", r.Names.ToArray()));
                AddEvent(MonEvent.Make(Level.Ok, "record-cleanup", "古い記録を消しました（" + r.Files + " 個・" + RecordCleanup.Mb(r.Bytes) + "）",
                    string.Join("・", why.ToArray()) + "。記録フォルダ " + RecordCleanup.Mb(r.TotalBefore) + " → " + RecordCleanup.Mb(r.TotalAfter) + "（その他の設定「記録の自動削除」で変えられます）"), false);
            }
            // Files that could not be deleted are logged on each run and tried again on the next.
            if (r.Failed.Count > 0) Log("消せなかった記録（次の回にもう一度）: " + string.Join("、", r.Failed.ToArray()));
            return r;
        }

        /// <summary>
        /// Refreshes last and rewrites the whole record; after EndAlive it does nothing, so an end
        /// marker is never overwritten.
        /// </summary>
        void Beat()
        {
            lock (_aliveLock)
            {
                if (_alive == null || _aliveEnded) return;
                _alive.last = AliveRecord.T(DateTime.Now);
                AliveFile.Write(AppConfig.RecordDir, _alive);
            }
        }

        /// <summary>
        /// Only the first call writes; later calls return, so a second Stop keeps the first end
        /// reason.
        /// </summary>
        void EndAlive(string end, string why, string note)
        {
            lock (_aliveLock)
            {
                if (_alive == null || _aliveEnded) return;
                _aliveEnded = true;
                DateTime now = DateTime.Now;
                _alive.last = AliveRecord.T(now);
                _alive.ended = AliveRecord.T(now);
                _alive.end = end;
                _alive.end_why = why ?? "";
                _alive.end_note = note ?? "";
                AliveFile.Write(AppConfig.RecordDir, _alive);
            }
        }

        /// <summary>
        /// Not gated on Paused, so the heartbeat and the scheduled reports continue while watching
        /// is paused. The first beat comes a full 60000 after the loop starts, since StartAlive has
        /// already written last as the start time.
        /// </summary>
        void LoopAlive()
        {
            bool analyzed = false;
            long lastBeat = MonoClock.Ms;
            while (!_stop)
            {
                try
                {
                    if (!analyzed)
                    {
                        analyzed = true;
                        AnalyzePrevRun();
                    }
                    if (MonoClock.Ms - lastBeat >= 60000)
                    {
                        lastBeat = MonoClock.Ms;
                        Beat();
                    }
                    MaybeRestartReport();
                    MaybeDailyAlive();
                    MaybeCleanupRecords();
                }
                catch (Exception ex) { ReportInternalError("alive", ex); }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Writes a beat right away so the alive file's last time is current when the machine
        /// sleeps.
        /// </summary>
        public void OnSuspend()
        {
            lock (_aliveLock) _suspendAt = DateTime.Now;
            Log("Windows がスリープに入ります");
            Beat();
        }

        /// <summary>
        /// A resume event is sent only if the machine slept for at least 30 seconds and watching is
        /// not paused; a resume with no recorded suspend is only logged.
        /// </summary>
        public void OnResume()
        {
            DateTime? from;
            lock (_aliveLock)
            {
                from = _suspendAt;
                _suspendAt = null;
            }
            DateTime now = DateTime.Now;
            Log("Windows がスリープから戻りました" + (from.HasValue ? "（" + from.Value.ToString("MM/dd HH:mm:ss") + " から）" : ""));
            Beat();
            if (!from.HasValue || (now - from.Value).TotalSeconds < 30 || Paused) return;
            AddEvent(AliveReport.Resume(from.Value, now), true);
        }

        /// <summary>
        /// Skipped when MONITOR_INSTANCE is set to anything non-empty; the switch is logged and
        /// listed only when SwitchToThis returns true.
        /// </summary>
        void SwitchAutoStart()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONITOR_INSTANCE"))) return;
            try
            {
                string old;
                if (!AutoStart.SwitchToThis(AutoStart.ExePath, out old)) return;
                string mine = Path.GetFileName(AutoStart.ExePath);
                Log("自動起動の登録を切り替え: " + old + " → " + mine);
                AddEvent(MonEvent.Make(Level.Info, "autostart-switch", "自動起動を、このファイルに切り替えました",
                    old + " → " + mine + "。Windows にサインインすると、このファイルの監視エージェントが起動します。"), false);
            }
            catch (Exception ex) { Log("自動起動の切り替えで例外: " + ex.Message); }
        }

        // Windows の終了の理由を、待てる時間（ms）だけ待って読む
        ShutdownInfo QuickShutdownInfo(int ms)
        {
            // Reads the event log on a background thread and waits at most ms for it. The newest
            // event with id 1074 from ShutdownInfo.User32 supplies the planned reason. The result
            // is null if the reader has not finished in time, got no list or threw, and a reader
            // still running is left behind as a background thread.
            ShutdownInfo[] box = new ShutdownInfo[1];
            DateTime since = DateTime.Now.AddMinutes(-5);
            Thread t = new Thread(() =>
            {
                try
                {
                    string error;
                    List<WinEvent> events = WinEventsRead != null ? WinEventsRead(since) : WinEvents.Read(since, out error);
                    if (events == null) return;
                    WinEvent planned = null;
                    foreach (WinEvent we in events)
                        if (we.Id == 1074 && we.Provider == ShutdownInfo.User32 && (planned == null || we.At > planned.At)) planned = we;
                    ShutdownInfo info = new ShutdownInfo { Read = true };
                    if (planned != null) info.ApplyPlanned(planned);
                    lock (box) box[0] = info;
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "shutdown-reason" };
            t.Start();
            t.Join(ms);
            lock (box) return box[0];
        }

        /// <summary>
        /// Slave entries are shown with the underscore replaced by " magic ", so "123_7" reads as
        /// account 123 with magic 7.
        /// </summary>
        string TargetsText()
        {
            List<string> masters = new List<string>();
            foreach (string acct in Config.accounts) masters.Add("口座 " + acct);
            List<string> slaves = new List<string>();
            foreach (string entry in Config.slave_accounts) slaves.Add("口座 " + entry.Replace("_", " magic "));
            return "マスター: " + (masters.Count > 0 ? string.Join("、", masters.ToArray()) : "未設定")
                + "　スレーブ: " + (slaves.Count > 0 ? string.Join("、", slaves.ToArray()) : "未登録");
        }

        /// <summary>
        /// The loops notice the flag at the top of their next pass and then idle in 500 steps
        /// instead of checking.
        /// </summary>
        public void Pause()
        {
            if (Paused) return;
            Paused = true;
            Log("監視を停止（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, "pause", "監視を停止しました", "再開するまで異常を検知しません。"), true);
        }

        /// <summary>
        /// Discovery runs before the lock. Every log tail and journal is started again and the
        /// journals re-seeded, the history tracking is reset, and all master readers, slave
        /// readers, slave targets and process counts are discarded and rebuilt from the current
        /// settings. Paused is cleared only after that, so no loop runs against the half-rebuilt
        /// state.
        /// </summary>
        public void Resume()
        {
            if (!Paused) return;
            List<TerminalInfo> terms = TerminalDiscovery.Discover(Config.data_dirs);
            List<LogTail> tails;
            lock (_lock)
            {
                tails = new List<LogTail>();
                foreach (var kv in _tails) tails.Add(kv.Value.Key);
            }
            foreach (LogTail tail in tails)
            {
                try { tail.Start(); }
                catch (Exception ex) { Log("ログの読み直しで例外: " + ex.Message); }
            }
            List<LogTail> journals;
            lock (_lock) journals = new List<LogTail>(_journals.Values);
            foreach (LogTail j in journals)
            {
                try
                {
                    j.Start();
                    if (j.CurrentPath != null)
                        lock (_lock) _conn.Seed(j.CurrentPath, LogTail.DateOfPath(j.CurrentPath), ConnKey(j));
                }
                catch (Exception ex) { Log("操作ログの読み直しで例外: " + ex.Message); }
            }
            History.ResetTracking();
            lock (_lock)
            {
                foreach (var kv in _shm) kv.Value.Key.Close();
                _shm.Clear();
                foreach (SlaveState st in _slaves.Values) st.Reader.Close();
                _slaves.Clear();
                _slaveTargets.Clear();
                _proc = new ProcessState();
                RebuildTargets(terms);
            }
            RunSince = DateTime.Now;
            Paused = false;
            Log("監視を再開（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, "resume", "監視を再開しました", TargetsText()), true);
        }

        public void Stop()
        {
            Stop(null);
        }

        /// <summary>
        /// session is null for a normal exit, or "logoff" or "shutdown". The end is written first
        /// so the next start can tell how this run ended, and only a null session is stored as
        /// "normal". A shutdown waits up to 700 for the reason.
        /// </summary>
        public void Stop(string session)
        {
            _stop = true;
            Log("終了" + (session == "logoff" ? "（Windows のサインアウト）" : session == "shutdown" ? "（Windows の終了）" : ""));
            ShutdownInfo shutdown = session == "shutdown" ? QuickShutdownInfo(700) : null;
            EndAlive(session == null ? "normal" : "session", session, shutdown != null ? shutdown.Reason() : "");
            bool autoOn = false;
            if (session != null)
            {
                try { autoOn = AutoStart.Read(AutoStart.ExePath).On; }
                catch (Exception) { }
            }
            // Grouped causes are flushed with the final flag before the stop notice, so they are
            // queued ahead of it.
            foreach (MonEvent ev in _causes.Flush(DateTime.Now, BrokerOfLogin, true)) AddEvent(ev, true);
            // The stop notice is pushed straight to the Notifier rather than through AddEvent, so
            // it is not stored in the event lists.
            Notifier.Push(MonEvent.Make(Level.Info, "stop", "監視を終了しました", AliveReport.StopText(session, shutdown, autoOn)), true);
            RecordWriter.Flush();
            // The Notifier gets up to 6000 to send what is queued before it is stopped; records
            // are flushed again afterwards so lines logged during those sends are written too.
            Notifier.Flush(6000);
            Notifier.Stop();
            RecordWriter.Flush();
        }

        // 同じ内部エラーは 10 分に 1 回だけ知らせる
        void ReportInternalError(string thread, Exception e)
        {
            // Errors are grouped by a title that includes the thread name, exception type and
            // message, so the same exception repeating every 250 is logged with its stack and sent
            // once per 600000 on MonoClock.Ms, while a different message reports at once.
            string title = "監視ツール内部エラー（" + thread + "）：" + e.GetType().Name + " " + e.Message;
            bool report;
            lock (_internalErrorAt)
            {
                long nowMs = MonoClock.Ms;
                long last;
                report = !_internalErrorAt.TryGetValue(title, out last) || nowMs - last >= 600000;
                if (report) _internalErrorAt[title] = nowMs;
            }
            if (!report) return;
            Log(title + "\r\n" + e);
            AddEvent(MonEvent.Make(Level.Warn, "internal-" + thread, title,
                "監視は続けています。同じエラーが続く場合は「記録」フォルダの monitor_*.log を開発者に送ってください。"), true);
        }

        /// <summary>
        /// Sleeps 250 after each pass, even after an error, and 500 per turn while paused.
        /// </summary>
        void LoopShm()
        {
            while (!_stop)
            {
                try
                {
                    if (Paused) { Thread.Sleep(500); continue; }
                    LoopShmOnce();
                }
                catch (Exception ex) { ReportInternalError("shm", ex); }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Masters are copied out of _shm under _lock and read without it. A reader that will not
        /// open samples as absent with its error. No text after earlier reads samples as silent
        /// once 3 seconds pass, with the last known positions; no text ever after UnreadableSeconds
        /// raises one warning, cleared by the next successful read.
        /// </summary>
        void LoopShmOnce()
        {
            List<KeyValuePair<string, KeyValuePair<ShmReader, ShmState>>> items;
            lock (_lock) items = new List<KeyValuePair<string, KeyValuePair<ShmReader, ShmState>>>(_shm);
            AppConfig cfg = Config;
            if (_mtrack.Count > 0)
            {
                HashSet<string> live = new HashSet<string>();
                foreach (var kv in items) live.Add(kv.Key);
                foreach (string acct in new List<string>(_mtrack.Keys))
                    if (!live.Contains(acct)) _mtrack.Remove(acct);
            }
            foreach (var kv in items)
            {
                ShmReader reader = kv.Value.Key;
                ShmState st = kv.Value.Value;
                MasterTrack track;
                if (!_mtrack.TryGetValue(kv.Key, out track))
                {
                    track = new MasterTrack();
                    _mtrack[kv.Key] = track;
                }
                long nowMs = MonoClock.Ms;
                if (!reader.IsOpen && !reader.Open())
                {
                    foreach (MonEvent ev in st.Sample(false, reader.LastError, -1, 0, null)) AddEvent(ev, true);
                    continue;
                }
                string text = reader.Read();
                DateTime readAt = DateTime.Now;
                if (text == null)
                {
                    if (track.LastTextMs > 0)
                    {
                        long silentSec = (nowMs - track.LastTextMs) / 1000;
                        if (silentSec >= 3)
                            foreach (MonEvent ev in st.Sample(true, 0, silentSec, st.Positions, null)) AddEvent(ev, true);
                    }
                    else if (!track.UnreadableAlerted && reader.OpenedMs > 0 && nowMs - reader.OpenedMs >= UnreadableSeconds * 1000L)
                    {
                        track.UnreadableAlerted = true;
                        AddEvent(MonEvent.Make(Level.Warn, "shm-unreadable-" + kv.Key, "マスターの共有メモリは見つかるが読めません（口座 " + kv.Key + "）",
                            string.Format("口座 {0} のマスターEAの共有メモリは開けますが、{1} 秒以上本文を読めていません。マスターEAが書き込みの途中で固まったか、まだ書き込みを始めていない可能性があります。マスターの MT4/5 が固まっていないか、EA がチャートに乗っているかを確認してください。", kv.Key, UnreadableSeconds)), true);
                    }
                }
                else
                {
                    track.LastTextMs = nowMs;
                    st.LastText = DateTime.Now;
                    if (track.UnreadableAlerted)
                    {
                        track.UnreadableAlerted = false;
                        AddEvent(MonEvent.Make(Level.Ok, "shm-readable-" + kv.Key, "マスターの共有メモリを読めるようになりました（口座 " + kv.Key + "）",
                            "本文を読めるようになりました。以後は通常どおり判定します。"), true);
                    }
                    // A time of 0 or 1 marks the EA as stopped; positions and closes are then
                    // emptied so the views and the history stop showing the last ones.
                    long mqlTime = ShmReader.ParseTime(text);
                    if (mqlTime >= 0 && mqlTime <= 1)
                    {
                        // EA が止まった印
                        foreach (MonEvent ev in st.SampleDead()) AddEvent(ev, true);
                        if (st.PosList.Count > 0 || st.LastCloses.Count > 0)
                        {
                            st.PosList = new List<ShmPosition>();
                            st.LastCloses = new List<ShmClose>();
                            st.Last = new ShmRead(st.PosList, st.LastCloses, readAt);
                        }
                    }
                    else
                    {
                        string platform = ShmReader.ParsePlatform(text);
                        if (platform.Length > 0) st.Platform = platform;
                        // Lag is current MQL local time minus the written time; a negative parse
                        // result gives lag -1 instead of a huge value.
                        long lag = mqlTime > 0 ? ShmReader.NowMqlLocal() - mqlTime : -1;
                        int positions = ShmReader.CountPositions(text);
                        st.PosList = ShmReader.ParsePositions(text);
                        st.LastCloses = ShmReader.ParseCloses(text, "CLS");
                        st.Last = new ShmRead(st.PosList, st.LastCloses, readAt);
                        _prices.Note(kv.Key, st.PosList, st.LastCloses, DateTime.Now);
                        string currency = ShmReader.ParseCurrency(text);
                        if (currency.Length > 0) st.Currency = currency;
                        bool wasOk = st.State == "ok";
                        foreach (MonEvent ev in st.Sample(true, 0, lag, positions, ShmReader.ParseBalance(text))) AddEvent(ev, true);
                        // Position events are made only when the master was ok before and after
                        // this sample, so a pass that changes the state yields none.
                        if (wasOk && st.State == "ok")
                            foreach (MonEvent ev in st.TradeEvents(text, cfg.notify_position_change, NickOf(kv.Key))) AddEvent(ev, true);
                        // Closing a reader that has been stale or missing for over 60 seconds
                        // makes the next pass go through Open again.
                        if ((st.State == "stale" || st.State == "missing") && lag > 60) reader.Close();
                    }
                }
            }
            // Slaves are sampled right after the masters in the same pass, so they compare against
            // the master sets just read.
            LoopShmSlaves(items, cfg);
        }

        /// <summary>
        /// A master's open ticket set is used only when it is ok and the parsed non-pending tickets
        /// equal its position count: with Positions 3 and two parsed tickets it is left out for
        /// this pass. Each open slave reader then gets its master's set (null when left out), the
        /// price book and pip overrides. Events carrying a cause are also grouped, and the grouper
        /// is flushed without the final flag.
        /// </summary>
        void LoopShmSlaves(List<KeyValuePair<string, KeyValuePair<ShmReader, ShmState>>> items, AppConfig cfg)
        {
            Dictionary<string, HashSet<string>> masterOpen = new Dictionary<string, HashSet<string>>();
            foreach (var kv in items)
            {
                ShmState st = kv.Value.Value;
                if (st.State != "ok" || st.PosList == null) continue;
                HashSet<string> tickets = new HashSet<string>();
                foreach (ShmPosition p in st.PosList)
                    if (!p.IsPending) tickets.Add(p.Ticket);
                if (tickets.Count == st.Positions) masterOpen[kv.Key] = tickets;
            }
            RecordMasterChanges(masterOpen);
            List<SlaveState> slaves;
            lock (_lock) slaves = new List<SlaveState>(_slaves.Values);
            foreach (SlaveState s in slaves)
            {
                if (!s.Reader.IsOpen && !s.Reader.Open()) continue;
                HashSet<string> open = null;
                if (s.Info != null && s.Info.MasterAccount.Length > 0) masterOpen.TryGetValue(s.Info.MasterAccount, out open);
                s.MasterOpen = open;
                s.Prices = _prices;
                s.PipOverrides = cfg.pip_sizes;
                string text = s.Reader.Read();
                foreach (MonEvent ev in s.Sample(text))
                {
                    if (ev.Cause != null) _causes.Add(ev.Cause, DateTime.Now);
                    AddEvent(ev, true);
                }
            }
            foreach (MonEvent ev in _causes.Flush(DateTime.Now, BrokerOfLogin, false)) AddEvent(ev, true);
        }

        /// <summary>
        /// Removes entries whose time is more than 120 seconds before now.
        /// </summary>
        internal static void PruneSeen(Dictionary<string, DateTime> d)
        {
            List<string> old = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in d)
                if ((DateTime.Now - kv.Value).TotalSeconds > 120) old.Add(kv.Key);
            foreach (string key in old) d.Remove(key);
        }

        /// <summary>
        /// Sleeps 2000 between passes and 500 per turn while paused.
        /// </summary>
        void LoopLogs()
        {
            while (!_stop)
            {
                try
                {
                    if (Paused) { Thread.Sleep(500); continue; }
                    LoopLogsOnce();
                }
                catch (Exception ex) { ReportInternalError("logs", ex); }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// With read_logs off no tail is read, but the journals and the daily summary still run. A
        /// Poll exception skips that tail for this pass only.
        /// </summary>
        void LoopLogsOnce()
        {
            List<KeyValuePair<LogTail, LogRules>> tails;
            lock (_lock)
                tails = Config.read_logs ? new List<KeyValuePair<LogTail, LogRules>>(_tails.Values) : new List<KeyValuePair<LogTail, LogRules>>();
            foreach (var kv in tails)
            {
                List<string> lines;
                try { lines = kv.Key.Poll(); }
                catch (Exception ex)
                {
                    Log("ログ読み取りで例外 " + kv.Value.Label + ": " + ex.Message);
                    continue;
                }
                foreach (string line in lines)
                {
                    LogRecord r = LogTail.Parse(line);
                    if (r == null) continue;
                    // A Slave tail demoted because its status memory is being read sends rule
                    // events only when log_rules_when_status is on; tails of other roles are never
                    // held back.
                    foreach (MonEvent ev in kv.Value.Feed(r))
                        if (!kv.Value.Demoted || Config.log_rules_when_status || kv.Value.Role != "Slave") AddEvent(ev, true);
                }
            }
            PollJournals();
            // The daily summary runs on this loop, so it is not sent while watching is paused.
            MaybeDailySummary();
        }

        /// <summary>
        /// Sleeps 5000 between passes and 500 per turn while paused.
        /// </summary>
        void LoopProc()
        {
            while (!_stop)
            {
                try
                {
                    if (Paused) { Thread.Sleep(500); continue; }
                    LoopProcOnce();
                }
                catch (Exception ex) { ReportInternalError("proc", ex); }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// A failed process read leaves smp null and is logged at most once per 600000, using the
        /// timestamp shared with the CPU check. With no pid map the process count falls back to
        /// name lookup. Disks are checked every 60000, and portable installs are scanned when the
        /// pid set changes or every 300000.
        /// </summary>
        void LoopProcOnce()
        {
            PcSample smp = null;
            try { smp = PcRead(); }
            catch (Exception ex)
            {
                if (_pcErrorMs == 0 || MonoClock.Ms - _pcErrorMs >= 600000)
                {
                    _pcErrorMs = MonoClock.Ms;
                    Log("プロセスの一覧の読み取りで例外: " + ex.Message);
                }
            }
            Dictionary<uint, string> pids = MtPidsOf(smp);
            lock (_lock) _mtPids = pids;
            foreach (MonEvent ev in _proc.Sample(pids != null ? CountsOf(pids) : CountsByName())) AddEvent(ev, true);
            try { CheckMtWindowsWith(pids); }
            catch (Exception ex) { Log("MT4/5 の画面の確認で例外: " + ex.Message); }
            try { CheckPcUsageWith(smp); }
            catch (Exception ex)
            {
                if (_pcErrorMs == 0 || MonoClock.Ms - _pcErrorMs >= 600000)
                {
                    _pcErrorMs = MonoClock.Ms;
                    Log("CPU・メモリの確認で例外: " + ex.Message);
                }
            }
            if (_lastDiskMs == 0 || MonoClock.Ms - _lastDiskMs >= 60000)
            {
                _lastDiskMs = MonoClock.Ms;
                try { CheckDisks(); }
                catch (Exception ex)
                {
                    if (_diskErrorMs == 0 || MonoClock.Ms - _diskErrorMs >= 600000)
                    {
                        _diskErrorMs = MonoClock.Ms;
                        Log("ディスクの空きの確認で例外: " + ex.Message);
                    }
                }
            }
            string key = PidKey(pids);
            if (key != _lastPortableKey || _lastPortableScanMs == 0 || MonoClock.Ms - _lastPortableScanMs >= 300000)
            {
                _lastPortableKey = key;
                _lastPortableScanMs = MonoClock.Ms;
                try { DiscoverPortable(pids); }
                catch (Exception ex) { Log("ポータブルモードの検出で例外: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns null when there is no sample or an empty process list, which sends callers to
        /// name-based lookups. Names are trimmed and given ".exe" when missing, so "xyz" matches
        /// "XYZ.exe" case-insensitively; pid 0 is never included.
        /// </summary>
        Dictionary<uint, string> MtPidsOf(PcSample smp)
        {
            if (smp == null || smp.Procs == null || smp.Procs.Count == 0) return null;
            HashSet<string> exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in Config.process_names)
            {
                string name = (n ?? "").Trim();
                if (name.Length > 0) exes.Add(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe");
            }
            Dictionary<uint, string> pids = new Dictionary<uint, string>();
            foreach (KeyValuePair<int, ProcRaw> kv in smp.Procs)
                if (kv.Key > 0 && exes.Contains(kv.Value.Name ?? "")) pids[(uint)kv.Key] = kv.Value.Name;
            return pids;
        }

        /// <summary>
        /// Every configured name gets an entry even when its count is 0; a configured "Xyz.EXE" is
        /// counted under the key "Xyz.exe".
        /// </summary>
        Dictionary<string, int> CountsOf(Dictionary<uint, string> mtPids)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (string n in Config.process_names)
            {
                string name = n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n;
                int count = 0;
                foreach (string exe in mtPids.Values)
                    if (string.Equals(exe, name + ".exe", StringComparison.OrdinalIgnoreCase)) count++;
                counts[name + ".exe"] = count;
            }
            return counts;
        }

        /// <summary>
        /// GetProcessesByName takes names without ".exe", so the suffix is cut first; each Process
        /// is disposed, and an exception leaves the count at however many were seen before it.
        /// </summary>
        Dictionary<string, int> CountsByName()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (string n in Config.process_names)
            {
                string name = n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n;
                int count = 0;
                try
                {
                    foreach (Process p in Process.GetProcessesByName(name))
                    {
                        count++;
                        p.Dispose();
                    }
                }
                catch (Exception) { }
                counts[name + ".exe"] = count;
            }
            return counts;
        }

        /// <summary>
        /// Sorted so that the same set gives the same key regardless of order: {30, 7} gives
        /// "7,30"; null gives "".
        /// </summary>
        static string PidKey(Dictionary<uint, string> pids)
        {
            if (pids == null) return "";
            List<uint> keys = new List<uint>(pids.Keys);
            keys.Sort();
            return string.Join(",", keys.ConvertAll(x => x.ToString()).ToArray());
        }

        /// <summary>
        /// The lookup order is the MtList override, then the given pids, then the pids stored by
        /// the last proc pass, then the configured process names.
        /// </summary>
        List<MtWindow> ListMt(Dictionary<uint, string> pids)
        {
            Func<List<MtWindow>> list = MtList;
            if (list != null) return list();
            if (pids == null)
                lock (_lock) pids = _mtPids;
            if (pids == null) return MtWindows.List(Config.process_names);
            return MtWindows.List(pids);
        }

        void CheckMtWindows()
        {
            CheckMtWindowsWith(null);
        }

        /// <summary>
        /// Idle time is read only when auto-minimize is on. The watcher decides which windows to
        /// report and which to minimize under _lock. After minimizing, the code waits 700 and lists
        /// again; a window counts as done if it is gone or minimized, and each result is listed
        /// without notification.
        /// </summary>
        void CheckMtWindowsWith(Dictionary<uint, string> pids)
        {
            AppConfig cfg = Config;
            List<MtWindow> wins = ListMt(pids);
            DateTime now = DateTime.Now;
            double idle = cfg.auto_minimize_mt ? MtIdle() : 0;
            List<MtWindow> notify, minimize;
            lock (_lock)
            {
                _mtWatch.Update(wins, now, cfg.notify_mt_window, cfg.mt_window_notify_minutes, cfg.auto_minimize_mt, cfg.auto_minimize_mt_minutes, idle, out notify, out minimize);
                _mtWins = wins;
            }
            if (notify.Count > 0) AddEvent(MtNotifyEvent(notify), true);
            if (minimize.Count == 0) return;
            foreach (MtWindow w in minimize) MtMinimize(w.Hwnd);
            Thread.Sleep(700);
            List<MtWindow> after = RefreshMtWindows();
            foreach (MtWindow w in minimize)
            {
                MtWindow found = after.Find(x => x.Key == w.Key);
                bool ok = found == null || found.Minimized;
                string name = w.NameWith(NickOf);
                Log("MT4/5 の画面を自動で最小化" + (ok ? "" : "できず") + ": " + name);
                AddEvent(MonEvent.Make(Level.Info, "mt-automin-" + w.Key,
                    ok ? "MT4/5 の画面を自動で最小化しました（" + name + "）" : "MT4/5 の画面を自動で最小化できませんでした（" + name + "）",
                    ok ? "最小化していない状態が " + cfg.auto_minimize_mt_minutes + " 分続いたためです（その他の設定「MT4/5 の画面を自動で最小化する」）。"
                         + (w.Foreground ? "いちばん手前の MT4/5 でしたが、PC の操作が 5 分以上なかったので最小化しました。" : "")
                         + "EA は最小化しても止まりません。"
                       : "MT4/5 を「管理者として実行」していると、Windows の制限で最小化できないことがあります。MT4/5 の画面で最小化してください。"), false);
            }
        }

        /// <summary>
        /// Calls the watcher with notification and minimizing off, so only the stored window list
        /// is refreshed and the returned lists are discarded.
        /// </summary>
        public List<MtWindow> RefreshMtWindows()
        {
            List<MtWindow> wins = ListMt(null);
            List<MtWindow> notify, minimize;
            lock (_lock)
            {
                _mtWatch.Update(wins, DateTime.Now, false, 1, false, 1, out notify, out minimize);
                _mtWins = wins;
            }
            return wins;
        }

        /// <summary>
        /// A null or empty login means every window; already minimized windows are skipped, each
        /// attempt is logged, and only keys where MtMinimize returned true are returned.
        /// </summary>
        public List<string> MinimizeMt(string login)
        {
            List<MtWindow> wins;
            lock (_lock) wins = new List<MtWindow>(_mtWins);
            List<string> done = new List<string>();
            foreach (MtWindow w in wins)
            {
                if (w.Minimized) continue;
                if (!string.IsNullOrEmpty(login) && w.Login != login) continue;
                if (MtMinimize(w.Hwnd)) done.Add(w.Key);
                Log("MT4/5 の画面を最小化（画面の操作）: " + w.NameWith(NickOf));
            }
            return done;
        }

        /// <summary>
        /// Discord gets its own body with one window per line, while the plain text joins the names
        /// on one line.
        /// </summary>
        MonEvent MtNotifyEvent(List<MtWindow> list)
        {
            List<string> names = new List<string>();
            foreach (MtWindow w in list) names.Add(w.NameWith(NickOf));
            string title = "MT4/5 の画面が最小化されていません（" + list.Count + "件）";
            MonEvent ev = MonEvent.Make(Level.Info, "mt-window", title, string.Join("、", names.ToArray()) + "。最小化すると PC の負担（CPU・メモリ）が減ります。");
            ev.DiscordBody = "ℹ\uFE0F " + ev.At.ToString("HH:mm:ss") + " " + title + "\n" + string.Join("\n", names.ToArray()) + "\n→ 最小化すると PC の負担（CPU・メモリ）が減ります";
            return ev;
        }

        void CheckPcUsage()
        {
            CheckPcUsageWith(PcRead());
        }

        /// <summary>
        /// Thresholds and MT names are copied from settings on every pass so edits apply without a
        /// restart; the name lookup captures the window list present at this moment.
        /// </summary>
        void CheckPcUsageWith(PcSample smp)
        {
            AppConfig cfg = Config;
            if (smp == null) return;
            List<MonEvent> evs;
            lock (_lock)
            {
                List<MtWindow> wins = _mtWins;
                _pc.CpuPct = cfg.pc_cpu_pct;
                _pc.CpuMinutes = cfg.pc_cpu_minutes;
                _pc.MemPct = cfg.pc_mem_pct;
                _pc.MemMinutes = cfg.pc_mem_minutes;
                _pc.SetMtNames(cfg.process_names);
                evs = _pc.Update(smp, (pid, exe) => MtNameOf(wins, pid, exe));
                _pcView = _pc.View;
            }
            foreach (MonEvent ev in evs) AddEvent(ev, true);
        }

        /// <summary>
        /// Disk sizes are read outside _lock; only the threshold update and the comparison run
        /// under it.
        /// </summary>
        void CheckDisks()
        {
            AppConfig cfg = Config;
            List<DiskSample> samples = DiskRead(DiskRoots());
            List<MonEvent> evs;
            lock (_lock)
            {
                _disk.WarnGb = cfg.disk_warn_gb;
                _disk.CritGb = cfg.disk_crit_gb;
                evs = _disk.Update(samples, DateTime.Now);
                _diskView = _disk.View;
            }
            foreach (MonEvent ev in evs) AddEvent(ev, true);
        }

        /// <summary>
        /// Roots are the Windows folder, the app folder, each terminal's logs folder and each
        /// configured data folder; the same drive can appear more than once and DiskRead receives
        /// them as they are.
        /// </summary>
        List<string> DiskRoots()
        {
            List<string> roots = new List<string>();
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); }
            catch (Exception) { }
            roots.Add(AppConfig.Dir);
            lock (_lock)
            {
                foreach (TerminalInfo info in _terminals)
                    if (!string.IsNullOrEmpty(info.LogsDir)) roots.Add(info.LogsDir);
            }
            foreach (string dir in Config.data_dirs) roots.Add(dir);
            return roots;
        }

        /// <summary>
        /// A window with the same pid supplies its name. Otherwise the exe name decides: a name
        /// ending in "64" such as "xyz64.exe" is shown as MT5, anything else as MT4, with the
        /// account marked unknown.
        /// </summary>
        string MtNameOf(List<MtWindow> wins, int pid, string exe)
        {
            if (wins != null)
                foreach (MtWindow w in wins)
                    if (w.Pid == pid) return w.NameWith(NickOf);
            string name = (exe ?? "").EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe ?? "";
            return (name.EndsWith("64") ? "MT5" : "MT4") + "（口座不明）";
        }

        /// <summary>
        /// New portable folders are added through ApplyConfig, which rebuilds targets and then
        /// announces each folder. With none new, terminals are rediscovered and targets rebuilt
        /// only when their count changed. The check is repeated inside the edit because the
        /// settings may have changed since the scan.
        /// </summary>
        void DiscoverPortable(Dictionary<uint, string> mtPids)
        {
            AppConfig cfg = Config;
            if (!cfg.auto_discover_portable) return;
            List<string> dirs = mtPids != null
                ? TerminalDiscovery.RunningPortableDirs(new List<uint>(mtPids.Keys).ConvertAll(x => (int)x))
                : TerminalDiscovery.RunningPortableDirs(cfg.process_names);
            List<string> found = new List<string>();
            foreach (string d in dirs)
                if (!cfg.data_dirs.Exists(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) found.Add(d);
            if (found.Count > 0)
            {
                ApplyConfig(c =>
                {
                    foreach (string d in found)
                        if (!c.data_dirs.Exists(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) c.data_dirs.Add(d);
                }, true, true);
            }
            else
            {
                List<TerminalInfo> terms = TerminalDiscovery.Discover(cfg.data_dirs);
                lock (_lock)
                {
                    // Returns while still holding the lock when the count is unchanged; nothing is
                    // announced in that case since found is empty.
                    if (terms.Count == _terminals.Count) return;
                    RebuildTargets(terms);
                }
            }
            foreach (string dir in found)
            {
                Log("ポータブルモードの MT4/5 を発見: " + dir);
                AddEvent(MonEvent.Make(Level.Info, "portable-found-" + TerminalDiscovery.PortableId(dir), "ポータブルモードの MT4/5 を見つけました", dir + " のログも読むようにしました。"), true);
            }
        }

        /// <summary>
        /// Accepts 1 to 20 ASCII digits only: "" and "12a" fail, and "00123" passes.
        /// </summary>
        static bool IsAccountNumber(string s)
        {
            if (s.Length == 0 || s.Length > 20) return false;
            foreach (char ch in s)
                if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>
        /// Warns once per kind per run. The message names the first skipped entry and counts the
        /// rest, so ["5_1","6_2","7_3"] names account 5 with magic 1 and two more.
        /// </summary>
        void WarnMaxAccounts(bool masters, List<string> skipped, int max)
        {
            if (skipped == null || skipped.Count == 0) return;
            if (masters ? _maxMastersWarned : _maxSlavesWarned) return;
            if (masters) _maxMastersWarned = true;
            else _maxSlavesWarned = true;
            string kind = masters ? "マスター" : "スレーブ";
            Log("自動発見: " + kind + "口座の上限（" + max + "）に達したため登録しません（" + skipped.Count + " 件）: " + string.Join(", ", skipped.ToArray()));
            string which = kind + "口座 " + skipped[0].Replace("_", " magic ") + (skipped.Count > 1 ? " ほか " + (skipped.Count - 1) + " 件" : "");
            if (masters)
            {
                AddEvent(MonEvent.Make(Level.Warn, "max-accounts-masters", "監視できるマスター口座の上限（" + max + "）に達しました",
                    which + " は監視していません。使わなくなった口座を「状態」タブの行の右クリック →「この口座を監視から外す」で登録から消すと、次の発見で登録されます（上限は config.json の max_accounts）。"), true);
                return;
            }
            AddEvent(MonEvent.Make(Level.Warn, "max-accounts-slaves", "登録できるスレーブ口座の上限（" + max + "）に達しました",
                which + " は登録していません。動いている間は今までどおり監視しますが、MT4/5 ごと止まったときの「スレーブ停止」は出ません（「スレーブ応答なし」は出ます）。使わなくなった口座を「状態」タブの行の右クリック →「この口座を監視から外す」で登録から消すと、次の発見で登録されます（上限は config.json の max_accounts）。"), true);
        }

        /// <summary>
        /// Only master-prefix names with a digit account that is not yet registered are taken. With
        /// max_accounts 10, nine registered and three new found, one is added and two are skipped;
        /// the edit checks the limit again against the settings it actually changes.
        /// </summary>
        void DiscoverMasters(List<string> names)
        {
            AppConfig cfg = Config;
            if (names == null || !cfg.auto_discover_masters) return;
            List<string> add = new List<string>();
            List<string> skipped = new List<string>();
            foreach (string n in names)
            {
                if (!n.StartsWith(ShmDiscovery.MasterPrefix, StringComparison.Ordinal)) continue;
                string acct = n.Substring(ShmDiscovery.MasterPrefix.Length);
                if (!IsAccountNumber(acct) || cfg.accounts.Contains(acct)) continue;
                if (cfg.accounts.Count + add.Count >= cfg.max_accounts)
                {
                    if (!skipped.Contains(acct)) skipped.Add(acct);
                }
                else add.Add(acct);
            }
            if (skipped.Count > 0) WarnMaxAccounts(true, skipped, cfg.max_accounts);
            if (add.Count == 0) return;
            ApplyConfig(c =>
            {
                foreach (string a in add)
                    if (!c.accounts.Contains(a) && c.accounts.Count < c.max_accounts) c.accounts.Add(a);
            }, true, true);
            foreach (string acct in add)
            {
                Log("マスター口座を自動で発見: " + acct);
                AddEvent(MonEvent.Make(Level.Info, "master-found-" + acct, "マスター口座を見つけました（" + acct + "）",
                    "共有メモリ MT_Sync_" + acct + " を見つけたので監視に加えました。使わなくなったら「状態」タブでその行を右クリック →「この口座を監視から外す」で登録を消せます。"), true);
            }
        }

        /// <summary>
        /// Sleeps 250 between passes and 500 per turn while paused.
        /// </summary>
        void LoopSlaves()
        {
            while (!_stop)
            {
                try
                {
                    if (Paused) { Thread.Sleep(500); continue; }
                    LoopSlavesOnce();
                }
                catch (Exception ex) { ReportInternalError("slaves", ex); }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Rediscovers at most every 5000 on MonoClock.Ms unless asked sooner. Wanted slave names
        /// are the discovered ones (when auto-discovery is on or they match settings), the
        /// configured status names and each account_magic entry. A new reader is kept only if it
        /// opens. A reader that is over 60 seconds behind and not ok is reopened and dropped if
        /// that fails.
        /// </summary>
        void LoopSlavesOnce()
        {
            if (_rediscover || _lastDiscoverMs == 0 || MonoClock.Ms - _lastDiscoverMs >= 5000)
            {
                _rediscover = false;
                _lastDiscoverMs = MonoClock.Ms;
                List<string> names = ShmDiscovery.Enumerate(new string[] { ShmDiscovery.SlavePrefix, ShmDiscovery.MasterPrefix });
                DiscoverMasters(names);
                lock (_lock)
                {
                    _slaveDiscoveryError = names == null ? ShmDiscovery.LastError : "";
                    HashSet<string> want = new HashSet<string>();
                    if (names != null)
                        foreach (string n in names)
                            if (n.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal) && (Config.auto_discover_slaves || SlaveWanted(n))) want.Add(n);
                    foreach (string n in Config.slave_status_names)
                        if (!string.IsNullOrEmpty(n)) want.Add(n.StartsWith(ShmDiscovery.SlavePrefix) ? n : ShmDiscovery.SlavePrefix + n);
                    foreach (string entry in Config.slave_accounts)
                        if (entry.IndexOf('_') >= 0) want.Add(ShmDiscovery.SlavePrefix + entry);
                    foreach (string n in want)
                    {
                        if (_slaves.ContainsKey(n)) continue;
                        SlaveState st = new SlaveState(n);
                        ApplySlaveConfig(st);
                        if (st.Reader.Open())
                        {
                            _slaves[n] = st;
                            Log("スレーブ状態を発見: " + n);
                        }
                    }
                    foreach (string n in new List<string>(_slaves.Keys))
                    {
                        SlaveState st = _slaves[n];
                        if (st.Lag > 60 && st.State != "ok")
                        {
                            st.Reader.Close();
                            if (!st.Reader.Open())
                            {
                                _slaves.Remove(n);
                                Log("スレーブ状態を手放しました（60秒以上更新がなく、共有メモリも消えた）: " + n);
                            }
                        }
                    }
                    // Slave logs for a platform are demoted once any slave on that platform is ok
                    // and has info, so its status memory stands in for log rules.
                    bool mt4 = false, mt5 = false;
                    foreach (SlaveState st in _slaves.Values)
                    {
                        if (st.State != "ok" || st.Info == null) continue;
                        if (st.Info.Platform == "MT4") mt4 = true;
                        else if (st.Info.Platform == "MT5") mt5 = true;
                    }
                    // 稼働状況が読めているスレーブの側のログは、ログの規則では知らせない
                    foreach (var kv in _tails)
                    {
                        LogRules rules = kv.Value.Value;
                        rules.Demoted = (rules.Terminal.Kind == "MQL4" && mt4) || (rules.Terminal.Kind == "MQL5" && mt5);
                    }
                }
                // Runs outside _lock because it may call ApplyConfig, which takes _cfgLock before
                // _lock.
                DiscoverSlaves();
            }
            List<MonEvent> evs = new List<MonEvent>();
            lock (_lock)
            {
                foreach (SlaveTarget t in _slaveTargets.Values)
                {
                    // While enumeration is failing, targets without a magic number are skipped,
                    // since their presence cannot be checked.
                    if (!t.HasMagic && _slaveDiscoveryError.Length > 0) continue;
                    bool present = false;
                    foreach (string n in _slaves.Keys)
                        if (SlaveTarget.Matches(t.Entry, n)) { present = true; break; }
                    evs.AddRange(t.Sample(present));
                }
            }
            foreach (MonEvent ev in evs) AddEvent(ev, true);
            // History is updated on every slaves pass, not only on discovery passes.
            UpdateHistory();
        }

        /// <summary>
        /// The last timed read is preferred over the current lists, so history gets positions
        /// together with the time they were seen. Update exceptions are logged with the full
        /// exception at most once per 600000.
        /// </summary>
        void UpdateHistory()
        {
            List<MasterSample> masters = new List<MasterSample>();
            List<SlaveSample> slaves = new List<SlaveSample>();
            lock (_lock)
            {
                foreach (var kv in _shm)
                {
                    ShmState st = kv.Value.Value;
                    ShmRead last = st.Last;
                    masters.Add(new MasterSample
                    {
                        Account = kv.Key,
                        State = st.State,
                        PosList = last != null ? last.PosList : st.PosList,
                        Closes = last != null ? last.Closes : st.LastCloses,
                        At = last != null ? (DateTime?)last.At : null,
                        Currency = st.Currency
                    });
                }
                foreach (SlaveState s in _slaves.Values)
                    slaves.Add(new SlaveSample { Name = s.Name, State = s.State, Info = s.Info });
            }
            try { History.Update(masters, slaves, DateTime.Now); }
            catch (Exception ex)
            {
                if (_historyErrorMs == 0 || MonoClock.Ms - _historyErrorMs >= 600000)
                {
                    _historyErrorMs = MonoClock.Ms;
                    Log("履歴の更新で例外: " + ex);
                }
            }
        }

        /// <summary>
        /// Only ok slaves with info that no setting matches are registered, and only if their
        /// normalized entry has an account_magic form; duplicates and anything past max_accounts
        /// are skipped and reported once.
        /// </summary>
        void DiscoverSlaves()
        {
            AppConfig cfg = Config;
            if (!cfg.auto_discover_slaves) return;
            List<string> add = new List<string>();
            List<string> skipped = new List<string>();
            lock (_lock)
            {
                foreach (SlaveState st in _slaves.Values)
                {
                    if (st.State != "ok" || st.Info == null || SlaveWanted(st.Name)) continue;
                    string entry = AppConfig.NormalizeSlaveEntry(st.Name);
                    if (entry == null || entry.IndexOf('_') < 0 || add.Contains(entry)) continue;
                    if (cfg.slave_accounts.Count + add.Count >= cfg.max_accounts)
                    {
                        if (!skipped.Contains(entry)) skipped.Add(entry);
                    }
                    else add.Add(entry);
                }
            }
            if (skipped.Count > 0) WarnMaxAccounts(false, skipped, cfg.max_accounts);
            if (add.Count == 0) return;
            ApplyConfig(c =>
            {
                foreach (string e in add)
                    if (!c.slave_accounts.Contains(e) && c.slave_accounts.Count < c.max_accounts) c.slave_accounts.Add(e);
            }, true, true);
            foreach (string entry in add)
            {
                Log("スレーブ口座を自動で発見: " + entry);
                AddEvent(MonEvent.Make(Level.Info, "slave-found-" + entry, "スレーブ口座を見つけました（" + entry.Replace("_", " magic ") + "）",
                    "稼働状況 " + ShmDiscovery.SlavePrefix + entry + " を見つけたので監視に加えました。次に見つからなくなると「スレーブ停止」として通知します。使わなくなったら「状態」タブでその行を右クリック →「この口座を監視から外す」で登録を消せます。"), true);
            }
        }

        // 起動がまとめの時刻より後なら、今日のまとめは送ったことにする
        void InitDailySummary()
        {
            // With the summary at 21:00, a start at 22:00 marks today as sent and the first
            // summary comes tomorrow at 21:00, while a start at 20:00 sends today's at 21:00.
            TimeSpan at;
            if (!TryDailyTime(Config, out at)) return;
            DateTime now = DateTime.Now;
            if (now.TimeOfDay >= at) _dailySentFor = now.Date;
        }

        /// <summary>
        /// Accepts only an exact hh:mm after normalizing; an empty or unparsable time disables the
        /// daily summary.
        /// </summary>
        static bool TryDailyTime(AppConfig cfg, out TimeSpan t)
        {
            t = TimeSpan.Zero;
            string hhmm = AppConfig.NormalizeTime(cfg.daily_summary_time);
            if (string.IsNullOrEmpty(hhmm)) return false;
            return TimeSpan.TryParseExact(hhmm, "hh\\:mm", CultureInfo.InvariantCulture, out t);
        }

        /// <summary>
        /// Sends at most once per date, at the first pass after the set time. Each master's stale
        /// count and maximum lag are reset after being reported, so each summary covers the time
        /// since the previous one. Balances use +#,0 formatting, so 1234 prints as +1,234, -50 as
        /// -50 and 0 as 0. With nothing to report, a single line says no targets are set.
        /// </summary>
        void MaybeDailySummary()
        {
            TimeSpan at;
            if (!TryDailyTime(Config, out at)) return;
            DateTime now = DateTime.Now;
            if (now.TimeOfDay < at || _dailySentFor == now.Date) return;
            _dailySentFor = now.Date;
            List<string> lines = new List<string>();
            lock (_lock)
            {
                foreach (var kv in _shm)
                {
                    ShmState st = kv.Value.Value;
                    lines.Add(string.Format("口座 {0}: 状態 {1}／ポジション {2} 件／応答なし {3} 回／最大遅れ {4} 秒", kv.Key, MasterStateJp(st.State), st.Positions, st.StaleCount, st.MaxLag));
                    st.StaleCount = 0;
                    st.MaxLag = 0;
                }
                foreach (KeyValuePair<LogTail, LogRules> kv in _tails.Values)
                {
                    LogRules rules = kv.Value;
                    // Demoted slave logs are left out because the slave status lines below cover
                    // those terminals.
                    if (rules.Role != "Slave" || rules.Demoted) continue;
                    DailyCounts c = rules.Counts;
                    lines.Add(string.Format("{0}: コピー {1}／決済 {2}／見送り {3}／マスター応答なし {4} 回（最長 {5:0.0} 秒）／エラー {6}",
                        rules.Label, c.Open, c.Close, c.Skip, c.Stall, c.MaxStallSec, c.Error));
                }
            }
            lock (_lock)
            {
                foreach (SlaveState s in _slaves.Values)
                {
                    SlaveInfo info = s.Info;
                    if (info == null) continue;
                    lines.Add(string.Format("スレーブ（口座 {0} magic {1}・{2}）: {3}／本日損益 {4:+#,0;-#,0;0}（確定 {5:+#,0;-#,0;0}）／コピー {6}・決済 {7}・見送り {8}・エラー {9}",
                        info.Login, info.Magic, info.Platform,
                        s.State == "ok" ? (info.Code == 0 ? "正常" : info.StateText) : s.State == "deinit" ? "EA停止" : "応答なし",
                        info.Realized + info.Floating, info.Realized, info.CntOpen, info.CntClose, info.CntSkip, info.CntError));
                    string diffs = s.TodayDiffs.Text();
                    if (diffs.Length > 0) lines.Add("　" + diffs);
                }
                foreach (SlaveTarget t in _slaveTargets.Values)
                    if (t.State == "missing") lines.Add("スレーブ（口座 " + t.Entry.Replace("_", " magic ") + "）: 停止中（共有メモリなし）");
            }
            if (lines.Count == 0) lines.Add("監視対象が設定されていません。");
            MonEvent ev = MonEvent.Make(Level.Info, "daily", "本日のまとめ", string.Join("\n", lines));
            Log("本日のまとめ: " + ev.Text.Replace("\n", " / "));
            AddEvent(ev, true);
        }

        /// <summary>
        /// Copies state and settings under _lock. The Notifier snapshot is taken outside it.
        /// Window, PC and disk views are handed over as the current list objects, which the loops
        /// replace rather than edit. Slave targets appear as their own rows only when not ok.
        /// </summary>
        public Snapshot GetSnapshot()
        {
            Snapshot snap = new Snapshot { Now = DateTime.Now, Started = Started, Paused = Paused, RunSince = RunSince };
            lock (_lock)
            {
                snap.AckAt = _ackAt;
                foreach (var kv in _shm)
                {
                    ShmState st = kv.Value.Value;
                    snap.Shm.Add(new ShmView
                    {
                        Account = kv.Key,
                        State = st.State,
                        Acked = st.Acked,
                        Platform = st.Platform,
                        PosList = st.PosList,
                        Lag = st.Lag,
                        Positions = st.Positions,
                        Balance = st.Balance,
                        LastError = st.LastError,
                        LastOk = st.LastOk
                    });
                }
                foreach (SlaveState s in _slaves.Values) snap.Slaves.Add(s.View());
                foreach (SlaveTarget t in _slaveTargets.Values)
                    if (t.State != "ok") snap.Slaves.Add(new SlaveView { Name = t.Entry, State = t.State, Lag = -1, Acked = t.Acked });
                snap.SlaveDiscoveryError = _slaveDiscoveryError;
                snap.ProcCount = _proc.Count;
                snap.ProcBaseline = _proc.Baseline;
                snap.ProcAlerted = _proc.Alerted;
                snap.ProcDetail = _proc.Detail;
                snap.Events = MergeEvents(_events, _alerts);
                snap.HasDiscord = !string.IsNullOrEmpty(Config.discord_webhook);
                snap.DiscordPaused = snap.HasDiscord && !Config.discord_enabled;
                snap.HasMail = false;
                snap.Accounts = new List<string>(Config.accounts);
                snap.SlaveAccounts = new List<string>(Config.slave_accounts);
            }
            snap.Notifications = Notifier.Snapshot();
            snap.DiscordFail = snap.HasDiscord ? Notifier.LastDiscordFail : "";
            lock (_lock)
            {
                snap.MtWins = _mtWins;
                snap.Pc = _pcView;
                snap.Disks = _diskView;
            }
            snap.PrevRun = _prevShort ?? "";
            return snap;
        }

        // 最近のイベントに、そこから押し出された異常・注意を足す
        public static List<MonEvent> MergeEvents(List<MonEvent> recent, List<MonEvent> alerts)
        {
            // The recent list comes first, then every alert not already in it, so a warning pushed
            // out of the 300 newest events still shows after them; the result can hold up to 600
            // entries.
            List<MonEvent> merged = new List<MonEvent>(recent.Count + alerts.Count);
            merged.AddRange(recent);
            HashSet<MonEvent> seen = new HashSet<MonEvent>(recent);
            foreach (MonEvent ev in alerts)
                if (!seen.Contains(ev)) merged.Add(ev);
            return merged;
        }
    }
}
