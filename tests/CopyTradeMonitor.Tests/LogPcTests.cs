using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class LogPcTests
    {
        /// <summary>
        /// The 32-character folder name of the fake terminal; event keys built from log rules
        /// contain it.
        /// </summary>
        const string Id = "0123456789ABCDEF0123456789ABCDEF";

        // <base>/<32 文字>/MQL5/Logs と <base>/<32 文字>/logs に今日のログ（UTF-16LE の BOM だけ）を作り、データフォルダを返す
        static string Terminal(string baseDir, string origin)
        {
            string dir = Path.Combine(baseDir, Id);
            foreach (string sub in new[] { Path.Combine(dir, "MQL5", "Logs"), Path.Combine(dir, "logs") })
            {
                Directory.CreateDirectory(sub);
                // Each file starts as only a UTF-16LE BOM, so lines appended later without a BOM
                // make a valid UTF-16 file.
                File.WriteAllBytes(Path.Combine(sub, DateTime.Now.ToString("yyyyMMdd") + ".log"), new byte[] { 0xFF, 0xFE });
            }
            // The origin text becomes the start of the terminal's label, followed by " (MQL5)" as
            // the discovery test shows.
            File.WriteAllText(Path.Combine(dir, "origin.txt"), origin, Encoding.Unicode);
            return dir;
        }

        static void Append(string dataDir, string sub, string source, string msg)
        {
            string path = Path.Combine(dataDir, sub, DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Line layout: "0", "0", the current time to the millisecond, the source, then the
            // message, separated by tabs. UnicodeEncoding(false, false) is little-endian with no
            // BOM.
            File.AppendAllText(path, "0\t0\t" + DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + source + "\t" + msg + "\r\n", new UnicodeEncoding(false, false));
        }

        static string EaLogs = Path.Combine("MQL5", "Logs");
        const string Slave = "CopySlave (EURUSD,M1)";

        [Fact]
        public void EaLogRulesRaiseEventsAndSlaveRulesQuietWhileItsStatusIsRead()
        {
            string data = null;
            // The callback runs inside the Engine constructor, before Start, so data is set by the
            // time lines are appended.
            using (var eng = new Engine("{\"slave_accounts\":[\"6501_11\"],\"stall_per_hour\":2}", b => data = Terminal(b, "XM MT5")).Start())
            {
                // Event keys for this terminal's EA log start with "log-<Id>/MQL5-" followed by
                // the rule name.
                string k = "log-" + Id + "/MQL5-";
                Append(data, EaLogs, Slave, "注文：スレーブチケット 100 <- マスターチケット 200 (EURUSD)");
                Append(data, EaLogs, Slave, "コピー見送り：スプレッドが広い");
                Append(data, EaLogs, Slave, "マスターからの更新が途絶");
                // Two stall lines reach stall_per_hour 2. That gives two Info "stall" events and
                // one Warn "stallburst".
                Append(data, EaLogs, Slave, "マスターからの更新が途絶");
                Append(data, EaLogs, Slave, "設定エラー：口座番号が違います");
                Append(data, EaLogs, Slave, "注文エラー RetCode: 10019");
                Assert.Equal(Level.Info, eng.WaitFor(k + "open").Level);
                Assert.Equal(Level.Info, eng.WaitFor(k + "skip").Level);
                Assert.Equal(Level.Warn, eng.WaitFor(k + "stallburst").Level);
                // The exact key filter is needed because the prefix "stall" also matches
                // "stallburst".
                Assert.Equal(2, eng.All(k + "stall").FindAll(e => e.Key == k + "stall" && e.Level == Level.Info).Count);
                // The config-error title carries the terminal label from origin.txt plus "
                // (MQL5)".
                Assert.Equal("設定エラー（XM MT5 (MQL5)）", eng.WaitFor(k + "config-設定エラー").Title);
                Assert.Equal(Level.Critical, eng.WaitFor(k + "crit-注文エラー").Level);

                using (var ea = EaStandIn.Slave("6501", "11"))
                {
                    ea.Text = t => Engine.SlaveText("6501", "5501", t, "0,正常", 0, "0,0,0,0,0,0,0");
                    // Waits until the slave's shared-memory status has been read as ok.
                    eng.Until(() => eng.Mon.GetSnapshot().Slaves.Exists(s => s.State == "ok"));
                    // Only after this wait, with the status still being read, are the next lines
                    // appended.
                    Thread.Sleep(5500);
                    Append(data, EaLogs, Slave, "コピー見送り：スプレッドが広い");
                    Append(data, EaLogs, "CopyMaster (EURUSD,M1)", "[Master] 送信停止を検知：5秒間");
                    Assert.Equal(Level.Warn, eng.WaitFor(k + "mstall").Level);
                    // The second skip line raises no new event while the slave status is read, but
                    // the master's send-stop line still raises mstall.
                    Assert.Single(eng.All(k + "skip"));
                }
            }
        }

        [Fact]
        public void BrokerConnectionLostIsTheCauseOfMasterAlerts()
        {
            string data = null;
            // Three master EAs with empty bodies, one per account; they are disposed in the
            // finally block even if the engine fails.
            var eas = new List<EaStandIn>();
            foreach (string a in new[] { "5601", "5602", "5603" })
            {
                var ea = EaStandIn.Master(a);
                ea.Text = t => Engine.MasterText(t);
                eas.Add(ea);
            }
            try
            {
                // With stale_seconds 2 and stale_hold_seconds 1, a frozen master raises a stale
                // alert within a few seconds.
                using (var eng = new Engine("{\"accounts\":[\"5601\",\"5602\",\"5603\"],\"stale_seconds\":2,\"stale_hold_seconds\":1}", b => data = Terminal(b, "XM MT5")).Start())
                {
                    eng.Until(() => eng.Mon.GetSnapshot().Overall == "ok");
                    // 先に切れていた：注意の本文に原因を足す
                    Append(data, "logs", "Network", "'5601': connection to Demo-Server lost");
                    // The disconnect line is already in the journal before 5601 freezes, so the
                    // stale alert text includes it as the cause.
                    Thread.Sleep(3000);
                    eas[0].Frozen = true;
                    Assert.Contains("業者のサーバーとの接続を失っています", eng.WaitFor("shm-stale-5601").Text);
                    // 注意のあとで切断が書かれた：接続切れの通知
                    eas[1].Frozen = true;
                    // Here 5602 goes stale first and the disconnect is written afterwards, which
                    // raises a separate Warn.
                    eng.WaitFor("shm-stale-5602");
                    Append(data, "logs", "Network", "'5602': connection to Demo-Server lost");
                    Assert.Equal(Level.Warn, eng.WaitFor("conn-lost-5602").Level);
                    // 回復のあとで切断と再接続が書かれた：原因をあとから知らせる
                    eas[2].Frozen = true;
                    // The stale time of 5603 is kept so that the journal lines written after
                    // recovery can be dated inside the outage.
                    DateTime at = eng.WaitFor("shm-stale-5603").At;
                    eas[2].Frozen = false;
                    eng.WaitFor("shm-recover-5603");
                    string path = Path.Combine(data, "logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
                    // The disconnect is dated at the stale time and the reconnect 6 seconds later;
                    // both are written only after recovery, so the cause is reported afterwards at
                    // level Ok.
                    File.AppendAllText(path, "0\t0\t" + at.ToString("HH:mm:ss.fff") + "\tNetwork\t'5603': connection to Demo-Server lost\r\n"
                        + "0\t0\t" + at.AddSeconds(6).ToString("HH:mm:ss.fff") + "\tNetwork\t'5603': authorized on Demo-Server through Access Point\r\n", new UnicodeEncoding(false, false));
                    Assert.Equal(Level.Ok, eng.WaitFor("conn-cause-5603").Level);
                }
            }
            finally { foreach (var ea in eas) ea.Dispose(); }
        }

        [Fact]
        public void DailySummaryListsMastersSlavesAndTodaysDifferences()
        {
            using (var master = EaStandIn.Master("5701"))
            using (var ea = EaStandIn.Slave("6701", "11"))
            {
                master.Text = t => Engine.MasterText(t);
                ea.Text = t => Engine.SlaveText("6701", "5701", t, "0,正常", 0, "0,0,0,0,0,0,0");
                // The summary time is set to the current minute only later, after a master
                // position and its copy exist.
                using (var eng = new Engine("{\"accounts\":[\"5701\"],\"slave_accounts\":[\"6701_11\"],\"daily_summary_time\":\"\"}").Start())
                {
                    eng.Until(() => eng.Mon.GetSnapshot().Overall == "ok");
                    // The master position appears first and the slave copy about 600 ms later, at
                    // 1.08510 against 1.08500, which is the −1 pip the summary must show.
                    Thread.Sleep(800);
                    master.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.10,1.08500,0,0,0,,2");
                    Thread.Sleep(600);
                    ea.Text = t => Engine.SlaveText("6701", "5701", t, "0,正常", 1, "1,0,0,0,0,0,0", "POSL,9001,BUY,EURUSD,0.10,1.08510,0,0,1,777");
                    eng.WaitFor("sopen-" + Engine.SlaveName("6701"));
                    // Setting the summary time to the current minute makes the summary due now.
                    eng.Mon.UpdateConfig(c => c.daily_summary_time = DateTime.Now.ToString("HH:mm"));
                    string text = eng.WaitFor("daily").Text;
                    Assert.Contains("口座 5701: 状態 正常／ポジション 1 件", text);
                    Assert.Contains("スレーブ（口座 6701 magic 11・MT5）: 正常", text);
                    Assert.Contains("マスター比（平均・スレーブ有利+）：EURUSD 建値 -1 pips（1 件）", text);
                }
            }
        }

        [Fact]
        public void DailyAliveMessageIsSent()
        {
            var sent = new List<string>();
            // The alive time starts at 23:59 and is moved to the current minute after start.
            using (var eng = new Engine("{\"discord_webhook\":\"http://127.0.0.1:9/none\",\"daily_alive_time\":\"23:59\"}"))
            {
                // Every send goes into the list and returns status 204, so the assertion reads the
                // message body instead of the network.
                eng.Mon.Notifier.SendHook = (url, body) => { lock (sent) sent.Add(body); return new KeyValuePair<int, string>(204, "OK(204)"); };
                eng.Start();
                Thread.Sleep(1500);
                eng.Mon.UpdateConfig(c => c.daily_alive_time = DateTime.Now.ToString("HH:mm"));
                MonEvent e = eng.WaitFor("alive-daily");
                Assert.StartsWith("監視中です", e.Title);
                eng.Until(() => { lock (sent) return sent.Exists(b => b.Contains(e.Title)); });
            }
        }

        static PcSample Procs(params string[] exes)
        {
            var s = new PcSample { At = DateTime.Now };
            // Process ids are 100, 101, ... in argument order, each with creation time 1.
            for (int i = 0; i < exes.Length; i++) s.Procs[100 + i] = new ProcRaw { Name = exes[i], Create = 1 };
            return s;
        }

        [Fact]
        public void MtProcessCountDropsAndComesBack()
        {
            using (var eng = new Engine("{}"))
            {
                // Two terminal64.exe processes at start set the count the later drop is measured
                // against.
                eng.Pc = Procs("terminal64.exe", "terminal64.exe", "chrome.exe");
                eng.Start();
                // The wait lets the monitor take its starting count before one process is removed.
                Thread.Sleep(5500);
                eng.Pc = Procs("terminal64.exe", "chrome.exe");
                MonEvent down = eng.WaitFor("proc-down", 1, 25);
                Assert.Equal(Level.Critical, down.Level);
                Assert.Contains("起動時 2 本あった MT4/5 が 1 本", down.Text);
                eng.Pc = Procs("terminal64.exe", "terminal64.exe");
                Assert.Equal(Level.Ok, eng.WaitFor("proc-recover").Level);
            }
        }

        [Fact]
        public void CpuAndMemoryHighForTheSetMinutesThenBackToNormal()
        {
            using (var eng = new Engine("{\"pc_cpu_minutes\":1,\"pc_mem_minutes\":1}"))
            {
                // 計測の時刻は 59 秒ずつ進める（1 分の窓を数秒で回す）。2 回目だけ CPU 95%・メモリ 95%
                int n = 0;
                long total = 0, busy = 0;
                DateTime t0 = DateTime.Now;
                // Each call advances the sample time by 59 s and the cumulative counters by 1000
                // ticks. Only call 2 is busy, with 950 of 1000 ticks (95%) and 50 of 1000 MB free
                // (95% used); every other call is 10% CPU and 10% memory.
                eng.Mon.PcRead = () =>
                {
                    n++;
                    bool high = n == 2;
                    total += 1000; busy += high ? 950 : 100;
                    return new PcSample { At = t0.AddSeconds(59 * n), Kernel = total, Idle = total - busy, MemTotalMB = 1000, MemAvailMB = high ? 50 : 900 };
                };
                eng.Start();
                Assert.Equal(Level.Warn, eng.WaitFor("pc-cpu-high").Level);
                // Memory: (1000 − 50) / 1000 = 95% average over the one-minute window.
                Assert.Contains("直近 1 分の平均 95%", eng.WaitFor("pc-mem-high").Text);
                Assert.Equal(Level.Ok, eng.WaitFor("pc-cpu-ok").Level);
                Assert.Equal(Level.Ok, eng.WaitFor("pc-mem-ok").Level);
            }
        }

        // MT4/5 の画面は出しっぱなし 1 分から（mt_window_notify_minutes・auto_minimize_mt_minutes の最小）
        [Fact]
        public void MtWindowsLeftOpenAreReportedOrMinimized()
        {
            using (var eng = new Engine("{\"mt_window_notify_minutes\":1,\"auto_minimize_mt\":true,\"auto_minimize_mt_minutes\":1}"))
            {
                // Window 11 is in the background and window 12 in the foreground. Only 11 is
                // expected to be minimized, while 12 is reported as left open.
                eng.Windows.Add(new MtWindow { Hwnd = 11, Pid = 201, Login = "5801", Platform = "MT5", Title = "5801: XM-Demo" });
                eng.Windows.Add(new MtWindow { Hwnd = 12, Pid = 202, Login = "5802", Platform = "MT5", Title = "5802: XM-Demo", Foreground = true });
                eng.Start();
                // The one-minute settings need real time, hence the 80-second limit.
                MonEvent min = eng.WaitFor("mt-automin-201:11", 1, 80);
                Assert.Contains("自動で最小化しました（MT5 5801）", min.Title);
                Assert.Equal(new IntPtr[] { (IntPtr)11 }, eng.Minimized.ToArray());
                MonEvent shown = eng.WaitFor("mt-window");
                Assert.Contains("MT5 5802", shown.Text);
                Assert.DoesNotContain("5801", shown.Text);
            }
        }

        // ディスクは 1 分おきに読む
        [Fact]
        public void LowDiskThenSpaceBackClearsOverallAndRepeatSuppression()
        {
            using (var master = EaStandIn.Master("5901"))
            using (var eng = new Engine("{\"accounts\":[\"5901\"],\"disk_warn_gb\":2,\"disk_crit_gb\":1,\"discord_webhook\":\"http://127.0.0.1:9/none\"}"))
            {
                master.Text = t => Engine.MasterText(t);
                eng.Mon.Notifier.SendHook = (url, body) => new KeyValuePair<int, string>(204, "OK(204)");
                const long GB = 1024L * 1024 * 1024;
                // C has 1.5 GB free, under the 2 GB warning but over the 1 GB critical level, so
                // it warns. D has 0.5 GB free, which is critical.
                eng.Disks.Add(new DiskSample { Root = "C:\\", Free = 3 * GB / 2, Total = 100 * GB });
                eng.Disks.Add(new DiskSample { Root = "D:\\", Free = GB / 2, Total = 100 * GB });
                eng.Start();
                Assert.Equal(Level.Warn, eng.WaitFor("pc-disk-low-C").Level);
                Assert.Equal(Level.Critical, eng.WaitFor("pc-disk-crit-D").Level);
                // Waits until the notifier holds back repeats of the critical D alert, so the
                // later assertion shows that recovery clears it.
                eng.Until(() => eng.Mon.Notifier.IsSuppressed("pc-disk-crit-D"));
                eng.Disks.Clear();
                eng.Disks.Add(new DiskSample { Root = "C:\\", Free = 10 * GB, Total = 100 * GB });
                eng.Disks.Add(new DiskSample { Root = "D:\\", Free = 10 * GB, Total = 100 * GB });
                eng.WaitFor("pc-disk-ok-C", 1, 80);
                Assert.Equal(Level.Ok, eng.WaitFor("pc-disk-ok-D").Level);
                // Once both disks recover, the overall state goes back to ok along with the
                // suppression.
                Assert.Equal("ok", eng.Mon.GetSnapshot().Overall);
                Assert.False(eng.Mon.Notifier.IsSuppressed("pc-disk-crit-D"));
            }
        }

        [Fact]
        public void ResumeAfterSleepOfHalfAMinuteOrMore()
        {
            using (var eng = new Engine("{}").Start())
            {
                // An immediate suspend and resume raises nothing.
                eng.Mon.OnSuspend();
                eng.Mon.OnResume();
                Assert.Null(eng.Find("power-resume"));
                eng.Mon.OnSuspend();
                // A sleep of more than 30 seconds makes the resume raise a Warn.
                Thread.Sleep(30500);
                eng.Mon.OnResume();
                Assert.Equal(Level.Warn, eng.WaitFor("power-resume").Level);
            }
        }

        [Fact]
        public void TerminalDataFoldersAreFoundAndNamedFromOrigin()
        {
            string b = Path.Combine(Path.GetTempPath(), "ctm-discover-" + Guid.NewGuid().ToString("N"));
            string portable = Path.Combine(b, "portable", "MT4 Titan");
            // "short" is not a 32-character name and is not expected among the results.
            Directory.CreateDirectory(Path.Combine(b, "short", "MQL5", "Logs"));
            Terminal(b, "XM MT5");
            string two = Path.Combine(b, "FEDCBA9876543210FEDCBA9876543210");
            Directory.CreateDirectory(Path.Combine(two, "MQL4", "Logs"));
            // This origin is written in UTF-8 without a BOM, unlike the UTF-16 one Terminal
            // writes; both are expected to be read.
            File.WriteAllText(Path.Combine(two, "origin.txt"), "Titan MT4", new UTF8Encoding(false));
            // The portable folder lies outside the base and is found only because its path is
            // passed to Discover.
            Directory.CreateDirectory(Path.Combine(portable, "MQL4", "Logs"));
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", b);
            try
            {
                List<TerminalInfo> found = TerminalDiscovery.Discover(new[] { portable });
                // The expected order is the Id folder, then the second 32-character folder, then
                // the portable one. The portable label is its folder name plus "［ポータブル］".
                Assert.Equal(new[] { "XM MT5 (MQL5)", "Titan MT4 (MQL4)", "MT4 Titan［ポータブル］ (MQL4)" }, found.ConvertAll(t => t.Label).ToArray());
                // The journal folder is the lowercase "logs" under the data folder, not
                // "MQL5/Logs".
                Assert.Equal(Path.Combine(b, Id, "logs"), found[0].JournalDir);
            }
            finally { Directory.Delete(b, true); }
        }
    }
}
