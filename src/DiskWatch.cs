/*
 * Tracks free space on fixed drives and produces warning, critical, repeat and recovery
 * notifications. Read turns paths into one DiskSample per drive root. Update is called with fresh
 * samples and runs each drive through per-root state kept across calls; it returns the MonEvents
 * and rebuilds View for display. Ack marks every drive currently below normal as acknowledged
 * until that drive next enters, worsens or recovers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CopyTradeMonitor
{
    // 1ドライブぶんの読み取り値（バイト）
    public class DiskSample
    {
        public string Root;
        public long Free;
        public long Total;
    }

    // 表に出す1ドライブぶんの状態
    public class DiskView
    {
        public string Root;
        public double FreeGb;
        public double TotalGb;
        public int Level;
        public bool Acked;
        public string Name { get { return DiskWatch.NameOf(Root); } }
    }

    // ディスクの空きを見る判定
    // ・注意（warn）と異常（crit）の 2段。異常のしきい値は注意のしきい値を超えない（低いほうを使う）
    // ・通常へ戻るのは 注意のしきい値 + 余裕 0.5GB から（異常から注意へは 異常のしきい値 + 余裕）
    // ・同じ段が続くあいだは、注意は 6時間に 1回・異常は 60分に 1回だけ再掲
    public class DiskWatch
    {
        // 空き < 注意 から脱するには、注意のしきい値 + 余裕（GB）まで戻す（ぎりぎりをうろつき続けない）
        public const double MarginGb = 0.5;
        // 再掲の間隔（注意／異常）
        public const int WarnRepeatMinutes = 360;
        public const int CritRepeatMinutes = 60;
        const double GB = 1024.0 * 1024 * 1024;
        public double WarnGb = 2.0;
        public double CritGb = 1.0;

        // 直前の 1ドライブぶんの状態
        class St
        {
            public int Level;        // 0=通常 1=注意 2=異常
            public bool Acked;       // 画面で確認済みか
            public DateTime Since;   // この段に入った時刻（再掲の文に出す）
            public DateTime Last;    // 最後に通知を並べた時刻（再掲の起点）
        }

        // ドライブ（"C:\"）→ 状態
        readonly Dictionary<string, St> _st = new Dictionary<string, St>(StringComparer.OrdinalIgnoreCase);
        // いま認識しているドライブとその状態（表へ出すため）
        public List<DiskView> View = new List<DiskView>();

        // 画面で確認を押す＝見えている注意／異常をすべて確認済みにする
        public void Ack()
        {
            // Level-0 states keep their flag. View is replaced by new copies with Acked set
            // wherever Level is above 0.
            foreach (KeyValuePair<string, St> p in _st)
                if (p.Value.Level > 0) p.Value.Acked = true;
            if (View == null) return;
            List<DiskView> nv = new List<DiskView>();
            foreach (DiskView x in View) nv.Add(new DiskView { Root = x.Root, FreeGb = x.FreeGb, TotalGb = x.TotalGb, Level = x.Level, Acked = x.Level > 0 });
            View = nv;
        }

        // 読んだ空きを渡して判定し、通知を返す
        public List<MonEvent> Update(List<DiskSample> samples, DateTime now)
        {
            List<MonEvent> events = new List<MonEvent>();
            List<DiskView> nv = new List<DiskView>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the critical threshold at or below the warning one. With WarnGb 2 and CritGb
            // 3, a drive under 2 GB goes straight to critical.
            double lowCrit = Math.Min(CritGb, WarnGb);
            foreach (DiskSample s in samples ?? new List<DiskSample>())
            {
                if (s == null || string.IsNullOrEmpty(s.Root) || s.Total <= 0) continue;
                // 同じルートの2本目は捨てて1行に保つ
                if (!seen.Add(s.Root)) continue;
                // Negative free space counts as 0.
                double freeG = Math.Max(0, s.Free) / GB;
                double totalG = s.Total / GB;
                St st;
                if (!_st.TryGetValue(s.Root, out st)) { st = new St(); _st[s.Root] = st; }
                // With the defaults, 0.8 GB free is level 2, 1.5 GB is level 1 and 2 GB is level
                // 0.
                int lvl = freeG < lowCrit ? 2 : (freeG < WarnGb ? 1 : 0);
                // Leaving normal sets Since and Last and notifies at once.
                if (st.Level == 0)
                {
                    if (lvl > 0)
                    {
                        st.Level = lvl; st.Acked = false; st.Since = now; st.Last = now;
                        events.Add(LowEvent(s.Root, freeG, totalG, lvl, false, st, now));
                    }
                }
                else if (freeG >= WarnGb + MarginGb)
                {
                    // 回復（通常へ戻ったときだけ鳴らす）
                    events.Add(OkEvent(s.Root, freeG, st, now));
                    // Recovery needs WarnGb + MarginGb, which is 2.5 GB with the defaults. At 2.3
                    // GB a warning drive stays warning and reaches the repeat branch. Since is
                    // kept, and OkEvent has already used it.
                    st.Level = 0; st.Acked = false;
                }
                else if (lvl == 2 && st.Level == 1)
                {
                    // Escalation keeps Since from when warning began, so later durations cover the
                    // whole low period.
                    st.Level = 2; st.Acked = false; st.Last = now;
                    events.Add(LowEvent(s.Root, freeG, totalG, 2, false, st, now));
                }
                else if (st.Level == 2 && freeG >= lowCrit + MarginGb)
                {
                    // 異常から注意へ戻る（通知はしない）。再掲の起点はここから
                    st.Level = 1; st.Last = now;
                }
                else
                {
                    // Otherwise the level holds, and the notice repeats once span minutes have
                    // passed since Last.
                    int span = st.Level == 2 ? CritRepeatMinutes : WarnRepeatMinutes;
                    if ((now - st.Last).TotalMinutes >= span)
                    {
                        st.Last = now;
                        events.Add(LowEvent(s.Root, freeG, totalG, st.Level, true, st, now));
                    }
                }
                // Only drives in this call's samples appear in the new View.
                nv.Add(new DiskView { Root = s.Root, FreeGb = freeG, TotalGb = totalG, Level = st.Level, Acked = st.Acked });
            }
            View = nv;
            return events;
        }

        // "C:\" → "C:"（通知の文に使う名前）
        public static string NameOf(string root)
        {
            return (root ?? "").TrimEnd('\\', '/');
        }

        // "C:\" → "C"（通知のキーに使う頭文字）
        static string KeyOf(string root)
        {
            return NameOf(root).TrimEnd(':');
        }

        MonEvent LowEvent(string root, double free, double total, int level, bool repeat, St s, DateTime now)
        {
            string drv = NameOf(root);
            string head = level == 2 ? "ディスクの空きがほとんどありません（" + drv + " 残り " + Gb(free) + "）"
                : "ディスクの空きが少なくなっています（" + drv + " 残り " + Gb(free) + "）";
            string body = drv + " ドライブの空きが " + Gb(free) + " です（全体 " + Gb(total) + "・"
                + (level == 2 ? "異常" : "注意") + "のしきい値 "
                + Th(level == 2 ? Math.Min(CritGb, WarnGb) : WarnGb) + "）。";
            if (repeat) body += "少ない状態が " + AliveWords.Dur(now - s.Since) + " 続いています。";
            if (level == 2) body += "空きが無くなると、MT4/5 がログや取引の記録を書けなくなり、止まることがあります。";
            // Keys differ by tier and drive letter, such as pc-disk-low-C and pc-disk-crit-C.
            return MonEvent.Make(level == 2 ? Level.Critical : Level.Warn,
                (level == 2 ? "pc-disk-crit-" : "pc-disk-low-") + KeyOf(root), head, body);
        }

        MonEvent OkEvent(string root, double free, St s, DateTime now)
        {
            string drv = NameOf(root);
            string head = "ディスクの空きが戻りました（" + drv + " 残り " + Gb(free) + "）";
            return MonEvent.Make(Level.Ok, "pc-disk-ok-" + KeyOf(root), head, drv + " ドライブの空きが " + Gb(free) + " に戻りました（少なかったのは約 "
                + AliveWords.Dur(now - s.Since) + "）。");
        }

        public static string Gb(double gb)
        {
            // 123.4 gives "123 GB" and 5.26 gives "5.3 GB".
            return gb.ToString(gb >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " GB";
        }
        static string Th(double gb)
        {
            // 1.5 gives "1.5 GB" and 2 gives "2 GB".
            return gb.ToString("0.##", CultureInfo.InvariantCulture) + " GB";
        }

        // 指定のパスのドライブを読んで `DiskSample` にする（固定ドライブのみ）
        public static List<DiskSample> Read(IEnumerable<string> roots)
        {
            // Each root is read once. Drives that aren't fixed or ready, volumes labelled "Google
            // Drive", and drives that throw are left out. Free is AvailableFreeSpace, which counts
            // only space available to the current user.
            List<DiskSample> samples = new List<DiskSample>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in roots)
            {
                string r = RootOf(p);
                if (r == null || !seen.Add(r)) continue;
                try
                {
                    DriveInfo d = new DriveInfo(r);
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // Google Drive の仮想ドライブはボリューム名で外す
                    string label = "";
                    try { label = d.VolumeLabel ?? ""; } catch (Exception) { }
                    if (label.IndexOf("Google Drive", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    samples.Add(new DiskSample { Root = d.RootDirectory.FullName, Free = d.AvailableFreeSpace, Total = d.TotalSize });
                }
                catch (Exception) { }
            }
            return samples;
        }

        // パスのドライブ: "C:\"。UNC パスや読めないものは null
        public static string RootOf(string path)
        {
            try
            {
                // d:\data gives "D:\" and C:foo gives "C:\". UNC paths, relative paths and text
                // under two characters give null.
                string p = (path ?? "").Trim();
                if (p.Length < 2 || p.StartsWith(@"\\")) return null;
                string r = Path.GetPathRoot(p);
                if (string.IsNullOrEmpty(r) || r.Length < 2 || r[1] != ':') return null;
                return char.ToUpperInvariant(r[0]) + ":\\";
            }
            catch (Exception) { return null; }
        }
    }
}
