/*
 * Deletes old monitor records from one directory. Run lists every file, keeps the names Deletable
 * accepts, and sorts them with the oldest write first. It then deletes those older than keepDays.
 * If the folder still exceeds maxBytes, it deletes more of the oldest, but never one written
 * within RecentHours. Each deletion or failure is recorded in the Result without stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    /// 監視の記録を片づける。
    /// 対象は動作記録：monitor／notify／crash と、約定ごとの記録（trades）。
    /// 月単位の trades はしばらく置いておき、それより前のものを消す。
    public static class RecordCleanup
    {
        /// 月単位の置き場（trades_yyyymm.jsonl）を残す月数（今月を含む）。
        public const int TradesKeepMonths = 3;

        /// <summary>
        /// Each pattern must match the whole name, ignoring case; monitor names carry a day, notify
        /// names a month, and split trades names a month and a sequence number.
        /// </summary>
        static readonly Regex MonitorRe = new Regex(@"^monitor_(\d{8})\.log$", RegexOptions.IgnoreCase);
        static readonly Regex NotifyRe = new Regex(@"^notify_(\d{6})\.log$", RegexOptions.IgnoreCase);
        static readonly Regex CrashRe = new Regex(@"^crash_\d{8}_\d{6}\.txt$", RegexOptions.IgnoreCase);
        static readonly Regex TradesSplitRe = new Regex(@"^trades_\d{6}\.\d+\.jsonl$", RegexOptions.IgnoreCase);
        static readonly Regex TradesMonthRe = new Regex(@"^trades_(\d{6})\.jsonl$", RegexOptions.IgnoreCase);

        /// 容量の上限で消すときも、この時間内に書かれたものは残す。
        public static double RecentHours = 24;

        public class Result
        {
            public int Files;
            public long Bytes;
            public long TotalBefore, TotalAfter;
            public int ByDays, BySize;
            public List<string> Names = new List<string>();
            public List<string> Failed = new List<string>();
        }

        /// 消してよいか（今日・今月の記録は残す：書いているかもしれない）。
        public static bool Deletable(string name, DateTime now)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var ci = CultureInfo.InvariantCulture;
            Match m = MonitorRe.Match(name);
            // Today's monitor log and this month's notify log are kept; crash files and split
            // trades files can always go.
            if (m.Success) return m.Groups[1].Value != now.ToString("yyyyMMdd", ci);
            m = NotifyRe.Match(name);
            if (m.Success) return m.Groups[1].Value != now.ToString("yyyyMM", ci);
            if (CrashRe.IsMatch(name)) return true;
            if (TradesSplitRe.IsMatch(name)) return true;
            // 月単位のファイル：残す月数より前のものだけ
            m = TradesMonthRe.Match(name);
            if (m.Success)
            {
                DateTime f;
                // A name with an impossible month, such as 13, fails parsing and the file is kept.
                if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyyMM", ci, DateTimeStyles.None, out f)) return false;
                var monthStart = new DateTime(now.Year, now.Month, 1);
                // With TradesKeepMonths at 3 in May, the cutoff is March 1, so March, April and
                // May stay and February goes.
                return f < monthStart.AddMonths(-TradesKeepMonths + 1);
            }
            // Names matching no pattern are never deleted.
            return false;
        }

        /// 実行する。maxBytes が 0 のときは上限で消さない。
        public static Result Run(string dir, DateTime now, int keepDays, long maxBytes)
        {
            var r = new Result();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return r;
            FileInfo[] all;
            try { all = new DirectoryInfo(dir).GetFiles(); }
            catch (Exception ex) { r.Failed.Add("（一覧を読めません：" + ex.Message + "）"); return r; }
            long total = 0;
            // The total counts every file in the folder, not only candidates, so the size limit
            // applies to the whole folder.
            foreach (var f in all) total += f.Length;
            r.TotalBefore = total;
            var cand = new List<FileInfo>();
            foreach (var f in all) if (Deletable(f.Name, now)) cand.Add(f);
            cand.Sort((a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime)); // 古い順

            // 1) 保管日数よりも前
            var rest = new List<FileInfo>();
            // A keepDays of zero or less turns off deletion by age, and every candidate goes on to
            // the size pass.
            DateTime cutoff = now.AddDays(-keepDays);
            foreach (var f in cand)
            {
                if (keepDays > 0 && f.LastWriteTime < cutoff)
                {
                    // The total shrinks only when the delete succeeded.
                    if (Delete(f, r)) { total -= f.Length; r.ByDays++; }
                }
                else rest.Add(f);
            }
            // 2) それでも超えていれば、直近 24 時間より前のものから
            if (maxBytes > 0)
            {
                DateTime safeLine = now.AddHours(-RecentHours);
                foreach (var f in rest)
                {
                    if (total <= maxBytes) break;
                    // Since the list is oldest first, meeting one recent file means all the rest
                    // are recent too.
                    if (f.LastWriteTime >= safeLine) break; // 古い順なので、ここより新しいものは残す
                    if (Delete(f, r)) { total -= f.Length; r.BySize++; }
                }
            }
            r.TotalAfter = total;
            return r;
        }

        static bool Delete(FileInfo f, Result r)
        {
            // The length is read before deleting; on failure the name and message go to Failed and
            // false is returned.
            try { long b = f.Length; f.Delete(); r.Files++; r.Bytes += b; r.Names.Add(f.Name); return true; }
            catch (Exception ex) { r.Failed.Add(f.Name + "（" + ex.Message + "）"); return false; }
        }

        public static string Mb(long bytes)
        {
            // Under 1 MiB the size is shown in KB, rounded and at least 1, so 300 bytes gives 1
            // KB; larger sizes are shown in MB with one decimal, so 1572864 gives 1.5 MB.
            if (bytes <= 0) return "0 KB";
            if (bytes < 1024L * 1024L) return Math.Max(1, (long)Math.Round(bytes / 1024.0)).ToString(CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
