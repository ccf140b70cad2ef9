/*
 * Holds one point-in-time picture of the monitor and reduces it to a single overall status.
 * Overall checks the shared-memory views, slave views, process alert, PC CPU and memory flags,
 * disks and recent events. It keeps the highest level found and maps it to "ok", "unknown", "warn"
 * or "critical". RecoverSubject gives matching critical and recovery event keys a shared subject,
 * so a later recovery can cancel an earlier critical event. MonoClock supplies a millisecond count
 * from Stopwatch timestamps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    public static class MonoClock
    {
        /// <summary>
        /// Math.Max keeps the divisor at least 1 even if Stopwatch.Frequency is below 1000; with a
        /// 10,000,000 Hz frequency each millisecond is 10,000 ticks.
        /// </summary>
        static readonly long TicksPerMs = Math.Max(1, Stopwatch.Frequency / 1000);
        /// <summary>
        /// The value comes from the Stopwatch timestamp, not the wall clock, so only differences
        /// between two readings carry meaning.
        /// </summary>
        public static long Ms { get { return Stopwatch.GetTimestamp() / TicksPerMs; } }
    }
    public class ShmView
    {
        public string Account, State, Platform;
        public long Lag;
        public bool Acked;
        public int Positions;
        public double? Balance;
        public int LastError;
        public DateTime? LastOk;
        public List<ShmPosition> PosList = new List<ShmPosition>();
    }
    public class Snapshot
    {
        public DateTime Now, Started;
        public int ProcCount;
        public int? ProcBaseline;
        public bool ProcAlerted;
        public Dictionary<string, int> ProcDetail;
        public bool HasDiscord, HasMail, DiscordPaused;
        public PcView Pc;
        public bool Paused;
        public DateTime RunSince, AckAt;
        public List<string> Accounts, SlaveAccounts;

        // 全体 = 最も深刻な1件
        public string Overall
        {
            get
            {
                // Pausing overrides everything, including conditions that would otherwise be
                // critical.
                if (Paused) return "paused";
                // Levels 0 to 3 index the array on the return line, so "unknown" ranks above ok
                // but below warn.
                int level = 0;
                // up only ever raises the level, so the result is the maximum and the order of the
                // checks does not matter.
                Action<int> up = l => { if (l > level) level = l; };
                if (Shm.Count == 0) up(1);
                foreach (var v in Shm)
                    if (!v.Acked) up(v.State == "missing" || v.State == "dead" ? 3 : v.State == "stale" ? 2 : v.State == "ok" ? 0 : 1);
                foreach (var sl in Slaves)
                {
                    // 待機中は異常扱いしない
                    if (sl.Acked || sl.State == "waiting") continue;
                    // Any level not listed here counts as unknown (1).
                    up(sl.Level == "critical" ? 3 : sl.Level == "warn" ? 2 : sl.Level == "ok" ? 0 : 1);
                }
                if (ProcAlerted) up(3);
                if (Pc != null && ((Pc.CpuHigh && !Pc.CpuAcked) || (Pc.MemHigh && !Pc.MemAcked))) up(2);
                // A disk level of 2 maps to critical, and any other positive level maps to warn.
                if (Disks != null) foreach (var d in Disks) if (!d.Acked && d.Level > 0) up(d.Level == 2 ? 3 : 2);
                // 危機イベントは10分以内・確認前・同じ主題の回復がまだ無いものだけ赤にする
                var recovered = new Dictionary<string, DateTime>();
                // The first pass records, for each subject, the time of its latest Ok event.
                foreach (var e in Events)
                {
                    if (e.Level != Level.Ok) continue;
                    var s = RecoverSubject(e.Key);
                    DateTime prev;
                    if (s != null && (!recovered.TryGetValue(s, out prev) || e.At > prev)) recovered[s] = e.At;
                }
                foreach (var e in Events)
                {
                    if (e.Level != Level.Critical) continue;
                    // Only events younger than 600 seconds count; one from 9 min 59 s ago still
                    // turns the status red.
                    if ((Now - e.At).TotalSeconds >= 600) continue;
                    if (e.At <= AckAt) continue;   // 確認済は除外
                    string s = RecoverSubject(e.Key);
                    DateTime rt;
                    // For example, shm-dead-A at 10:00 and shm-recover-A at 10:02 share the
                    // subject "shm:A", so the critical event is skipped. A recovery at the exact
                    // same instant does not cancel it, because the comparison is strict.
                    if (s != null && recovered.TryGetValue(s, out rt) && rt > e.At) continue;
                    up(3);
                    // One qualifying event is enough for critical, so the scan stops here.
                    break;
                }
                return new[] { "ok", "unknown", "warn", "critical" }[level];
            }
        }

        // 危機キーと回復キーを突き合わせるための「主題」。該当しなければ null。
        public static string RecoverSubject(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (key == "proc-down" || key == "proc-recover") return "proc";
            string[] shmPrefixes = { "shm-missing-", "shm-dead-", "shm-stale-", "shm-recover-" };
            foreach (string o in shmPrefixes)
                if (key.StartsWith(o, StringComparison.Ordinal)) return "shm:" + key.Substring(o.Length);
            string[] targetPrefixes = { "slave-missing-", "slave-back-" };
            foreach (string o in targetPrefixes)
                if (key.StartsWith(o, StringComparison.Ordinal)) return "slave-target:" + key.Substring(o.Length);
            // 状態コードの異常（slave-state-名前-コード）と、その回復（slave-state-名前）を同じ主題にする
            int cut = key.LastIndexOf('-'), code;
            if (key.StartsWith("slave-state-", StringComparison.Ordinal) && cut > "slave-state-".Length && int.TryParse(key.Substring(cut + 1), out code))
                key = key.Substring(0, cut);
            string[] slavePrefixes = { "slave-stale-", "slave-recover-", "slave-error-", "slave-mapread-", "slave-state-", "slave-deinit-" };
            foreach (string o in slavePrefixes)
                if (key.StartsWith(o, StringComparison.Ordinal)) return "slave:" + key.Substring(o.Length);
            string[] diskPrefixes = { "pc-disk-low-", "pc-disk-crit-", "pc-disk-ok-" };
            foreach (string o in diskPrefixes)
                if (key.StartsWith(o, StringComparison.Ordinal)) return "disk:" + key.Substring(o.Length);
            // A key with no subject can never be cancelled by a recovery event.
            return null;
        }
        public List<ShmView> Shm = new List<ShmView>();
        public List<SlaveView> Slaves = new List<SlaveView>();
        public string SlaveDiscoveryError = "";
        public List<MonEvent> Events = new List<MonEvent>();
        public List<NotifyRecord> Notifications = new List<NotifyRecord>();
        public string DiscordFail = "";
        public List<MtWindow> MtWins = new List<MtWindow>();
        public List<DiskView> Disks = new List<DiskView>();
        public string PrevRun = "";
    }
}
