/*
 * Watches whole-PC CPU and memory load from periodic samples and raises warning and recovery
 * events. Each Update takes a PcSample of cumulative CPU times, memory totals and per-process
 * data. It resets history when samples are over a minute apart or go backwards, builds a fresh
 * PcView, then judges CPU over CpuMinutes and memory over MemMinutes. An alarm goes high at the
 * threshold, repeats hourly while high and clears only below the threshold minus Margin. Ack marks
 * current highs acknowledged, and SetMtNames replaces which processes count as terminals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace CopyTradeMonitor
{
    // ------------------------------------------------------------------
    // PC の CPU / メモリが高い状態の監視
    // ------------------------------------------------------------------

    public class PcUsageWatch
    {
        /// <summary>
        /// Thresholds are in percent and windows in minutes. Update and Judge read them on every
        /// call, so a change takes effect on the next sample.
        /// </summary>
        public int CpuPct = 90;
        public int CpuMinutes = 5;
        public int MemPct = 90;
        public int MemMinutes = 5;

        // 使用率内訳で自分自身だと分かるように名前を入れ替える行の PID
        public int SelfPid = CurrentPid;
        /// <summary>
        /// While an alarm stays high, a repeat event is sent every 60 minutes. Margin is the
        /// hysteresis: with CpuPct 90 the alarm clears only below 85.
        /// </summary>
        public const int RepeatMinutes = 60;
        public const int Margin = 5;

        /// <summary>
        /// Replaced by a new object on every Update; Ack changes its acknowledged flags in place.
        /// </summary>
        public PcView View;

        /// <summary>
        /// Previous sample, used for per-interval CPU deltas; cleared when the gap check fails.
        /// </summary>
        private PcSample _prev;

        // ターミナルとみなすプロセス名
        private readonly HashSet<string> _mtExe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {"terminal.exe", "terminal64.exe"};

        // ------------------------------------------------------------
        // ターミナルとみなすプロセス名を入れ替える（.exe がなければ補う）
        // ------------------------------------------------------------
        public void SetMtNames(IEnumerable<string> names)
        {
            // An empty or all-blank list leaves no process counted as a terminal. Example:
            // terminal64 becomes terminal64.exe, while Terminal.EXE is kept as is and still
            // matches, since case is ignored.
            _mtExe.Clear();
            foreach (var raw in names)
            {
                var e = (raw ?? "").Trim();
                if (e.Length > 0)
                    _mtExe.Add(e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e : e + ".exe");
            }
        }

        public bool IsMt(string exe)
        { return _mtExe.Contains(exe ?? ""); }

        // ------------------------------------------------------------
        // 高い状態のものを確認済みにする
        // ------------------------------------------------------------
        public void Ack()
        {
            // Only a resource that is high now is marked; the flag is cleared again when the alarm
            // goes high anew or recovers.
            if (_cpu.High) _cpu.Acked = true;
            if (_mem.High) _mem.Acked = true;
            var v = View;
            if (v != null) { v.CpuAcked = _cpu.Acked; v.MemAcked = _mem.Acked; }
        }

        // ------------------------------------------------------------
        public List<MonEvent> Update(PcSample s, Func<int, string, string> nameOf)
        {
            var ev = new List<MonEvent>();
            if (s == null) return ev;
            // Ensures Procs is never null for the loops below and for later use as _prev.
            if (s.Procs == null) s.Procs = new Dictionary<int, ProcRaw>();

            // 間隔が空いたら記録をリセットする
            {
                if (_prev != null)
                {
                    double gap = (s.At - _prev.At).TotalSeconds;
                    // A gap over 60 seconds, or a timestamp not later than the last, drops both
                    // histories and the previous sample. CPU readiness and the averages then
                    // restart from this sample.
                    if (gap > 60.0 || gap <= 0)
                    {
                        // 監視が止まっていた間の値とは比較しない
                        _ticks.Clear(); _snaps.Clear(); _prev = null;
                    }
                }
            }

            // Both counters are cumulative, so only their differences between two samples give a
            // percentage.
            long busy = s.Kernel + s.User - s.Idle;   // CPU が動いていた時間
            long total = s.Kernel + s.User;
            long used = Math.Max(0, s.MemTotalMB - s.MemAvailMB);
            // Example: 16384 MB total with 4096 MB available gives 75 percent. A zero total gives
            // 0 instead of dividing.
            double mem = s.MemTotalMB > 0 ? 100.0 * used / s.MemTotalMB : 0;

            var v = new PcView
            {
                Mem = mem, MemUsedMB = used, MemTotalMB = s.MemTotalMB,
                CpuPct = CpuPct, MemPct = MemPct,
                CpuMinutes = CpuMinutes, MemMinutes = MemMinutes
            };

            long dTotal = 0;
            if (_prev != null)
            {
                long prevBusy = _prev.Kernel + _prev.User - _prev.Idle;
                dTotal = total - (_prev.Kernel + _prev.User);
                if (dTotal > 0)
                {
                    // Example: busy grows by 300 and total by 1000 between samples, giving 30
                    // percent. A zero or negative total delta leaves CpuReady false.
                    v.Cpu = Clamp(100.0 * (busy - prevBusy) / dTotal);
                    v.CpuReady = true;
                }
            }

            // プロセス内訳
            bool have = v.CpuReady && _prev.Procs.Count > 0;
            // Per-process CPU is computed only when the whole-PC delta exists and the previous
            // sample had processes; otherwise only Name and MB are filled.
            foreach (var kv in s.Procs)
            {
                int pid = kv.Key;
                if (pid == 0) continue;
                // Working set bytes become whole megabytes by integer division, e.g. 1,572,864
                // bytes gives 1 MB.
                var u = new ProcUse { Name = kv.Value.Name, MB = kv.Value.Ws / 1048576L };
                if (have)
                {
                    long d = kv.Value.Cpu;
                    ProcRaw pr;
                    // A matching creation time shows the PID still belongs to the same process. A
                    // new or reused PID counts its whole cumulative CPU as the delta.
                    if (_prev.Procs.TryGetValue(pid, out pr) && pr.Create == kv.Value.Create)
                        d -= pr.Cpu;   // 同じプロセスなら前回からの増加分
                    u.Cpu = d > 0 ? Clamp(100.0 * d / dTotal) : 0;
                }
                v.Procs[pid] = u;
                // ターミナルと自分自身はひとまとめで集計しておく
                if (_mtExe.Contains(kv.Value.Name))
                {
                    // Every process whose name is in the terminal set is added, so MtCount counts
                    // processes, not distinct names.
                    v.MtCpu += u.Cpu; v.MtMB += u.MB; v.MtCount++;
                }
                if (pid == SelfPid)
                {
                    v.SelfCpu = u.Cpu;
                    v.SelfMB = u.MB;
                }
            }

            _ticks.Add(new Tick { At = s.At, Busy = busy, Total = total, Mem = mem });
            // Ticks are kept for the longer window plus one minute, e.g. 11 minutes for windows of
            // 5 and 10. This lets BaseTick find a tick just older than either window.
            int keep = Math.Max(CpuMinutes, MemMinutes) + 1;
            _ticks.RemoveAll(delegate (Tick t) { return (s.At - t.At).TotalMinutes > keep; });

            // Snapshots are taken at most once a minute and only when the sample has processes.
            // They hold a reference to the sample's dictionary.
            if (s.Procs.Count > 0 &&
                (_snaps.Count == 0 || (s.At - _snaps[_snaps.Count - 1].At).TotalSeconds >= 60))
                _snaps.Add(new Snap { At = s.At, Total = total, Procs = s.Procs });
            // Snapshots older than CpuMinutes plus two minutes are dropped; that is still long
            // enough for TopCpu to find one from before its window.
            _snaps.RemoveAll(delegate (Snap x) { return (s.At - x.At).TotalMinutes > CpuMinutes + 2; });

            // -------- 判定（CPU は PC 全体、メモリは記録の平均） --------
            {
                // CPU：直近 N 分の PC 全体の値
                Tick cb = BaseTick(s.At, CpuMinutes);
                // CPU is the counter change from the base tick to now, not a mean of per-sample
                // values. Until a tick is old enough, about CpuMinutes after a reset, no CPU
                // judgment is made.
                if (cb != null && total - cb.Total > 0)
                    Judge(_cpu, Clamp(100.0 * (busy - cb.Busy) / (total - cb.Total)), true, s, nameOf, ev);
                // メモリ：対象時間内の値の平均
                {
                    Tick mb = BaseTick(s.At, MemMinutes);
                    if (mb != null)
                    {
                        // Only ticks newer than the base tick count, including the current one,
                        // each with equal weight.
                        double sum = 0; int count = 0;
                        foreach (var x in _ticks)
                            if (x.At > mb.At) { sum += x.Mem; count++; }
                        if (count > 0) Judge(_mem, sum / count, false, s, nameOf, ev);
                    }
                }
            }

            v.CpuHigh = _cpu.High; v.CpuAcked = _cpu.Acked; v.CpuAvg = _cpu.Avg;
            v.MemHigh = _mem.High; v.MemAcked = _mem.Acked; v.MemAvg = _mem.Avg;
            // View and _prev are replaced last, so everything above compares against the prior
            // sample.
            View = v;
            _prev = s;
            return ev;
        }

        // 比較の基準にする記録（対象時間より少し前のもの）
        private Tick BaseTick(DateTime now, int minutes)
        {
            Tick pick = null;
            // The 2.5-second allowance lets a tick taken just after the window start still serve.
            // Ticks are in time order, so the loop stops at the first newer one; with 5 minutes at
            // 10:05:00 it picks the last tick at or before 10:00:02.5.
            var line = now.AddMinutes(-minutes).AddSeconds(2.5);
            foreach (var x in _ticks)
            {
                if (x.At > line) break;
                pick = x;
            }
            return pick;
        }

        private void Judge(Alarm a, double avg, bool cpu, PcSample s, Func<int, string, string> nameOf,
                           List<MonEvent> ev)
        {
            // Going high needs avg at or above the threshold and fires an event at once. Since is
            // set back by the window, so reported durations include the averaged period.
            int line = cpu ? CpuPct : MemPct;
            int win = cpu ? CpuMinutes : MemMinutes;
            a.Avg = avg;
            if (!a.High)
            {
                if (avg >= line)
                {
                    a.High = true; a.Acked = false;
                    a.Since = s.At.AddMinutes(-win); a.Last = s.At;
                    ev.Add(HighEvent(cpu, a, false, s, nameOf));
                }
                return;
            }
            // Example with MemPct 90 and Margin 5: an average of 87 keeps the alarm high, while
            // 84.9 clears it and sends the recovery event.
            if (avg < line - Margin)
            {
                a.High = false; a.Acked = false;
                ev.Add(OkEvent(cpu, a, s));
            }
            else if ((s.At - a.Last).TotalMinutes >= RepeatMinutes)
            {
                // Repeats are timed from the last event, so while the alarm stays high one fires
                // every RepeatMinutes.
                a.Last = s.At;
                ev.Add(HighEvent(cpu, a, true, s, nameOf));
            }
        }

        private string Head(bool cpu, double avg)
        {
            int line = cpu ? CpuPct : MemPct;
            int win = cpu ? CpuMinutes : MemMinutes;
            // The average is rounded to a whole percent, e.g. 91.6 shows as 92.
            return "直近 " + win + " 分の平均 " + avg.ToString("0") + "%（しきい値 " + line + "%）。";
        }

        private static string Used(PcSample s)
        {
            // Gb shows one decimal, so a 16384 MB total shows as 16.0 GB.
            return "使用中 " + Gb(s.MemTotalMB - s.MemAvailMB) + " / " + Gb(s.MemTotalMB) + " GB。";
        }

        private MonEvent HighEvent(bool cpu, Alarm a, bool repeat, PcSample s, Func<int, string, string> nameOf)
        {
            var msg = new StringBuilder(Head(cpu, a.Avg));
            if (!cpu) msg.Append(Used(s));
            // Only repeat events state how long the high state has lasted.
            if (repeat) msg.Append("高い状態が ").Append(Dur(s.At - a.Since)).Append(" 続いています。");
            string top = cpu ? TopCpu(s, nameOf) : TopMem(s, nameOf);
            if (top.Length > 0) msg.Append('\n').Append(cpu ? "使用率の高い順：" : "使用量の多い順：").Append(top);
            return MonEvent.Make(Level.Warn, cpu ? "pc-cpu-high" : "pc-mem-high",
                cpu ? "PC の CPU 使用率が高い状態が続いています" : "PC のメモリ使用率が高い状態が続いています",
                msg.ToString());
        }

        private MonEvent OkEvent(bool cpu, Alarm a, PcSample s)
        {
            return MonEvent.Make(Level.Ok, cpu ? "pc-cpu-ok" : "pc-mem-ok",
                cpu ? "PC の CPU 使用率が下がりました" : "PC のメモリ使用率が下がりました",
                Head(cpu, a.Avg) + (cpu ? "" : Used(s)) + "高い状態は約 " + Dur(s.At - a.Since) + " 続きました。");
        }

        // 対象時間より少し前のスナップショットとの差分から見る
        // （対象前に終了したプロセスは出さない）
        private string TopCpu(PcSample s, Func<int, string, string> nameOf)
        {
            Snap pick = null;
            // Takes the latest snapshot from about CpuMinutes ago, with 30 seconds of slack. If
            // none is that old but the oldest is at least 30 seconds old, that one is used;
            // failing both, the previous sample is the base.
            var line = s.At.AddMinutes(-CpuMinutes).AddSeconds(30);
            foreach (var x in _snaps)
            {
                if (x.At > line) break;
                pick = x;
            }
            if (pick == null && _snaps.Count > 0 && (s.At - _snaps[0].At).TotalSeconds >= 30)
                pick = _snaps[0];
            Dictionary<int, ProcRaw> before; long d;
            if (pick != null)
            {
                before = pick.Procs;
                d = s.Kernel + s.User - pick.Total;
            }
            else if (_prev != null)
            {
                before = _prev.Procs;
                d = s.Kernel + s.User - _prev.Kernel - _prev.User;
            }
            else return "";
            if (d <= 0 || before.Count == 0) return "";
            var val = new Dictionary<int, double>();
            foreach (var kv in s.Procs)
            {
                if (kv.Key == 0) continue;
                long cpu = kv.Value.Cpu;
                ProcRaw pr;
                if (before.TryGetValue(kv.Key, out pr) && pr.Create == kv.Value.Create)
                    cpu -= pr.Cpu;
                // A process absent from the base counts its whole cumulative CPU. The percent is
                // relative to the whole-PC delta d over the same span.
                if (cpu > 0) val[kv.Key] = 100.0 * cpu / d;
            }
            // Values of 10 percent or more show no decimal and smaller ones show one; entries
            // under 1 are dropped by Top.
            return Top(s, val, nameOf, x => (x >= 10 ? x.ToString("0") : x.ToString("0.0")) + "%", 1);
        }

        private string TopMem(PcSample s, Func<int, string, string> nameOf)
        {
            var val = new Dictionary<int, double>();
            foreach (var kv in s.Procs)
            {
                if (kv.Key == 0 || kv.Value.Ws <= 0) continue;
                // Memory is ranked by working set in megabytes; a zero or negative working set is
                // skipped.
                val[kv.Key] = kv.Value.Ws / 1048576.0;
            }
            return Top(s, val, nameOf, x => x.ToString("#,0") + "MB", 1);
        }

        private string Top(PcSample s, Dictionary<int, double> val, Func<int, string, string> nameOf,
                           Func<double, string> fmt, double min)
        {
            var agg = new Dictionary<string, double>();
            foreach (var kv in val)
            {
                ProcRaw r;
                if (!s.Procs.TryGetValue(kv.Key, out r)) continue;
                string nm;
                // This process gets a fixed label, and terminals take their name from nameOf when
                // it is given. Others use PcUsage.FriendlyName, and an empty name drops the entry.
                if (kv.Key == SelfPid) nm = "この監視エージェント";
                else if (_mtExe.Contains(r.Name) && nameOf != null) nm = nameOf(kv.Key, r.Name);
                else nm = PcUsage.FriendlyName(r.Name);
                if (string.IsNullOrEmpty(nm)) continue;
                double g;
                agg.TryGetValue(nm, out g);
                // Entries with the same label are summed, so several processes sharing a name form
                // one line.
                agg[nm] = g + kv.Value;
            }
            var list = new List<KeyValuePair<string, double>>(agg);
            list.Sort(delegate (KeyValuePair<string, double> x, KeyValuePair<string, double> y)
            { return y.Value.CompareTo(x.Value); });
            var parts = new List<string>();
            foreach (var kv in list)
            {
                // At most three entries are listed, largest first, each at least min. The
                // descending sort lets the loop stop at the first small value.
                if (parts.Count >= 3 || kv.Value < min) break;
                // No space is added after a label ending in a full-width closing parenthesis.
                parts.Add(kv.Key + (kv.Key.EndsWith("）") ? "" : " ") + fmt(kv.Value));
            }
            return string.Join("、", parts.ToArray());
        }

        private static double Clamp(double x) { return x < 0 ? 0 : (x > 100 ? 100 : x); }
        private static string Gb(long mb) { return (mb / 1024.0).ToString("0.0"); }
        private static string Dur(TimeSpan t)
        {
            // Durations round to whole minutes with a floor of 1. Example: 125 minutes gives 2 時間
            // 5 分, and 120 gives 2 時間.
            int m = (int)Math.Round(t.TotalMinutes);
            if (m < 1) m = 1;
            return m >= 60 ? (m / 60) + " 時間" + (m % 60 > 0 ? " " + (m % 60) + " 分" : "") : m + " 分";
        }

        // ---------------- 内部状態 ----------------
        private class Tick
        {
            /// <summary>
            /// One sample's cumulative busy and total counters and its memory percent.
            /// </summary>
            public DateTime At;
            public long Busy, Total;
            public double Mem;
        }
        private class Snap
        {
            /// <summary>
            /// One sample's process table and total counter, kept so TopCpu can take deltas.
            /// </summary>
            public DateTime At;
            public long Total;
            public Dictionary<int, ProcRaw> Procs;
        }
        private class Alarm
        {
            /// <summary>
            /// Per-resource alarm state: the high and acknowledged flags, when the high period is
            /// taken to start, when the last event fired, and the latest average.
            /// </summary>
            public bool High, Acked;
            public DateTime Since, Last;
            public double Avg;
        }

        private readonly List<Tick> _ticks = new List<Tick>();
        private readonly List<Snap> _snaps = new List<Snap>();
        private readonly Alarm _cpu = new Alarm(), _mem = new Alarm();

        /// <summary>
        /// The process's own PID is read once and becomes the default for SelfPid.
        /// </summary>
        private static readonly int CurrentPid = GetCurrentPid();
        private static int GetCurrentPid()
        {
            using (var p = Process.GetCurrentProcess()) return p.Id;
        }
    }
}
