/*
 * Tracks, per configured entry, whether a matching slave shared-memory block is being seen, and
 * describes one slave for display. SlaveTarget.Matches maps shared-memory names to an entry, and
 * each call to Sample takes one presence flag. Sample moves State between ok, waiting and missing
 * and returns at most one MonEvent per call: a Critical one when the slave is first declared
 * missing, and an Ok one when it comes back. SlaveView maps State and the parsed SlaveInfo to
 * Japanese labels and severity strings.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 監視したい口座へのスレーブEA連携口。
    /// Entry が「口座_magic」のように magic を含んでいるときはその口座×magic、
    /// 口座だけのときはその口座のmagic違い全部を監視する。
    /// 通知の差出人は Entry から作る。
    /// </summary>
    public class SlaveTarget
    {
        public readonly string Entry;

        /// <summary>
        /// Becomes true on the first present sample and is not reset here; it decides whether
        /// HoldMissingUntil applies.
        /// </summary>
        private bool _seen;
        /// <summary>
        /// Start of the current run of absent samples; cleared by any present sample.
        /// </summary>
        private DateTime? _missSince;
        /// <summary>
        /// Set once the missing alert is raised, so later absent samples raise no duplicate and the
        /// next present sample raises one recovery event.
        /// </summary>
        private bool _alerted;
        public bool Acked;

        /// <summary>今の判定。ok / waiting / missing</summary>
        public string State = "waiting";

        /// <summary>通知に使う差出人。「口座 口座番号 magic magic番号」</summary>
        private string Who
        {
            get
            {
                if (!HasMagic) return "口座 " + Entry;
                // Every underscore becomes " magic ", so entry 12345_77 gives "口座 12345 magic 77".
                return "口座 " + Entry.Replace("_", " magic ");
            }
        }

        /// <summary>監視エントリに magic が入っているか</summary>
        public bool HasMagic { get { return Entry.IndexOf('_') >= 0; } }

        /// <summary>
        /// Seconds an entry must stay absent before it is declared missing.
        /// </summary>
        public int MissingHold = 10;

        /// <summary>一度も読めていない口座は、この時刻までは「スレーブ停止」に出さない</summary>
        public DateTime HoldMissingUntil = DateTime.MinValue;

        public SlaveTarget(string entry) { Entry = entry; }

        public static bool Matches(string entry, string shmName)
        {
            if (!shmName.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)) return false;
            string rest = shmName.Substring(ShmDiscovery.SlavePrefix.Length);
            if (rest == entry) return true;
            // An entry without magic also matches names that add a magic suffix: entry 12345
            // matches the rest 12345_77 but not 123456, while an entry with magic matches only
            // exactly.
            return entry.IndexOf('_') < 0 && rest.StartsWith(entry + "_", StringComparison.Ordinal);
        }

        public void Ack()
        {
            // The acknowledgement holds only while missing; calling this in any other state clears
            // it, and a present sample clears it too.
            Acked = State == "missing";
        }

        public List<MonEvent> Sample(bool present)
        {
            List<MonEvent> events = new List<MonEvent>();
            DateTime now = DateTime.Now;

            if (present)
            {
                _missSince = null;
                Acked = false;
                State = "ok";
                _seen = true;
                if (_alerted)
                {
                    _alerted = false;
                    events.Add(MonEvent.Make(Level.Ok, "slave-back-" + Entry, "スレーブ復帰（" + Who + "）",
                        Who + " がまた見つかりました。スレーブEAの稼働状況の更新が再開しています。"));
                }
                return events;
            }

            if (!_missSince.HasValue) _missSince = now;
            // Within the hold, e.g. absent for 4 of 10 seconds, an ok target drops to waiting and
            // no event is raised.
            if ((now - _missSince.Value).TotalSeconds < MissingHold)
            {
                if (State == "ok") State = "waiting";
                return events;
            }

            // HoldMissingUntil の猶予は、一度も読めていない（_seen==false）ときだけ使う。
            // 一度でも読めていた口座は、共有メモリが消えれば猶予なしで停止扱いにする
            if (!_seen && now < HoldMissingUntil) return events;

            State = "missing";
            if (!_alerted)
            {
                _alerted = true;
                events.Add(MonEvent.Make(Level.Critical, "slave-missing-" + Entry, "スレーブ停止（" + Who + "）",
                    string.Format("{0} が {1} 秒以上見つかりません。スレーブ側のMT4/5が終了しているか、スレーブEAが動いていません。",
                        Who, MissingHold)));
            }
            return events;
        }
    }

    /// <summary>
    /// 画面に出すスレーブ1口座分のまとめ。
    /// </summary>
    public class SlaveView
    {
        public string Name;          // 共有メモリの識別子
        public string State;         // ok / waiting / missing / stale / deinit / unknown
        public long Lag;
        public SlaveInfo Info;
        public DateTime? LastSeen;
        public bool Acked;
        internal string AckKey;

        public bool QuietOutOfHours;
        public bool StaleNotified;
        public bool MapReadNotified;
        public Dictionary<string, SlaveState.SlaveCloseNote> ClosedByMaster;
        public HashSet<string> WaitingMaster;

        /// <summary>Acked だけを差し替えたコピー</summary>
        internal SlaveView WithAcked(bool acked)
        {
            // MemberwiseClone is shallow, so Info, ClosedByMaster and WaitingMaster are shared
            // with the original; only Acked differs.
            SlaveView copy = (SlaveView)MemberwiseClone();
            copy.Acked = acked;
            return copy;
        }

        public string Label
        {
            get
            {
                // Falls back to the shared-memory name until an ID record has supplied a login.
                if (Info != null && Info.Login.Length > 0)
                    return "スレーブ " + Info.Login + " / magic " + Info.Magic + " (" + Info.Platform + ")";
                return Name;
            }
        }

        public string StateJp
        {
            get
            {
                switch (State)
                {
                    case "missing": return "スレーブ停止";
                    case "waiting": return "確認中";
                    case "stale": return "応答なし";
                    case "deinit": return "EA停止";
                    case "unknown": return "確認中";
                    default:
                        if (Info == null) return "-";
                        // Reached for ok and any unlisted State; a non-zero code, including the
                        // default -1, shows the slave's own state text.
                        return Info.Code != 0 ? Info.StateText : "正常";
                }
            }
        }

        public string Level
        {
            get
            {
                if (State == "missing") return "critical";
                // A stale slave is warn until StaleNotified is set, then critical; the
                // map-unreadable case below escalates the same way with MapReadNotified.
                if (State == "stale") return StaleNotified ? "critical" : "warn";
                if (State == "deinit") return "warn";
                if (State != "ok" || Info == null) return "unknown";
                // Code 8 counts as ok only when QuietOutOfHours is set; otherwise it falls through
                // to warn.
                if (Info.Code == 0 || (Info.Code == 8 && QuietOutOfHours))
                    return "ok";
                if (Info.MapUnreadable) return MapReadNotified ? "critical" : "warn";
                // Code 6 lands here only when its text does not mention the map, since that case
                // returned above.
                if (Info.Code == 6 || Info.Code == 7) return "critical";
                return "warn";
            }
        }
    }
}
