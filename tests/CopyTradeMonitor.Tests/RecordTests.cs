/*
 * Covers what the agent keeps on disk and in the registry outside notifications. This includes the
 * daily monitor log, the alive record read at start to judge how the previous run ended, and age
 * and size cleanup of record files. It also covers config.json loading with its fallbacks and
 * normalizing, and the Run-key autostart entry. Tests reach these through AppConfig.RecordDir,
 * AppConfig.Path and static fields on Monitor and AutoStart. Each changed static is put back in
 * finally, since other tests share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class RecordTests
    {
        static string Today(string prefix) { return Path.Combine(AppConfig.RecordDir, prefix + DateTime.Now.ToString("yyyyMMdd") + ".log"); }

        [Fact]
        public void NonOkEventsGoToTheMonitorLog()
        {
            using (var eng = new Engine("{}").Start())
            {
                // Multi-line text is expected on a single log line, joined with " / ". The Ok
                // event is expected to be left out of the log.
                eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "x-warn", "記録される注意", "一行目\n二行目"), false);
                eng.Mon.AddEvent(MonEvent.Make(Level.Ok, "x-ok", "記録されない回復", ""), false);
            }
            string log = File.ReadAllText(Today("monitor_"));
            Assert.Contains("[Warn] 記録される注意: 一行目 / 二行目", log);
            Assert.DoesNotContain("記録されない回復", log);
        }

        [Fact]
        public void AliveRecordReportsHowThePreviousRunEnded()
        {
            int min = Monitor.ReportMinSeconds;
            Monitor.ReportMinSeconds = 0;
            try
            {
                // A plain start and dispose must leave end = normal in the alive record.
                using (var eng = new Engine("{}").Start()) { }
                Assert.Equal("normal", AliveFile.Read(AppConfig.RecordDir).end);
                // The next start is expected to read that normal end: its start text mentions the
                // previous run, and no restart-report comes within 2.5 s.
                using (var eng = new Engine(null, null, false).Start())
                {
                    Assert.Contains("前回：", eng.WaitFor("start").Text);
                    Thread.Sleep(2500);
                    Assert.Null(eng.Find("restart-report"));
                }

                // 前回は終わりを書けずに消えた：クラッシュの記録があれば異常終了、なければ強制終了
                DateTime last = DateTime.Now.AddMinutes(-10);
                AliveFile.Write(AppConfig.RecordDir, new AliveRecord { started = AliveRecord.T(last.AddHours(-1)), last = AliveRecord.T(last) });
                Program.WriteCrashFile(new InvalidOperationException("テストの例外"), "テストの例外の詳細");
                using (var eng = new Engine(null, null, false).Start())
                {
                    MonEvent e = eng.WaitFor("restart-report");
                    Assert.Equal(Level.Critical, e.Level);
                    Assert.Equal("監視エージェントが異常終了していました", e.Title);
                }
                // The crash file written by WriteCrashFile holds the detail text passed as its
                // second argument.
                Assert.Contains("テストの例外の詳細", File.ReadAllText(Directory.GetFiles(AppConfig.RecordDir, "crash_*.txt")[0]));
            }
            finally { Monitor.ReportMinSeconds = min; }
        }

        [Fact]
        public void PreviousRunKinds()
        {
            DateTime last = DateTime.Now.AddMinutes(-10), now = DateTime.Now;
            var gone = new AliveRecord { started = AliveRecord.T(last.AddHours(-1)), last = AliveRecord.T(last) };
            // With no Windows events after the last alive write and no crash file, the previous
            // run is judged as killed.
            Assert.Equal("killed", PrevRun.Analyze(gone, now, null, ShutdownInfo.From(new List<WinEvent>(), last), null).Kind);
            // A planned-shutdown event at last + 1 min and a boot event at last + 2 min give
            // reboot with the expected Reason text.
            var boot = new WinEvent { Id = 12, Provider = ShutdownInfo.KernelGeneral, At = last.AddMinutes(2) };
            var planned = new WinEvent { Id = 1074, Provider = ShutdownInfo.User32, At = last.AddMinutes(1),
                Props = new[] { @"C:\Windows\system32\shutdown.exe (PC)", "PC", "", "0x80020003", "再起動", "", @"PC\taro" } };
            PrevRun reboot = PrevRun.Analyze(gone, now, null, ShutdownInfo.From(new List<WinEvent> { planned, boot }, last), null);
            Assert.Equal("reboot", reboot.Kind);
            Assert.Equal("Windows Update による再起動", reboot.Reason);
            var power = new WinEvent { Id = 41, Provider = ShutdownInfo.KernelPower, At = last.AddMinutes(3) };
            // A boot event plus a KernelPower event with a crash file name gives unexpected. A
            // boot event alone gives reboot-unknown.
            Assert.Equal("unexpected", PrevRun.Analyze(gone, now, null, ShutdownInfo.From(new List<WinEvent> { boot, power }, last), "crash_x.txt").Kind);
            Assert.Equal("reboot-unknown", PrevRun.Analyze(gone, now, null, ShutdownInfo.From(new List<WinEvent> { boot }, last), null).Kind);
            // An end the run wrote for itself (end = session) gives session, even with no Windows
            // events.
            var signedOut = new AliveRecord { started = gone.started, last = gone.last, ended = gone.last, end = "session", end_why = "logoff" };
            Assert.Equal("session", PrevRun.Analyze(signedOut, now, null, ShutdownInfo.From(new List<WinEvent>(), last), null).Kind);
        }

        [Fact]
        public void OldRecordsAreDeletedByAgeAndBySize()
        {
            double first = Monitor.CleanupFirstSec;
            // Set to 0 so the record-cleanup event is expected right after Start; the old value is
            // restored in finally.
            Monitor.CleanupFirstSec = 0;
            try
            {
                using (var eng = new Engine("{\"record_keep_days\":30,\"record_max_mb\":50}"))
                {
                    Directory.CreateDirectory(AppConfig.RecordDir);
                    string old = Path.Combine(AppConfig.RecordDir, "monitor_20200101.log");
                    File.WriteAllText(old, "古い");
                    // Traced: old is 40 days old, past record_keep_days 30, so it goes by age.
                    // That leaves big at 60 MB, over record_max_mb 50; as the oldest file left (2
                    // days), it goes next. keep is one hour old and tiny, so it stays.
                    File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
                    string big = Path.Combine(AppConfig.RecordDir, "notify_202001.log");
                    using (var f = File.Create(big)) f.SetLength(60L * 1024 * 1024);
                    File.SetLastWriteTime(big, DateTime.Now.AddDays(-2));
                    string keep = Path.Combine(AppConfig.RecordDir, "notify_202002.log");
                    File.WriteAllText(keep, "残る");
                    File.SetLastWriteTime(keep, DateTime.Now.AddHours(-1));
                    eng.Start();
                    MonEvent e = eng.WaitFor("record-cleanup");
                    Assert.Equal(Level.Ok, e.Level);
                    Assert.Contains("30 日より前の 1 個", e.Text);
                    Assert.Contains("50 MB を超えていたので古い順に 1 個", e.Text);
                    Assert.False(File.Exists(old));
                    Assert.False(File.Exists(big));
                    Assert.True(File.Exists(keep));
                }
            }
            finally { Monitor.CleanupFirstSec = first; }
        }

        [Fact]
        public void ConfigDefaultsRoundTripRecoveryAndNormalizing()
        {
            Engine.Reset();
            // With no config file, Load writes one and returns defaults such as repeat_minutes 10.
            AppConfig fresh = AppConfig.Load();
            Assert.True(File.Exists(AppConfig.Path));
            Assert.Equal(10, fresh.repeat_minutes);

            fresh.accounts.Add("8001");
            fresh.nicknames["8001"] = "本番";
            fresh.pc_cpu_pct = 10;
            fresh.record_max_mb = 10;
            fresh.daily_summary_time = "7:5";
            // These values come back changed after Save and Load: pc_cpu_pct 10 as 90,
            // record_max_mb 10 as 50, and 7:5 padded to 07:05.
            Assert.True(fresh.Save());
            AppConfig back = AppConfig.Load();
            Assert.Equal("本番", back.nicknames["8001"]);
            Assert.Equal(90, back.pc_cpu_pct);
            Assert.Equal(50, back.record_max_mb);
            Assert.Equal("07:05", back.daily_summary_time);

            // With only config.json.tmp present, Load still returns its accounts and names that
            // file in LoadNote.
            File.Move(AppConfig.Path, AppConfig.Path + ".tmp");
            Assert.Equal(new[] { "8001" }, AppConfig.Load().accounts.ToArray());
            Assert.Contains("config.json.tmp", AppConfig.LoadNote);

            // The invalid time 25:99 is cleared to empty, and LoadIgnored holds exactly one entry
            // for it.
            File.WriteAllText(AppConfig.Path, "{\"accounts\":[\"8001\"],\"daily_summary_time\":\"25:99\"}");
            Assert.Equal("", AppConfig.Load().daily_summary_time);
            Assert.Single(AppConfig.LoadIgnored);
        }

        [Fact]
        public void BrokenConfigIsKeptAndWarnedAtStart()
        {
            // Truncated JSON loads as an empty accounts list, and one config.json.broken-* copy is
            // made at load. At Start, a Warn config-load event follows.
            using (var eng = new Engine("{\"accounts\":[\"8002\""))
            {
                Assert.Empty(eng.Mon.Config.accounts);
                Assert.Single(Directory.GetFiles(AppConfig.Dir, "config.json.broken-*"));
                eng.Start();
                Assert.Equal(Level.Warn, eng.WaitFor("config-load").Level);
            }

            // 原本を退避できないあいだは、読めない原本を上書きしない
            Engine.Reset();
            File.WriteAllText(AppConfig.Path, "{\"accounts\":[");
            var blocks = new List<string>();
            // Occupies the next ten possible backup names, one per second, with directories, so no
            // backup file can be created while the test runs.
            for (int i = 0; i < 10; i++) blocks.Add(AppConfig.Path + ".broken-" + DateTime.Now.AddSeconds(i).ToString("yyyyMMdd_HHmmss"));
            AppConfig cfg;
            try
            {
                foreach (string b in blocks) Directory.CreateDirectory(Path.Combine(b, "config.json"));
                cfg = AppConfig.Load();
                Assert.False(cfg.Save());
            }
            finally { foreach (string b in blocks) Directory.Delete(b, true); }
            Assert.Equal("{\"accounts\":[", File.ReadAllText(AppConfig.Path));
            // Once the blocking directories are gone, Save succeeds and exactly one backup holds
            // the original text.
            Assert.True(cfg.Save());
            Assert.Equal("{\"accounts\":[", File.ReadAllText(Assert.Single(Directory.GetFiles(AppConfig.Dir, "config.json.broken-*"))));
        }

        [Fact]
        public void StartWithWindowsRegistration()
        {
            // The key paths are static. They are pointed at a test subtree of HKCU, which is wiped
            // before and after, and restored in finally.
            string run = AutoStart.RunKeyPath, approved = AutoStart.ApprovedKeyPath;
            AutoStart.RunKeyPath = @"Software\CopyTradeMonitorTests\Run";
            AutoStart.ApprovedKeyPath = @"Software\CopyTradeMonitorTests\Approved";
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\CopyTradeMonitorTests", false);
                string dir = Path.Combine(Path.GetTempPath(), "ctm-auto");
                Directory.CreateDirectory(dir);
                // Two executables share one folder, so a registration made for older reads as
                // same-folder but not for exe.
                string exe = Path.Combine(dir, "CopyTradeMonitor_v2.45.exe"), older = Path.Combine(dir, "CopyTradeMonitor_v2.44.exe");
                File.WriteAllText(exe, ""); File.WriteAllText(older, "");
                string err, from;
                Assert.Equal("いまは自動で起動しません。", AutoStart.Describe(AutoStart.Read(exe)));

                Assert.True(AutoStart.Set(true, older, out err));
                AutoStart.Info i = AutoStart.Read(exe);
                // The entry is Registered and SameFolder but not On, because the Run entry points
                // at older.
                Assert.True(i.Registered && i.SameFolder && !i.On);
                // SwitchToThis repoints the entry at exe and reports the old file name in from.
                // The stored command is the quoted path followed by --autostart.
                Assert.True(AutoStart.SwitchToThis(exe, out from));
                Assert.Equal("CopyTradeMonitor_v2.44.exe", from);
                Assert.True(AutoStart.Read(exe).On);
                Assert.Equal("\"" + exe + "\" --autostart", Registry.CurrentUser.OpenSubKey(AutoStart.RunKeyPath).GetValue(AutoStart.ValueName));

                // Writing this binary value under the Approved key makes Describe mention Task
                // Manager; Set(true) then brings On back.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AutoStart.ApprovedKeyPath))
                    k.SetValue(AutoStart.ValueName, new byte[] { 3, 0, 0, 0 }, RegistryValueKind.Binary);
                Assert.Contains("タスクマネージャー", AutoStart.Describe(AutoStart.Read(exe)));
                Assert.True(AutoStart.Set(true, exe, out err));
                Assert.True(AutoStart.Read(exe).On);
                Assert.True(AutoStart.Set(false, exe, out err));
                // Set(false) removes the entry, so Read no longer sees it as registered.
                Assert.False(AutoStart.Read(exe).Registered);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\CopyTradeMonitorTests", false);
                AutoStart.RunKeyPath = run; AutoStart.ApprovedKeyPath = approved;
            }
        }
    }
}
