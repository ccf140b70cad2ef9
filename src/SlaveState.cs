using System;
using System.Collections.Generic;
using System.Text;

namespace CopyTradeMonitor {
    /// <summary>
    /// One slave's shared-memory record, sampled repeatedly. _view, _closedView and _waitView are
    /// always replaced with new objects, never changed after publishing, so readers see whole
    /// snapshots.
    /// </summary>
    public class SlaveState {
        /// <summary>
        /// -2 differs from every code a sample can produce, so the first sample always counts as a
        /// code change.
        /// </summary>
        private int _lastCode = -2;
        /// <summary>
        /// -1 means "no baseline yet". The first sample only stores the EA's counters, so counts
        /// from before monitoring are not reported.
        /// </summary>
        private int _lastErr = -1;
        private int _lastSelfStall = -1;
        private int _lastOpen = -1, _lastClose = -1, _lastSkip = -1, _lastVirtual = -1, _lastWarn = -1;
        private HashSet<string> _knownPos = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _seenClose = new Dictionary<string, DateTime>();
        private Dictionary<string, string> _prevMaster = new Dictionary<string, string>();
        private Dictionary<string, ShmPosition> _prevPos = new Dictionary<string, ShmPosition>();
        private readonly Dictionary<string, GonePos> _gonePos = new Dictionary<string, GonePos>();
        private readonly Dictionary<string, DateTime> _virtualTickets = new Dictionary<string, DateTime>();
        public readonly DiffStats TodayDiffs = new DiffStats();
        public Func<string, string> NickOf;
        public Func<string, int> SlavesOnAccount;
        private string Nick { get { return NickOf == null || Info == null ? "" : NickOf(Info.Login); } }
        public readonly string Name;
        public readonly ShmReader Reader;
        public SlaveInfo Info;
        public DateTime? LastSeen;
        public string State = "unknown";
        private DateTime? _lastWriteAt;
        private string _lastText;
        public Func<string, DateTime, DateTime, int> MasterChanges;
        public static double BusyPerChangeSec = 0.5, BusyMaxSec = 60, BusyWindowSec = 5;

        public SlaveState(string name) {
            Name = name;
            Reader = new ShmReader(name);
        }

        /// <summary>
        /// Extra stale grace for slaves busy copying master changes. Changes are counted in
        /// (lastWrite - 1 s, lastWrite + 5 s]. Example: 30 changes × 0.5 = 15 s extra, capped at 60
        /// s.
        /// </summary>
        public double BusyAllowance(out int busy) {
            busy = 0;
            if (MasterChanges == null || Info == null || !_lastWriteAt.HasValue || string.IsNullOrEmpty(Info.MasterAccount))
                return 0;
            busy = MasterChanges(Info.MasterAccount, _lastWriteAt.Value.AddSeconds(-1), _lastWriteAt.Value.AddSeconds(BusyWindowSec));
            return Math.Min(BusyMaxSec, busy * BusyPerChangeSec);
        }
        public static int CountChanges(List<KeyValuePair<DateTime, int>> log, DateTime from, DateTime to) {
            if (log == null) return 0;
            int n = 0;
            // from is exclusive and to is inclusive. Each entry adds its count, not 1.
            foreach (var e in log)
                if (e.Key > from && e.Key <= to) n += e.Value;
            return n;
        }
        public double LossAlert;
        private bool _staleAlerted, _deinitAlerted;
        private DateTime? _mapReadSince;
        private bool _mapReadAlerted;
        private DateTime? _masterCodeSince;
        private bool _masterCodeAlerted;
        private bool _stateAlerted;
        private const int MapReadCode = 106;   // コード 106 = 対応表を開けない
        public static int MapReadHold = 5;
        private volatile SlaveView _view;
        private bool _posPrimed;
        private DateTime? _staleSince;
        private bool _behindAlerted;
        private DateTime? _behindSince;
        private bool _lossAlerted;
        // マスターが今持つポジションのチケット
        public HashSet<string> MasterOpen;
        public MasterPriceBook Prices;
        public Dictionary<string, double> PipOverrides;
        private volatile Dictionary<string, SlaveCloseNote> _closedView;
        private bool _closedDirty;
        private bool _baselineTaken;
        private bool _waitMarkAll;
        private DateTime _hintsAt;
        private volatile HashSet<string> _waitView;
        private bool _waitDirty;
        private DateTime? _dailyStopSeen;
        private DateTime? _basketStopSeen;
        private int _stopNotified;
        private bool _basketNotified;
        public static double ForgetSec = 60;
        public static double HintKeepSec = 30;
        public static double GoneKeepSec = 60;
        public static double DailyCloseWindowSec = 10;
        private class TicketHint { public string Prefix, Symbol = "", Side = ""; public bool Wait; public DateTime At; }
        private class GonePos { public ShmPosition Pos; public DateTime At; }
        private readonly List<TicketHint> _ticketHints = new List<TicketHint>();
        /// <summary>
        /// The ticket in a warning may be only a digit prefix. Symbol and side are filled only when
        /// TryTarget finds them in the text.
        /// </summary>
        private static TicketHint MakeHint(string prefix, bool wait, string text) {
            var h = new TicketHint { Prefix = prefix, Wait = wait };
            string sym, side;
            if (BrokerCause.TryTarget(text, out sym, out side)) { h.Symbol = sym; h.Side = side; }
            return h;
        }
        /// <summary>
        /// Maps a hint to one master ticket. An exact match wins. Otherwise the match must be a
        /// prefix match among master tickets not yet copied, closed, skipped, waiting or
        /// pre-existing, and anything ambiguous returns null.
        /// </summary>
        private string ResolveHint(TicketHint h, HashSet<string> master, HashSet<string> copied, out bool already) {
            already = false;
            // already becomes true if some prefix match is already in the dictionary for this
            // hint's kind (waiting or skipped).
            if (master.Contains(h.Prefix)) return h.Prefix;   // チケットが完全に一致すればそれを使う
            var cand = new List<string>();
            foreach (var p in master) {
                if (!p.StartsWith(h.Prefix, StringComparison.Ordinal)) continue;
                if ((h.Wait ? _waitingMaster : _skippedMaster).ContainsKey(p)) already = true;
                if (!copied.Contains(p) && !_closedByMaster.ContainsKey(p) && !_skippedMaster.ContainsKey(p) && !_waitingMaster.ContainsKey(p) && !_beforeWatch.ContainsKey(p))
                    cand.Add(p);
            }
            // Symbol and side narrow the candidates only when they came from the text. Tickets
            // with no known open price are kept.
            if (cand.Count > 1 && h.Symbol.Length > 0 && Prices != null && Info != null) {
                // 銘柄・向きが案内と合わないなら別物
                var keep = new List<string>();
                foreach (var p in cand) { var o = Prices.OpenOf(Info.MasterAccount, p); if (o == null || (o.Symbol == h.Symbol && o.Side == h.Side)) keep.Add(p); }
                cand = keep;
            }
            return cand.Count == 1 ? cand[0] : null;
        }
        private static bool MasterHasPrefix(HashSet<string> master, string prefix) {
            if (master.Contains(prefix)) return true;
            foreach (var p in master) if (p.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }
        /// <summary>
        /// Entries for tickets still open on the master get their time refreshed. Others are
        /// dropped ForgetSec after they leave the master. Returns true only if something was
        /// removed.
        /// </summary>
        private static bool Forget(Dictionary<string, DateTime> d, HashSet<string> master, DateTime now) {
            if (d.Count == 0) return false;
            List<string> drop = null;
            foreach (string k in new List<string>(d.Keys)) {
                if (master.Contains(k)) d[k] = now;
                else if ((now - d[k]).TotalSeconds > ForgetSec) {
                    if (drop == null) drop = new List<string>();
                    drop.Add(k);
                }
            }
            if (drop == null) return false;
            foreach (string k in drop) d.Remove(k);
            return true;
        }
        private MonEvent CauseEvent(BrokerCause bc, SlaveInfo p, int more) {
            bc.Login = p.Login;
            bc.Magic = p.Magic;
            bc.Platform = p.Platform;
            bc.Nick = Nick ?? "";
            var rows = new List<string>();
            if (bc.What.Length > 0) rows.Add(bc.What);
            var ev = MonEvent.Make(bc.Level, "slave-cause-" + bc.Kind + "-" + Name, bc.Title + "（" + Who + "）",
                BrokerCause.SkipLine(rows, new List<string> { bc.CodeText }, bc.RetrySec)
                + (more > 1 ? "\nほかに " + (more - 1) + " 件が同時に出ています（内容は直近の1件だけ届きます）。" : "") + "\nEA の記録：" + bc.Raw);
            ev.Cause = bc; ev.Silent = true;
            return ev;
        }
        /// <summary>
        /// Decides whether a close hit the position's SL or TP. Tolerance is relative to price:
        /// 0.0003 × 150.00 = 0.045. SL is checked before TP. Sides other than BUY/SELL give "".
        /// </summary>
        public static string SlTpHit(ShmClose c, ShmPosition before) {
            if (c == null || before == null || c.ClosePrice <= 0) return "";
            bool buy = c.Side == "BUY";
            if (!buy && c.Side != "SELL") return "";
            double px = c.ClosePrice, tol = px * SlTpTolerance;
            if (before.Sl > 0 && (buy ? px <= before.Sl + tol : px >= before.Sl - tol)) return "sl";
            if (before.Tp > 0 && (buy ? px >= before.Tp - tol : px <= before.Tp + tol)) return "tp";
            return "";
        }
        public static double SlTpTolerance = 0.0003;
        /// <summary>
        /// Takes the digits right after the last occurrence of label. "…Ticket:12345 x" gives
        /// "12345". A label followed by a non-digit gives null.
        /// </summary>
        public static string TicketAfter(string text, string label) {
            if (string.IsNullOrEmpty(text)) return null;
            int i = text.LastIndexOf(label, StringComparison.Ordinal);
            if (i < 0) return null;
            int b = i + label.Length, j = b;
            while (j < text.Length && text[j] >= '0' && text[j] <= '9') j++;
            return j > b ? text.Substring(b, j - b) : null;
        }
        public static bool IsCopyWait(string warnText) {
            return warnText != null && warnText.StartsWith("コピー待機：", StringComparison.Ordinal);
        }
        private bool _closeWaitNoted;
        /// <summary>
        /// A close-all failure counts as "market closed" only with these two error codes in the
        /// text.
        /// </summary>
        public static bool IsCloseMarketClosed(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            if (text.StartsWith("全決済：休場のため決済できない", StringComparison.Ordinal)) return true;
            return text.StartsWith("全決済失敗", StringComparison.Ordinal)
                && (text.Contains("(Err: 10018)") || text.Contains("(Err: 132)"));
        }
        private void CloseWaitEvent(List<MonEvent> ev, string raw) {
            // Reported once per episode. The flag resets when the state code returns to 0.
            if (_closeWaitNoted) return;
            _closeWaitNoted = true;
            ev.Add(MonEvent.Make(Level.Warn, "slave-closewait-" + Name, "休場のため決済待ち（" + Who + "）",
                "全決済（日次上限・含み損益）で、市場が閉まっていて決済できないポジションがあります。市場が開くまで EA が待って決済します（値段が動いたときと 10 分に 1 回だけ試します）。週末をまたいで持っていたポジションなら、対処は要りません。\nEA の文：" + raw));
        }
        private readonly Dictionary<string, SlaveCloseNote> _closedByMaster = new Dictionary<string, SlaveCloseNote>();
        private readonly Dictionary<string, DateTime> _skippedMaster = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _waitingMaster = new Dictionary<string, DateTime>();
        public class SlaveCloseNote {
            public ShmClose Close;
            public string MasterTicket;
            public DateTime At, Seen;
            /// <summary>
            /// A non-empty Why explains the slave-first close. Such notes are excluded from the
            /// missing count and from the manual-close report.
            /// </summary>
            public bool Expected { get { return Why.Length > 0; } }
            public string Why = "";
            public string WhyJp { get {
                switch (Why) {
                    case "sl": return "スレーブの SL で決済";
                    case "tp": return "スレーブの TP で決済";
                    case "virtual": return "バーチャル決済";
                    case "daily": return "日次上限で全決済";
                    case "basket": return "含み損益で全決済";
                    default: return "スレーブ側で手動決済など";
                }
            } }
        }
        private static string ManualCloseText(List<SlaveCloseNote> list, int missing) {
            list.Sort(delegate(SlaveCloseNote a, SlaveCloseNote b) { return a.At.CompareTo(b.At); });
            StringBuilder sb = new StringBuilder();
            // "すべて" is used only when every missing position is explained by a slave-side close.
            sb.Append(list.Count == missing ? "すべて" : "うち " + list.Count + " 件は");
            sb.Append("スレーブ側で先に決済されています（手動決済・ロスカットなど）。マスターはまだ保有中です。");
            int n = 0;
            foreach (SlaveCloseNote cn in list) {
                // At most five closes are listed; the rest become a count.
                if (++n > 5) { sb.Append("\n・ほか " + (list.Count - 5) + " 件"); break; }
                ShmClose c = cn.Close;
                string masterTicket = cn.MasterTicket ?? "";
                sb.Append("\n・" + cn.At.ToString("HH:mm:ss") + " 決済 " + c.Symbol + " " + c.SideJp
                    + " ロット" + c.Lots.ToString("0.##") + " " + ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice)
                    + "（スレーブ #" + c.Ticket + (masterTicket.Length > 0 ? " ← マスター #" + masterTicket : "") + "）");
            }
            return sb.ToString();
        }
        /// <summary>
        /// A new slave ticket whose master ticket belonged to a slave ticket gone since the last
        /// sample is the remainder of that position, not a new copy.
        /// </summary>
        private bool IsRemainder(ShmPosition p, HashSet<string> nowPos) {
            if (string.IsNullOrEmpty(p.MasterTicket) || p.MasterTicket == "0") return false;
            foreach (var kv in _prevMaster)
                if (kv.Value == p.MasterTicket && !nowPos.Contains(kv.Key)) return true;
            return false;
        }
        public bool NotifyTrades = true;

        private readonly Dictionary<string, DateTime> _beforeWatch = new Dictionary<string, DateTime>();

        public long Lag = -1;
        public int StaleSeconds = 3;
        public int StaleHold = 5;      // 秒
        public int BehindSeconds = 30;
        public bool WarnBehind = true;
        public bool WarnOutOfHours = true;
        private string _ackKey;
        /// <summary>
        /// The ack key combines state, code and alert flags, so any change in these raises the
        /// alert again.
        /// </summary>
        public void Ack() { var v = View(); _ackKey = v.Level == "warn" || v.Level == "critical" ? AckKeyNow : null; }
        private string AckKeyNow {
            get { return State + ":" + (Info != null ? (Info.MapUnreadable ? MapReadCode : Info.Code) : -1) + ":" + (_staleAlerted ? 1 : 0) + ":" + (_mapReadAlerted ? 1 : 0); }
        }
        private string Who {
            get {
                if (Info != null && Info.Login.Length > 0) return "口座 " + Info.Login + " magic " + Info.Magic;
                string tail = Name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal) ? Name.Substring(ShmDiscovery.SlavePrefix.Length) : Name;
                return "口座 " + tail.Replace("_", " magic ");
            }
        }
        private string SlaveWho { get { return "スレーブ " + Who; } }
        private string ShortWho {
            get {
                if (Info == null) return Who;
                string nick = Nick;
                string s = string.IsNullOrEmpty(nick) ? Info.Login : nick;
                // The magic number is added only when several slaves share the login.
                if (SlavesOnAccount != null && SlavesOnAccount(Info.Login) > 1) s = s + " magic " + Info.Magic;
                return s;
            }
        }
        private int StaleLimit {
            get { return StaleSeconds + (Info != null && Info.Platform == "MT4" ? 1 : 0); }
        }
        private string OpenDiffText(ShmPosition p, out string compare) {
            compare = "";
            if (Prices == null || Info == null) return "";
            var o = Prices.OpenOf(Info.MasterAccount, p.MasterTicket);
            if (o == null) return "";
            double? diff = PriceDiff.Open(p.Type, o.Price, p.Price);
            if (!diff.HasValue) return "";
            bool guessed;
            double pip = PriceDiff.Pip(p.Symbol, PipOverrides, out guessed);
            // The difference is stored in pips, for example 0.0002 / 0.0001 = 2. A guessed pip
            // size is flagged so the stats can treat it separately.
            TodayDiffs.AddOpen(p.Symbol, diff.Value / pip, !guessed);
            compare = "マスター比 " + PriceDiff.Words(diff.Value, pip, guessed);
            return "（" + compare + "）";
        }
        private string CloseDiffText(ShmClose c, string masterTicket, DateTime now, out string compare) {
            compare = "";
            if (Prices == null || Info == null || masterTicket == null) return "";
            ShmClose m = Prices.CloseOf(Info.MasterAccount, masterTicket, now);
            if (m == null) return "";
            bool guessed;
            double pip = PriceDiff.Pip(c.Symbol, PipOverrides, out guessed);
            double? diff = PriceDiff.Close(c.Side, m.ClosePrice, c.ClosePrice);
            if (diff.HasValue) TodayDiffs.AddClose(c.Symbol, diff.Value / pip, !guessed);
            double? pnl = PriceDiff.Pnl(c.Side, c.OpenPrice, c.ClosePrice, m.Side, m.OpenPrice, m.ClosePrice);
            if (!pnl.HasValue) return "";
            compare = "マスター比損益 " + PriceDiff.SignedWords(pnl.Value, pip, guessed);
            return "（" + compare + "）";
        }
        private PosInfo SlavePos(bool close, bool isPartial, string side, string symbol, double lots, double price, double closePrice, string money, string compare) {
            return new PosInfo {
                Close = close, Partial = isPartial, IsMaster = false, Who = ShortWho, Side = side, Symbol = symbol,
                Lots = lots, Price = price, ClosePrice = closePrice, Money = money ?? "", Compare = compare ?? ""
            };
        }
        public List<MonEvent> Sample(string text) {
            // The view is rebuilt after every sample, including the early returns inside
            // SampleCore.
            var ev = SampleCore(text);
            _view = BuildView();
            return ev;
        }
        private List<MonEvent> SampleCore(string text) {
            var ev = new List<MonEvent>();
            DateTime now = DateTime.Now;
            SlaveInfo p = SlaveInfo.Parse(text);
            if (p != null) {
                p.ReadAt = now;
                // _lastWriteAt moves only when the text changes, so it marks the last new write
                // seen. BusyAllowance measures from it.
                if (text != _lastText) { _lastText = text; _lastWriteAt = now; }
                if (p.Deinit) {
                    if (Info != null) {
                        // The deinit record takes its identity from the last known Info or,
                        // failing that, from the "login_magic" tail of Name.
                        p.Login = Info.Login; p.Magic = Info.Magic; p.Platform = Info.Platform; p.Version = Info.Version;
                    } else {
                        string[] parts = Name.Substring(ShmDiscovery.SlavePrefix.Length).Split('_');
                        if (parts.Length >= 2) { p.Login = parts[0]; p.Magic = parts[1]; }
                    }
                    Info = p;
                    LastSeen = now;
                    Lag = ShmReader.NowMqlLocal() - p.Time;
                    // These timers are cleared so that staleness and code alerts start fresh after
                    // the EA comes back.
                    _staleSince = null;
                    _mapReadSince = null; _mapReadAlerted = false;
                    _masterCodeSince = null; _masterCodeAlerted = false;
                    if (State != "deinit") {
                        State = "deinit";
                        if (!_deinitAlerted) {
                            _deinitAlerted = true;
                            ev.Add(MonEvent.Make(Level.Warn, "slave-deinit-" + Name, "スレーブEAが停止（" + Who + "）",
                                "EAがチャートから外されたか、再読み込み中です。数秒で再開しなければ設定変更や手動停止です。"));
                        }
                    }
                    return ev;
                }
                Info = p;
                LastSeen = now;
                Lag = ShmReader.NowMqlLocal() - p.Time;
            } else {
                // Nothing has ever been parsed, so there is nothing to judge.
                if (Info == null) return ev;
                // When the read fails, lag is computed from the last good record, so it keeps
                // growing and staleness is still detected.
                Lag = ShmReader.NowMqlLocal() - Info.Time;
            }

            if (Lag >= StaleLimit) {
                if (!_staleSince.HasValue) _staleSince = now;
                // While deinitialized, staleness does not replace the deinit state or raise its
                // own alert.
                if (State == "deinit") return ev;
                State = "stale";
                int busy;
                double extra = BusyAllowance(out busy);
                // With StaleHold 5 and 10 master changes (5 s extra), the alert fires after 10 s
                // of staleness, once per episode.
                if (!_staleAlerted && (now - _staleSince.Value).TotalSeconds >= StaleHold + extra) {
                    _staleAlerted = true;
                    ev.Add(MonEvent.Make(Level.Critical, "slave-stale-" + Name, "スレーブ応答なし（" + Who + "）",
                        "スレーブの更新が " + Lag + " 秒止まっています。スレーブの MT4/5 が固まったか、終了しています。"
                        + (busy > 0 ? "\n（直前にマスターのポジションが " + busy + " 件動いたので、その処理の分 " + extra.ToString("0.#") + " 秒長く待ってから知らせています）" : "")));
                }
                return ev;
            }
            _staleSince = null;
            if (_staleAlerted || State == "deinit") {
                string from = _staleAlerted ? "応答なし" : "EA停止";
                _staleAlerted = false;
                _deinitAlerted = false;
                ev.Add(MonEvent.Make(Level.Ok, "slave-recover-" + Name, "スレーブ回復（" + Who + "）", from + " から回復し、稼働状況の更新が再開しました。"));
                // -2 makes the current code be handled as a change again after recovery.
                _lastCode = -2;
                _mapReadSince = null; _mapReadAlerted = false;
                _stateAlerted = false;
                _masterCodeSince = null; _masterCodeAlerted = false;
            }
            State = "ok";
            // Without a newly parsed record there is nothing further to compare.
            if (p == null) return ev;

            int code = p.MapUnreadable ? MapReadCode : p.Code;
            if (code != MapReadCode) {
                _mapReadSince = null; _mapReadAlerted = false;
            } else {
                if (!_mapReadSince.HasValue) _mapReadSince = now;
                // The map-read alert waits MapReadHold seconds of continuous code 106.
                if (!_mapReadAlerted && (now - _mapReadSince.Value).TotalSeconds >= MapReadHold) {
                    _mapReadAlerted = true;
                    _stateAlerted = true;
                    ev.Add(MonEvent.Make(Level.Critical, "slave-mapread-" + Name, p.StateText + "（" + SlaveWho + "）",
                        "EA が対応表（どのマスターのポジションをどれにコピーしたかの記録）のファイルを " + MapReadHold + " 秒以上開けないため、新規のコピーと決済のコピーを止めています。開けるようになれば、EA が読み直してコピーを自動で再開します。"));
                }
            }
            // Codes 1 and 2 are about reaching the master. They wait StaleHold before alerting and
            // are left out of the immediate change alerts below.
            bool masterCode = code == 1 || code == 2;
            if (!masterCode) {
                _masterCodeSince = null; _masterCodeAlerted = false;
            } else {
                if (!_masterCodeSince.HasValue) _masterCodeSince = now;
                if (!_masterCodeAlerted && (now - _masterCodeSince.Value).TotalSeconds >= StaleHold) {
                    _masterCodeAlerted = true;
                    _stateAlerted = true;
                    ev.Add(MonEvent.Make(Level.Warn, "slave-state-" + Name + "-" + code, p.StateText + "（" + SlaveWho + "）", StateAdvice(code)));
                }
            }
            if (code != _lastCode) {
                bool fromHours = _lastCode == 8 && !WarnOutOfHours;
                // Code 9 is never reported as a change. The map-read code and the master codes
                // have their own delayed alerts above.
                if (code != 9 && code != MapReadCode && !masterCode) {
                    if (code == 0) {
                        if (fromHours) {
                            ev.Add(MonEvent.Make(Level.Info, "slave-hours-" + Name, "稼働時間に入りました（" + SlaveWho + "）", "タイムフィルターの稼働時間内になり、コピーを再開しました。"));
                        } else if (_stateAlerted) {
                            var ok = MonEvent.Make(Level.Ok, "slave-state-" + Name, "稼働再開（" + SlaveWho + "）", "正常に戻りました。");
                            ok.RecoverFromMaster = _lastCode == 1 || _lastCode == 2;
                            ev.Add(ok);
                        }
                        _stateAlerted = false;
                        _stopNotified = 0;
                        _basketNotified = false;
                        _closeWaitNoted = false;
                    } else if (code == 8 && !WarnOutOfHours) {
                        ev.Add(MonEvent.Make(Level.Info, "slave-hours-" + Name, p.StateText + "（" + SlaveWho + "）", StateAdvice(8)));
                    } else {
                        _stateAlerted = true;
                        bool dailyStop = code == 4 || code == 5;
                        bool basketStop = code == 10;
                        // A daily stop (4 or 5) is not repeated for the same code until code 0
                        // resets it; the basket stop (10) likewise. Example: 4 → 8 → 4 notifies 4
                        // only once.
                        if ((!dailyStop || code != _stopNotified) && (!basketStop || !_basketNotified))
                            ev.Add(MonEvent.Make(code == 6 || code == 7 ? Level.Critical : Level.Warn, "slave-state-" + Name + "-" + code,
                                p.StateText + "（" + SlaveWho + "）", StateAdvice(code)));
                        if (dailyStop) _stopNotified = code;
                        if (basketStop) _basketNotified = true;
                    }
                }
                _lastCode = code;
            }

            // Only complete position lists are compared. A partial list would make positions look
            // closed or new.
            if (p.PositionsComplete) {
                var nowPos = new HashSet<string>();
                foreach (ShmPosition q in p.Positions) nowPos.Add(q.Ticket);
                if (!_posPrimed) {
                    _posPrimed = true;
                    _knownPos = nowPos;
                } else {
                    foreach (ShmPosition q in p.Positions) {
                        // Skipped: tickets already known, tickets older than FreshSeconds, and
                        // remainders of partial closes.
                        if (_knownPos.Contains(q.Ticket) || q.AgeSeconds > ShmState.FreshSeconds || IsRemainder(q, nowPos)) continue;
                        string compare;
                        var e = MonEvent.Make(Level.Info, "sopen-" + Name + "-" + q.Ticket,
                            MonEvent.Role("スレーブ", Nick) + q.SideJp + " " + q.Symbol + " " + ShmReader.Px(q.Price)
                            + " ロット" + q.Volume.ToString("0.##") + OpenDiffText(q, out compare),
                            Who + "／チケット " + q.Ticket);
                        e.Pos = SlavePos(false, false, q.Type, q.Symbol, q.Volume, q.Price, 0, "", compare);
                        e.Silent = !NotifyTrades;
                        ev.Add(e);
                    }
                    _knownPos = nowPos;
                }
            }

            // The previous maps are captured before being replaced, so close matching below sees
            // positions as they were before this sample.
            var prevMaster = _prevMaster;
            var prevPos = _prevPos;
            if (p.PositionsComplete) {
                var current = new HashSet<string>();
                foreach (ShmPosition q in p.Positions) current.Add(q.Ticket);
                // Vanished positions are kept for GoneKeepSec (60 s), so a close reported in a
                // later sample still finds its master ticket and SL/TP.
                foreach (var kv in prevPos)
                    if (!current.Contains(kv.Key)) _gonePos[kv.Key] = new GonePos { Pos = kv.Value, At = now };
                _prevMaster = new Dictionary<string, string>();
                _prevPos = new Dictionary<string, ShmPosition>();
                foreach (ShmPosition q in p.Positions) {
                    _prevMaster[q.Ticket] = q.MasterTicket;
                    _prevPos[q.Ticket] = q;
                }
            }
            if (_gonePos.Count > 0) {
                List<string> old = null;
                foreach (var kv in _gonePos) {
                    if ((now - kv.Value.At).TotalSeconds > GoneKeepSec) {
                        if (old == null) old = new List<string>();
                        old.Add(kv.Key);
                    }
                }
                if (old != null) foreach (string k in old) _gonePos.Remove(k);
            }

            // Unexplained closes seen up to DailyCloseWindowSec before code 4/5 are relabeled
            // "daily". dailyWindow covers closes arriving just after it.
            if (p.Code == 4 || p.Code == 5) {
                _dailyStopSeen = now;
                foreach (SlaveCloseNote cn in _closedByMaster.Values) {
                    if (cn.Why.Length == 0 && (now - cn.At).TotalSeconds <= DailyCloseWindowSec) { cn.Why = "daily"; _closedDirty = true; }
                }
            }
            bool dailyWindow = _dailyStopSeen.HasValue && (now - _dailyStopSeen.Value).TotalSeconds <= DailyCloseWindowSec;
            if (p.Code == 10) {
                _basketStopSeen = now;
                foreach (SlaveCloseNote cn in _closedByMaster.Values) {
                    if (cn.Why.Length == 0 && (now - cn.At).TotalSeconds <= DailyCloseWindowSec) { cn.Why = "basket"; _closedDirty = true; }
                }
            }
            bool basketWindow = _basketStopSeen.HasValue && (now - _basketStopSeen.Value).TotalSeconds <= DailyCloseWindowSec;

            var virtualNow = new List<string>(p.VirtualTickets);
            // When the virtual counter rose, the ticket in the latest virtual text also counts.
            if (_lastVirtual >= 0 && p.CntVirtual > _lastVirtual) {
                string last = TicketAfter(p.VirtualText, "Ticket:");
                if (last != null) virtualNow.Add(last);
            }
            foreach (string t in virtualNow) {
                // Only a ticket seen for the first time relabels earlier closes as "virtual".
                bool fresh = !_virtualTickets.ContainsKey(t);
                _virtualTickets[t] = now;
                if (!fresh) continue;
                foreach (SlaveCloseNote cn in _closedByMaster.Values) {
                    if (cn.Close.Ticket == t && cn.Why.Length == 0) { cn.Why = "virtual"; _closedDirty = true; }
                }
            }
            if (_virtualTickets.Count > 0) {
                List<string> old = null;
                foreach (var kv in _virtualTickets) {
                    // Virtual tickets are remembered for 10 minutes.
                    if ((now - kv.Value).TotalMinutes > 10) {
                        if (old == null) old = new List<string>();
                        old.Add(kv.Key);
                    }
                }
                if (old != null) foreach (string k in old) _virtualTickets.Remove(k);
            }

            foreach (ShmClose c in p.Closes) {
                if (_seenClose.ContainsKey(c.EventKey)) continue;
                // Each close is taken once per EventKey, even if it was not reported.
                _seenClose[c.EventKey] = DateTime.Now;
                // The master ticket is looked up in this order: RefTicket, then the previous
                // sample's mapping, then recently vanished positions. "0" or empty means none.
                string masterTicket = c.RefTicket.Length > 0 && c.RefTicket != "0" ? c.RefTicket : null;
                if (masterTicket == null && prevMaster.TryGetValue(c.Ticket, out masterTicket)) {
                    if (masterTicket == null || masterTicket.Length == 0 || masterTicket == "0") masterTicket = null;
                }
                GonePos gone;
                _gonePos.TryGetValue(c.Ticket, out gone);
                if (masterTicket == null && gone != null && gone.Pos.MasterTicket.Length > 0 && gone.Pos.MasterTicket != "0")
                    masterTicket = gone.Pos.MasterTicket;
                if (masterTicket != null) {
                    ShmPosition before;
                    if (!prevPos.TryGetValue(c.Ticket, out before) && gone != null) before = gone.Pos;
                    // Reason priority: virtual, then SL/TP, then daily, then basket.
                    string why = _virtualTickets.ContainsKey(c.Ticket) ? "virtual" : SlTpHit(c, before);
                    if (why.Length == 0 && dailyWindow) why = "daily";
                    if (why.Length == 0 && basketWindow) why = "basket";
                    // Keyed by master ticket, so a later close of the same master ticket replaces
                    // the earlier note.
                    _closedByMaster[masterTicket] = new SlaveCloseNote { Close = c, MasterTicket = masterTicket, At = now, Why = why, Seen = now };
                    _closedDirty = true;
                }
                // Before positions are primed, closes are recorded as seen but never notified, so
                // they are not reported later.
                if (_posPrimed) {
                    bool isPartial = false;
                    foreach (ShmPosition q in p.Positions) {
                        // && binds tighter than ||. The close is partial if its own ticket is
                        // still open, or if another open slave position copies the same master
                        // ticket.
                        if (q.Ticket == c.Ticket || c.RefTicket.Length > 0 && c.RefTicket != "0" && q.MasterTicket == c.RefTicket) { isPartial = true; break; }
                    }
                    string compare;
                    var e = MonEvent.Make(Level.Info, "sclose-" + Name + "-" + c.EventKey,
                        MonEvent.Role("スレーブ", Nick) + c.SideJp + (isPartial ? "一部決済 " : "決済 ") + c.Symbol + " "
                        + ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice) + " ロット" + c.Lots.ToString("0.##")
                        + c.MoneyText(p.Currency) + CloseDiffText(c, masterTicket, now, out compare),
                        Who + "／チケット " + c.Ticket);
                    e.Pos = SlavePos(true, isPartial, c.Side, c.Symbol, c.Lots, c.OpenPrice, c.ClosePrice, c.MoneyShort(p.Currency), compare);
                    e.Silent = !NotifyTrades;
                    ev.Add(e);
                }
            }
            Monitor.PruneSeen(_seenClose);
            _lastOpen = p.CntOpen;
            _lastClose = p.CntClose;

            // Events come from counter deltas. When the EA restarts with a lower counter, nothing
            // is reported and the lower value becomes the baseline.
            if (_lastSkip >= 0 && p.CntSkip > _lastSkip) {
                int n = p.CntSkip - _lastSkip;
                var e = MonEvent.Make(Level.Info, "slave-skip-" + Name, "コピー見送り" + (n > 1 ? " " + n + "件" : "") + "（" + SlaveWho + "）",
                    (p.SkipText.Length > 0 ? p.SkipText : "理由は分かりません（EAが理由を送らない版です）") + "\nEA 起動からの見送り " + p.CntSkip + " 件");
                BrokerCause bc = BrokerCause.Classify(p.SkipText);
                if (bc != null) {
                    bc.Login = p.Login;
                    bc.Magic = p.Magic;
                    bc.Platform = p.Platform;
                    bc.Nick = Nick ?? "";
                    e.Cause = bc;
                    e.Silent = true;
                }
                ev.Add(e);
            }
            _lastSkip = p.CntSkip;

            if (_lastVirtual >= 0 && p.CntVirtual > _lastVirtual) {
                int n = p.CntVirtual - _lastVirtual;
                ev.Add(MonEvent.Make(Level.Warn, "slave-virtual-" + Name, "バーチャル決済が発動" + (n > 1 ? " " + n + "件" : "") + "（" + SlaveWho + "）",
                    (p.VirtualText.Length > 0 ? p.VirtualText : "内容は分かりません（EAが内容を送らない版です）") + "\nEA 起動からのバーチャル決済 " + p.CntVirtual + " 件"));
            }
            _lastVirtual = p.CntVirtual;

            if (_lastWarn >= 0 && p.CntWarn > _lastWarn) {
                int n = p.CntWarn - _lastWarn;
                string more = n > 1 ? "\nほかに " + (n - 1) + " 件が同時に出ています（内容は直近の1件だけ届きます）。" : "";
                if (IsCopyWait(p.WarnText)) {
                    string ticket = TicketAfter(p.WarnText, "チケット ");
                    if (ticket != null) {
                        var h = MakeHint(ticket, true, p.WarnText);
                        h.At = now;
                        _ticketHints.Add(h);
                        _hintsAt = now;
                    }
                    // If more than one wait warning arrived, or no ticket was found, only the
                    // latest text is known. The next linked sample then marks every uncovered
                    // master ticket as waiting.
                    if (n > 1 || ticket == null) _waitMarkAll = true;
                    bool favorable = p.WarnText.Contains("有利価格");
                    ev.Add(MonEvent.Make(Level.Info, "slave-wait-" + Name,
                        (favorable ? "有利価格を待っています" : "コピー待機") + (n > 1 ? " " + n + "件" : "") + "（" + SlaveWho + "）",
                        p.WarnText + more + (favorable ? "\n有利価格待ちの設定どおりの動きです。価格が届けばコピーします（届かないままマスターが決済すれば、コピーしません）。" : "")));
                } else {
                    BrokerCause bc = BrokerCause.Classify(p.WarnText);
                    if (IsCloseMarketClosed(p.WarnText)) {
                        CloseWaitEvent(ev, p.WarnText);
                    } else if (bc != null) {
                        ev.Add(CauseEvent(bc, p, n));
                    } else {
                        ev.Add(MonEvent.Make(Level.Warn, "slave-warn-" + Name, "スレーブEAの警告" + (n > 1 ? " " + n + "件" : "") + "（" + Who + "）",
                            (p.WarnText.Length > 0 ? p.WarnText : "内容は分かりません（EAが内容を送らない版です）") + more + "\nEA 起動からの警告 " + p.CntWarn + " 件"));
                    }
                    // Any batch of more than one warning also triggers the mark-all, because the
                    // earlier texts are lost.
                    if (n > 1) _waitMarkAll = true;
                    if (p.WarnText.Contains("恒久失敗としてスキップ")) {
                        string ticket = TicketAfter(p.WarnText, "チケット ");
                        if (ticket != null) {
                            var h = MakeHint(ticket, false, p.WarnText);
                            h.At = now;
                            _ticketHints.Add(h);
                            _hintsAt = now;
                        }
                    }
                }
            }
            _lastWarn = p.CntWarn;

            if (_lastErr >= 0 && p.CntError > _lastErr) {
                BrokerCause bc = BrokerCause.Classify(p.LastError);
                if (IsCloseMarketClosed(p.LastError)) {
                    CloseWaitEvent(ev, p.LastError);
                } else if (bc != null) {
                    ev.Add(CauseEvent(bc, p, p.CntError - _lastErr));
                } else {
                    ev.Add(MonEvent.Make(Level.Critical, "slave-error-" + Name, "スレーブでエラー（" + Who + "）", p.LastError));
                }
            }
            _lastErr = p.CntError;
            if (_lastSelfStall >= 0 && p.CntSelfStall > _lastSelfStall) {
                ev.Add(MonEvent.Make(Level.Warn, "slave-selfstall-" + Name, "スレーブ端末の処理停止（" + Who + "）",
                    "スレーブのMT4/5が3秒以上止まった回数が EA 起動から " + p.CntSelfStall + " 回になりました。VPSの負荷や同居EAを確認してください。"));
            }
            _lastSelfStall = p.CntSelfStall;
            foreach (var s in p.Skips) {
                if (s.Key.Length > 0) _skippedMaster[s.Key] = now;
            }

            int missing = p.MasterPos - p.SlavePos;
            HashSet<string> master = MasterOpen;
            var manual = new List<SlaveCloseNote>();
            // Per-ticket matching needs the master's open tickets, a complete slave list and a
            // linkable record. Otherwise the counts are compared.
            bool linked = master != null && p.PositionsComplete && p.Linkable;
            if (linked) {
                var copied = new HashSet<string>();
                foreach (ShmPosition q in p.Positions) {
                    if (q.MasterTicket.Length > 0 && q.MasterTicket != "0") copied.Add(q.MasterTicket);
                }
                // Master tickets uncopied at the first linked sample go into _beforeWatch and are
                // never counted as missing.
                if (!_baselineTaken) {
                    _baselineTaken = true;
                    foreach (string t in master) {
                        if (!copied.Contains(t) && !_skippedMaster.ContainsKey(t)) _beforeWatch[t] = now;
                    }
                }
                if (_ticketHints.Count > 0) {
                    List<TicketHint> keep = null;
                    foreach (TicketHint h in _ticketHints) {
                        bool already;
                        string t = ResolveHint(h, master, copied, out already);
                        if (t != null) {
                            if (h.Wait) { _waitingMaster[t] = now; _waitDirty = true; }
                            else _skippedMaster[t] = now;
                        } else if (!MasterHasPrefix(master, h.Prefix)) {
                            // A hint whose prefix matches no master ticket yet is kept for
                            // HintKeepSec, since the master list may lag behind the slave's
                            // warning.
                            if ((now - h.At).TotalSeconds < HintKeepSec) {
                                if (keep == null) keep = new List<TicketHint>();
                                keep.Add(h);
                            }
                        } else if (h.Wait && !already) {
                            // An ambiguous wait hint falls back to marking all, unless one
                            // candidate is already waiting.
                            _waitMarkAll = true;
                        }
                    }
                    _ticketHints.Clear();
                    if (keep != null) _ticketHints.AddRange(keep);
                }
                if (_waitMarkAll) {
                    _waitMarkAll = false;
                    foreach (string t in master) {
                        if (!copied.Contains(t) && !_skippedMaster.ContainsKey(t) && !_closedByMaster.ContainsKey(t)) {
                            _waitingMaster[t] = now;
                            _waitDirty = true;
                        }
                    }
                }
                // Recounted per ticket. Skipped, waiting, pre-existing and explained slave-first
                // closes do not count as missing.
                missing = 0;
                foreach (string t in master) {
                    if (copied.Contains(t) || _skippedMaster.ContainsKey(t) || _waitingMaster.ContainsKey(t) || _beforeWatch.ContainsKey(t)) continue;
                    SlaveCloseNote cn;
                    if (_closedByMaster.TryGetValue(t, out cn)) {
                        if (cn.Expected) continue;
                        manual.Add(cn);
                    }
                    missing++;
                }
                // Close notes are refreshed while the master still holds the ticket and dropped
                // ForgetSec after it closes there.
                if (_closedByMaster.Count > 0) {
                    List<string> drop = null;
                    foreach (var kv in _closedByMaster) {
                        if (master.Contains(kv.Key)) {
                            kv.Value.Seen = now;
                        } else if ((now - kv.Value.Seen).TotalSeconds > ForgetSec) {
                            if (drop == null) drop = new List<string>();
                            drop.Add(kv.Key);
                        }
                    }
                    if (drop != null) {
                        foreach (string t in drop) { _closedByMaster.Remove(t); _closedDirty = true; }
                    }
                }
                Forget(_skippedMaster, master, now);
                if (Forget(_waitingMaster, master, now)) _waitDirty = true;
                Forget(_beforeWatch, master, now);
            } else {
                // When not linked, nothing is aged out, so each map is cleared once it passes 5000
                // entries.
                if (_skippedMaster.Count > 5000) _skippedMaster.Clear();
                if (_closedByMaster.Count > 5000) { _closedByMaster.Clear(); _closedDirty = true; }
                if (_waitingMaster.Count > 5000) { _waitingMaster.Clear(); _waitDirty = true; }
                if (_beforeWatch.Count > 5000) _beforeWatch.Clear();
                if (_ticketHints.Count > 0 && (now - _hintsAt).TotalSeconds > HintKeepSec) _ticketHints.Clear();
            }

            // The "behind" alert applies only while the slave is running normally (code 0) and
            // reports the master alive.
            if (WarnBehind && p.Code == 0 && p.MasterAlive && missing > 0) {
                if (!_behindSince.HasValue) _behindSince = now;
                if ((now - _behindSince.Value).TotalSeconds >= BehindSeconds && !_behindAlerted) {
                    _behindAlerted = true;
                    string title, body;
                    // When every missing position is a slave-side close, the alert names that
                    // instead of a copy lag.
                    if (linked && manual.Count > 0 && manual.Count == missing) {
                        title = "スレーブ側で先に決済（" + Who + "・" + missing + " 件）";
                        body = ManualCloseText(manual, missing) + "\n（" + BehindSeconds + " 秒以上この状態が続いています）";
                    } else if (linked) {
                        title = "コピーが追いついていない（" + SlaveWho + (manual.Count > 0 ? "・スレーブ側で決済 " + manual.Count + " 件" : "") + "）";
                        body = string.Format("コピーされていないマスターのポジションが {0} 件あり、{1} 秒以上続いています（見送り・有利価格待ち・スレーブの SL/TP での決済・監視を始める前からのものは数えていません）。", missing, BehindSeconds);
                        if (manual.Count > 0)
                            body = body + "\n" + ManualCloseText(manual, missing) + "\n残りの " + (missing - manual.Count) + " 件は、証拠金・エラー・スレーブの MT4/5 を確認してください。";
                        else
                            body += "証拠金・エラー・スレーブの MT4/5 を確認してください。";
                    } else {
                        title = "コピーが追いついていない（" + SlaveWho + "）";
                        body = string.Format("マスター {0} 件に対してスレーブ {1} 件の状態が {2} 秒以上続いています。見送り（フィルター・証拠金・有効期限）・スレーブ側での手動決済・エラーを確認してください。", p.MasterPos, p.SlavePos, BehindSeconds);
                    }
                    ev.Add(MonEvent.Make(Level.Warn, "slave-behind-" + Name, title, body));
                }
            } else {
                _behindSince = null;
                // The flag stays set until nothing is missing, so a brief change of code does not
                // cause a repeat alert while still behind.
                if (_behindAlerted && missing <= 0) _behindAlerted = false;
            }

            if (_closedDirty) {
                _closedDirty = false;
                // Readers get a copy, or null when empty. The live dictionaries are only touched
                // here.
                _closedView = _closedByMaster.Count > 0 ? new Dictionary<string, SlaveCloseNote>(_closedByMaster) : null;
            }
            if (_waitDirty) {
                _waitDirty = false;
                _waitView = _waitingMaster.Count > 0 ? new HashSet<string>(_waitingMaster.Keys) : null;
            }

            if (LossAlert > 0) {
                double total = p.Realized + p.Floating;
                if (total <= -LossAlert) {
                    if (!_lossAlerted) {
                        _lossAlerted = true;
                        ev.Add(MonEvent.Make(Level.Warn, "slave-loss-" + Name, "本日損益がしきい値以下（" + SlaveWho + "）",
                            string.Format("本日損益 {0:+#,0;-#,0;0}（確定 {1:+#,0;-#,0;0}／含み {2:+#,0;-#,0;0}）が、設定したしきい値 -{3:#,0} 以下になりました。",
                                total, p.Realized, p.Floating, LossAlert)));
                    }
                } else if (total > -LossAlert * 0.8) {
                    // Re-arms only above 80% of the threshold. With LossAlert 10000: alert at
                    // -10000, re-armed above -8000, so small swings around the line do not repeat
                    // it.
                    _lossAlerted = false;
                }
            } else {
                _lossAlerted = false;
            }
            return ev;
        }
        private SlaveView BuildView() {
            return new SlaveView {
                Name = Name, State = State, Lag = Lag, Info = Info, LastSeen = LastSeen,
                QuietOutOfHours = !WarnOutOfHours, AckKey = AckKeyNow,
                StaleNotified = _staleAlerted, ClosedByMaster = _closedView, MapReadNotified = _mapReadAlerted,
                WaitingMaster = _waitView
            };
        }
        private static string StateAdvice(int code) { switch (code) {
            case 1: return "スレーブがマスターの共有メモリを開けません。マスターEAが起動しているか、口座番号の設定を確認してください。";
            case 2: return "スレーブから見てマスターの更新が止まっています。この間コピーは安全のため停止します。";
            case 3: return "ターミナルの自動売買ボタンか、EAプロパティの自動売買許可がOFFです。";
            case 4: return "日次の許容損失に達したため、この EA のポジションを全部決済して、コピーを止めています。「日次上限の停止を確認中」のときは、止めたときのファイルを EA が読めるようになるまで、新規のコピーだけ止めています。";
            case 5: return "日次の目標利益に達したため、この EA のポジションを全部決済して、コピーを止めています。";
            case 6: return "パラメータの設定エラーで停止しています。EAのログを確認して設定を直し、再読み込みしてください。";
            case 7: return "注文フィルポリシーの設定が口座に合いません。設定を直して再読み込みしてください。";
            case 8: return "タイムフィルターの稼働時間外です（設定どおりなら正常）。";
            case 10: return "保有ポジションの損益（含み損益）が EA の設定の上限に届いたので、この EA のポジションを全部決済して、新規のコピーを止めています（止めている間にマスターが持っていた・建てたポジションは、再開してもコピーしません）。「含み損益の停止を確認中」のときは、止めたときのファイルを EA が読めるようになるまで、新規のコピーだけ止めています。";
        } return ""; }

        public SlaveView View() {
            // _view is null until the first Sample; a view is built on the spot then.
            var v = _view;
            if (v == null) v = BuildView();
            return v.WithAcked(_ackKey != null && _ackKey == v.AckKey);
        }
    }
}
