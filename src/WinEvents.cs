/*
 * Reads startup and shutdown records from the Windows System event log and works out, when
 * monitoring starts again, how the previous run ended and how long nothing was watched. It also
 * builds the notification texts for that restart, for the daily "still running" message, for
 * waking from sleep and for stopping. Read fills plain WinEvent records and BootTime estimates
 * when Windows started. PrevRun.Analyze combines the stored AliveRecord, that boot time, a
 * ShutdownInfo and a crash file name into one classified result. AliveReport.Restart turns that
 * result, plus a StatusCount taken from a Snapshot, into a MonEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CopyTradeMonitor
{
    // ==================== 監視は動いていなかった間のことが分かる ====================
    // 監視エージェントは、止まっている時（監視していない時）は何も記録できません。そこで Windows のイベントログから後追いで読みます。
    //  ・System: 6008（前回は異常な終了のあと起動）／6006（正常なシャットダウン）／6005（イベントログの開始）／1074（電源操作を行ったプロセス）
    //           ／Kernel-General: 12・13（起動・シャットダウン）／Kernel-Power: 41（前回は正常に終了しないままシステムが再起動されました）
    //  ※中身の文言は絶対に真似をしない（Microsoft の著作物）。イベントID・プロバイダー・ファイル名などの事実だけを使う。
    public static class WinEvents
    {
        /// <summary>
        /// Composite format string whose {0} is filled by Read with a UTC timestamp. The comparison
        /// is written &amp;gt;= because the query is XML. The four Select elements inside one Query
        /// return the union of their matches, all no older than that timestamp.
        /// </summary>
        private const string Query =
            "<QueryList>" +
            "<Query Id=\"0\" Path=\"System\">" +
            // 起動・シャットダウンの開始（プロバイダー・EventID で直接絞る）
            "<Select Path=\"System\">*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=12 or EventID=13) and TimeCreated[@SystemTime&gt;='{0}']]]</Select>" +
            // 誰が（何のプロセスが）シャットダウンを要求したか
            "<Select Path=\"System\">*[System[Provider[@Name='User32'] and (EventID=1074) and TimeCreated[@SystemTime&gt;='{0}']]]</Select>" +
            // 正常なシャットダウン・イベントログの開始・予期せぬ停止
            "<Select Path=\"System\">*[System[Provider[@Name='EventLog'] and (EventID=6005 or EventID=6006 or EventID=6008) and TimeCreated[@SystemTime&gt;='{0}']]]</Select>" +
            // 再起動前に、正常な終了を記録する機会を得られませんでした（電源断・強制リセット）
            "<Select Path=\"System\">*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and TimeCreated[@SystemTime&gt;='{0}']]]</Select>" +
            "</Query></QueryList>";

        // いつから動いているか（Windows の起動時刻）
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
        /// <summary>
        /// Subtracts the milliseconds since boot from the local clock. For example, a tick count of
        /// 7,200,000 gives a time two hours before now. If the native call throws, it returns
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime BootTime()
        {
            try { return DateTime.Now.AddMilliseconds(-(double)GetTickCount64()); } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// On success it returns the list and leaves error as an empty string. On any exception it
        /// returns null, with the exception type and message in error, so callers must check for
        /// null before using the result.
        /// </summary>
        public static List<WinEvent> Read(DateTime from, out string error)
        {
            error = "";
            var list = new List<WinEvent>();
            try
            {
                // The UTC conversion and invariant culture make the timestamp match the event
                // log's SystemTime form: millisecond precision and a trailing Z, whatever the PC's
                // locale.
                string q = string.Format(Query, from.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                    CultureInfo.InvariantCulture));
                // The path argument is null because the XML query names the System log itself. A
                // null session reads the local machine.
                var eq = new EventLogQuery(null, PathType.LogName, q);
                using (var reader = new EventLogReader(eq))
                {
                    // Reading stops after 300 records, and records past that count are not
                    // returned.
                    for (int i = 0; i < 300; i++)
                    {
                        EventRecord rec = reader.ReadEvent();
                        if (rec == null) break;
                        // Each record is disposed as soon as its fields have been copied into a
                        // WinEvent.
                        using (rec)
                        {
                            // A missing provider name becomes an empty string, and a missing
                            // creation time becomes DateTime.MinValue.
                            var e = new WinEvent { Id = rec.Id, Provider = rec.ProviderName ?? "", At = rec.TimeCreated ?? DateTime.MinValue };
                            var props = new List<string>();
                            // Property values become invariant-culture strings, and null values
                            // become empty strings. If enumeration throws partway, Props keeps the
                            // values gathered before the failure.
                            try { foreach (var p in rec.Properties) props.Add(p.Value == null ? "" : Convert.ToString(p.Value, CultureInfo.InvariantCulture)); }
                            catch { }
                            e.Props = props.ToArray();
                            list.Add(e);
                        }
                    }
                }
            }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return null; }
            return list;
        }
    }

    // ==================== 前回の状態（前回の記録とイベントログから読む） ====================
    // 起きる可能性のある状態（決めた順に当てはめる）：Windows の予期せぬ停止／Windows の再起動／Windows のサインアウト（PC の電源は入って使える）／
    //  電源断又は強制リセット（Windows が再起動したと見える）／監視エージェントの異常終了／
    //  正常な終了／正常に終了していない（プロセスの終了を見たが、エラーの記録は無い）
    public class PrevRun
    {
        /// <summary>
        /// The default "none" means there is nothing to report. It stays so when Analyze returns
        /// early.
        /// </summary>
        public string Kind = "none";          // none / normal / unexpected / session / reboot / reboot-unknown / crash / killed
        public Level Level;
        public string Title = "";
        public string Reason = "";
        public string Short = "";             // 一覧の「前回の終了」に出す短い文
        /// <summary>
        /// From is when monitoring stopped; To is the start of the current run.
        /// </summary>
        public DateTime From, To;

        // prev は初回起動の時や、前回の記録を読めなかった時に null で来る
        public static PrevRun Analyze(AliveRecord prev, DateTime start, DateTime? bootAt, ShutdownInfo win, string crashFile)
        {
            // To is always the current start. Both early returns leave Kind as "none".
            var p = new PrevRun { To = start };
            if (prev == null) return p;                                // 初回起動（記録は無い）
            // The last alive time falls back to the start time of the previous run. When neither
            // gives a value, nothing is reported.
            DateTime? last = AliveRecord.P(prev.last) ?? AliveRecord.P(prev.started);
            if (!last.HasValue) return p;

            DateTime? ended = AliveRecord.P(prev.ended);
            // The recorded end time is used only when an end reason was stored and that time
            // parses. Otherwise the last alive time is the end.
            p.From = (prev.end.Length > 0 && ended.HasValue) ? ended.Value : last.Value;
            if (p.From > start) p.From = start;                        // 時計が進んだまま戻った時も未来にしない

            // A 30-second margin is allowed. With a last alive time of 10:00:00, a boot at
            // 10:00:20 does not count as a reboot, but a boot at 10:05:00 does. The ShutdownInfo
            // can also assert a reboot on its own.
            bool rebooted = (bootAt.HasValue && bootAt.Value > last.Value.AddSeconds(30)) || (win != null && win.Rebooted);
            string when = p.From.ToString("MM/dd HH:mm");

            // The checks run in a fixed order and each returns: normal end, unexpected stop with
            // reboot, session end, reboot, crash file, then the "killed" fallback.
            if (prev.end == "normal") { p.Kind = "normal"; p.Short = "前回の終了：" + when + "（正常）"; return p; }

            string why = (win != null ? win.Reason() : "");
            // An unexpected-stop flag without a reboot does not match here and falls through to
            // the later checks.
            if (win != null && win.Unexpected && rebooted)
            {
                p.Kind = "unexpected"; p.Level = Level.Critical;
                p.Title = "Windows が予期せず停止していました"; p.Reason = why;
                p.Short = "前回の終了：" + when + " ごろ（Windows が予期せず停止）";
                return p;
            }
            if (prev.end == "session")
            {
                // A session end counts as a Windows shutdown when a reboot was seen or when the
                // stored end_why is "shutdown". Otherwise it is treated as a sign-out.
                bool shut = (prev.end_why == "shutdown");
                if (rebooted || shut)
                {
                    string kindWord = (win != null && win.Planned) ? win.KindWord : "再起動";
                    p.Kind = "reboot"; p.Level = Level.Warn;
                    p.Title = (rebooted ? "Windows の" + kindWord : "Windows の終了") + "のあと、監視を再開しました";
                    // The event log reason is preferred; the stored end_note is used only when
                    // that reason is empty.
                    p.Reason = (why.Length > 0 ? why : prev.end_note);
                    p.Short = "前回の終了：" + when + "（" + (p.Reason.Length > 0 ? p.Reason : "Windows の" + (rebooted ? kindWord : "終了")) + "）";
                }
                else
                {
                    p.Kind = "session"; p.Level = Level.Warn;
                    p.Title = "Windows のサインアウトのあと、監視を再開しました";
                    p.Short = "前回の終了：" + when + "（Windows のサインアウト）";
                }
                return p;
            }
            // Windows が再起動していたなら、監視エージェントの停止ではなく Windows の再起動として扱う
            if (rebooted)
            {
                // Only a planned reboot has a known cause. Otherwise the level is raised to
                // Critical.
                if (win != null && win.Planned)
                {
                    p.Kind = "reboot"; p.Level = Level.Warn;
                    p.Title = "Windows の" + win.KindWord + "のあと、監視を再開しました";
                    p.Reason = why;
                    p.Short = "前回の終了：" + when + " ごろ（" + why + "）";
                }
                else
                {
                    p.Kind = "reboot-unknown"; p.Level = Level.Critical;
                    p.Title = "Windows が再起動していました";
                    // The reason text separates "the log could not be read" (win is null, or Read
                    // is false) from "the log was read but showed no planned shutdown".
                    p.Reason = (win == null || !win.Read) ? "分かりません（Windows のイベントログを読めませんでした）" : "分かりません（電源断・強制リセットなどの可能性があります）";
                    p.Short = "前回の終了：" + when + " ごろ（Windows が再起動）";
                }
                return p;
            }
            // A crash file name is checked only after every Windows cause has been ruled out.
            if (!String.IsNullOrEmpty(crashFile))
            {
                p.Kind = "crash"; p.Level = Level.Critical;
                p.Title = "監視エージェントが異常終了していました";
                p.Reason = "監視エージェントの内部のエラー（記録\\" + crashFile + "）";
                p.Short = "前回の終了：" + when + " ごろ（異常終了）";
                return p;
            }
            p.Kind = "killed"; p.Level = Level.Critical;
            p.Title = "監視エージェントが正常に終了していませんでした";
            p.Reason = "タスクマネージャーなどで強制終了されたか、異常終了した可能性があります";
            p.Short = "前回の終了：" + when + " ごろ（正常に終了していません）";
            return p;
        }

        /// <summary>
        /// True for every classified outcome except "none" and "normal".
        /// </summary>
        public bool NeedsReport { get { return Kind != "none" && Kind != "normal"; } }
    }

    // マスター・スレーブの数と、そのうち動いているもの・止まっているものを数える
    public class StatusCount
    {
        public int Masters, MastersOk, Slaves, SlavesOk;
        public List<string> StoppedMasters = new List<string>();
        public List<KeyValuePair<string, string>> StoppedSlaves = new List<KeyValuePair<string, string>>();   // ログイン＋magic

        public static StatusCount From(Snapshot s)
        {
            var c = new StatusCount();
            // A null snapshot yields all-zero counts, so Line reports that no accounts are being
            // watched yet.
            if (s == null) return c;
            foreach (var m in s.Shm) { c.Masters++; if (m.State == "ok") c.MastersOk++; else c.StoppedMasters.Add(m.Account); }
            foreach (var sl in s.Slaves)
            {
                c.Slaves++;
                if (sl.State == "ok") { c.SlavesOk++; continue; }
                string login, magic;
                // Login and magic come from Info when it has a login. Otherwise they are parsed
                // from the name after the prefix: "12345_678" gives 12345 and 678; "12345_678_9"
                // gives 12345 and 678_9; "12345" gives an empty magic.
                if (sl.Info != null && sl.Info.Login.Length > 0) { login = sl.Info.Login; magic = sl.Info.Magic; }
                else
                {
                    string rest = sl.Name ?? ""; if (rest.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)) rest = rest.Substring(ShmDiscovery.SlavePrefix.Length);
                    int us = rest.IndexOf('_'); login = (us < 0 ? rest : rest.Substring(0, us)); magic = (us < 0 ? "" : rest.Substring(us + 1));
                }
                c.StoppedSlaves.Add(new KeyValuePair<string, string>(login, magic));
            }
            return c;
        }
        /// <summary>
        /// Also true when nothing is found, since 0 equals 0. Check None first where that matters.
        /// </summary>
        public bool AllOk { get { return MastersOk == Masters && SlavesOk == Slaves; } }
        public bool None { get { return Masters + Slaves == 0; } }
        public string Line()
        {
            if (Masters + Slaves == 0) return "監視している口座はまだありません（MT4/5 と EA が動いていれば、数秒で自動的に見つけます）";
            var sb = new System.Text.StringBuilder();
            sb.Append("マスター ").Append(MastersOk).Append('/').Append(Masters).Append("・スレーブ ").Append(SlavesOk).Append('/').Append(Slaves).Append(" が動いています");
            // 止まっている口座は、止まっている事実として書く
            var ng = new List<string>();
            // Stopped masters are listed first, then stopped slaves.
            foreach (string a in StoppedMasters) ng.Add("マスター 口座 " + a);
            {
                // Slaves are grouped by login in first-seen order, and repeated or empty magic
                // values are dropped. For example, (111,5), (111,5), (111,7), (222,"") gives "111
                // magic 5・7" and "222".
                var magics = new Dictionary<string, List<string>>();
                var order = new List<string>();
                foreach (var k in StoppedSlaves)
                {
                    List<string> ml;
                    if (!magics.TryGetValue(k.Key, out ml)) { ml = new List<string>(); magics[k.Key] = ml; order.Add(k.Key); }
                    if (k.Value.Length > 0 && !ml.Contains(k.Value)) ml.Add(k.Value);
                }
                foreach (string login in order)
                {
                    List<string> ml = magics[login];
                    ng.Add("スレーブ 口座 " + login + (ml.Count > 0 ? " magic " + String.Join("・", ml.ToArray()) : ""));
                }
                if (ng.Count > 0)
                {
                    // At most six entries are shown. With nine stopped entries, six are listed
                    // followed by " ほか 3 件".
                    var shown = (ng.Count > 6 ? ng.GetRange(0, 6) : ng);
                    sb.Append("（止まっている：").Append(String.Join("、", shown.ToArray()));
                    if (ng.Count > 6) sb.Append(" ほか ").Append(ng.Count - 6).Append(" 件");
                    sb.Append('）');
                }
                return sb.ToString();
            }
        }
    }

    public static class AliveReport
    {
        /// <summary>
        /// These three keys tell apart the kinds of MonEvent this class builds.
        /// </summary>
        public const string RestartKey = "restart-report";      // 再起動・クラッシュの報告
        public const string DailyKey = "alive-daily";           // 監視中であることの日次通知
        public const string ResumeKey = "power-resume";         // スリープからの復帰

        // 監視は動いていなかった間のことを、後から読む（何も通知できないので、次に動いた時に知る）
        public static MonEvent Restart(PrevRun p, StatusCount now, bool autostarted)
        {
            var lines = new List<string>();
            // The summary lines are joined with newlines. The gap runs from From to To, which
            // Analyze keeps from going negative.
            lines.Add("監視していなかった時間：" + AliveWords.Range(p.From, p.To) + "（約 " + AliveWords.Dur(p.To - p.From) + "）");
            if (p.Reason.Length > 0) lines.Add("理由：" + p.Reason);
            lines.Add("いま：" + now.Line());
            if (autostarted) lines.Add("監視エージェントは、Windows のサインインで自動で起動しました。");
            var ev = MonEvent.Make(p.Level, RestartKey, p.Title, String.Join("\n", lines.ToArray()));
            // The advice depends on the current state: no accounts, all running, or some stopped.
            // The hint about sending logs is added only for crash and killed outcomes.
            ev.AdviceText = (now.None ? "MT4/5 と EA が動いていれば、数秒で自動的に見つけて監視を始めます。" : (now.AllOk ? "MT4/5 と EA は動いています。" : "止まっている MT4/5 を起動し、EA がチャートに乗っているかを確かめてください。"))
                + "監視していなかった間の取引は、MT4/5 の「口座履歴」で確かめてください。"
                + (p.Kind == "crash" || p.Kind == "killed" ? "続くときは「記録」フォルダの monitor_*.log と crash_*.txt を開発者に送ってください。" : "");
            return ev;
        }

        public static MonEvent Daily(StatusCount now, string overall, bool paused, DateTime runSince, string version)
        {
            // Paused takes priority over the overall status. Any status other than ok, warn or
            // critical is shown as "master not detected".
            string head = paused ? "監視を止めています（監視エージェントは動いています）" : ("監視中です（" + (overall == "ok" ? "すべて正常" : overall == "warn" ? "注意あり" : overall == "critical" ? "異常あり" : "マスター未検出") + "）");
            var lines = new List<string>();
            lines.Add(now.Line());
            lines.Add("監視エージェント v" + version + "（" + runSince.ToString("MM/dd HH:mm") + " から動いています）");
            return MonEvent.Make(Level.Info, DailyKey, head, String.Join("\n", lines.ToArray()));
        }

        // スリープからの復帰
        public static MonEvent Resume(DateTime from, DateTime to)
        {
            // Always a Warn-level event, with the duration taken as to minus from.
            return MonEvent.Make(Level.Warn, ResumeKey, "スリープから復帰しました（約 " + AliveWords.Dur(to - from) + "）",
                AliveWords.Range(from, to) + " の間、PC がスリープしていました。この間は MT4/5 も EA も止まっていて、コピーも監視もしていませんでした。");
        }

        // 停止の理由（Windows の操作に限る）
        public static string StopText(string session, ShutdownInfo win, bool autoStartOn)
        {
            // A null session gives a generic message, and "logoff" gives the sign-out text. Any
            // other value is treated as a shutdown or restart.
            if (session == null) return "コピートレードEA監視エージェントが停止しました。";
            var sb = new System.Text.StringBuilder();
            if (session == "logoff") sb.Append("Windows のサインアウトのため、コピートレードEA監視エージェントが停止しました（MT4/5 も止まります）。");
            else
            {
                string why = (win != null ? win.Reason() : "");
                // The ShutdownInfo kind word is used only when the shutdown was planned. Otherwise
                // a generic "shutdown or restart" wording is used.
                string kind = (win != null && win.Planned) ? win.KindWord : "終了（シャットダウン・再起動）";
                sb.Append("Windows の").Append(kind).Append("のため、コピートレードEA監視エージェントが停止しました");
                if (why.Length > 0) sb.Append("（").Append(why).Append('）');
                sb.Append('。');
            }
            // The closing sentence depends on whether auto-start at sign-in is enabled.
            sb.Append(autoStartOn ? "Windows にサインインすると、監視エージェントも自動で起動し、止まっていた時間を知らせます。" : "Windows が起動したら、監視エージェントを起動してください（「その他の設定」で自動で起動するようにできます）。");
            return sb.ToString();
        }
    }

    // MT4/5 の接続状態の変化
    public class ConnEvent
    {
        /// <summary>
        /// Holds data only. Its string fields start empty, so readers need no null checks.
        /// </summary>
        public bool Lost, Closed;
        public int Term;
        public DateTime At;
        public string Login = "", Server = "", Reason = "", Raw = "";
    }

    /// <summary>
    /// Like ConnEvent, holds fields only. Its strings default to empty, and BackAt defaults to
    /// null.
    /// </summary>
    public class ConnState
    {
        public bool Lost;
        public DateTime LostAt, LastLostAt;
        public bool LostAtStartup;
        public DateTime? BackAt;
        public bool Closed;
        public DateTime ClosedAt;
        public string Login = "", Reason = "", Server = "", Raw = "", Terminal = "";
    }
}
