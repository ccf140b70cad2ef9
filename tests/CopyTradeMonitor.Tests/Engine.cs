using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopyTradeMonitor.Tests
{
    /// <summary>Program.Main と同じ順で監視を起こす（config.json → new Monitor() → Start()）。Win32 の読み取りはフックで差し替える</summary>
    public class Engine : IDisposable
    {
        /// <summary>
        /// Monitor under test; Dispose stops it.
        /// </summary>
        public readonly Monitor Mon;
        public readonly string TerminalBase;
        /// <summary>
        /// Read through a lambda on each call, so assigning a new sample mid-test changes what the
        /// monitor sees on its next read.
        /// </summary>
        public PcSample Pc;
        public List<MtWindow> Windows = new List<MtWindow>();
        public List<DiskSample> Disks = new List<DiskSample>();
        public List<WinEvent> WinEvents = new List<WinEvent>();
        public double Idle;
        /// <summary>
        /// Collects every handle passed to the minimize hook, in call order.
        /// </summary>
        public readonly List<IntPtr> Minimized = new List<IntPtr>();

        public static void Reset()
        {
            // Deletes the whole record folder and every file matching config.json* in the config
            // folder, not just config.json itself.
            if (Directory.Exists(AppConfig.RecordDir)) Directory.Delete(AppConfig.RecordDir, true);
            foreach (string f in Directory.GetFiles(AppConfig.Dir, "config.json*")) File.Delete(f);
        }

        public Engine(string configJson, Action<string> prepareTerminals = null, bool fresh = true)
        {
            // Passing fresh=false keeps the earlier records and config, for example to start a
            // second engine over the files a first one left behind.
            if (fresh) Reset();
            // A null configJson leaves whatever config file is already there.
            if (configJson != null) File.WriteAllText(AppConfig.Path, configJson);
            // A new GUID per engine gives each test its own terminal folder, so log files from one
            // test never show up in another.
            TerminalBase = Path.Combine(Path.GetTempPath(), "ctm-terminals-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TerminalBase);
            if (prepareTerminals != null) prepareTerminals(TerminalBase);
            Environment.SetEnvironmentVariable("MONITOR_INSTANCE", "test");
            Environment.SetEnvironmentVariable("MONITOR_START_HOLD", "0");
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", TerminalBase);
            // The hooks below are assigned after construction but before Start, so monitoring
            // begins with them in place.
            Mon = new Monitor();
            Mon.PcRead = () => Pc;
            // Each call returns a new list, so the test can add or remove windows between reads;
            // the MtWindow objects themselves are shared.
            Mon.MtList = () => new List<MtWindow>(Windows);
            Mon.MtIdle = () => Idle;
            // Records the handle and marks the matching window minimized, so the next MtList read
            // reports it minimized. It always reports success.
            Mon.MtMinimize = h => { Minimized.Add(h); foreach (MtWindow w in Windows) if (w.Hwnd == h) w.Minimized = true; return true; };
            Mon.DiskRead = roots => new List<DiskSample>(Disks);
            Mon.WinEventsRead = since => new List<WinEvent>(WinEvents);
        }

        public Engine Start() { Mon.Start(); return this; }

        /// <summary>キーが keyStart で始まるイベントが count 件になるまで待ち、いちばん新しいものを返す</summary>
        public MonEvent WaitFor(string keyStart, int count = 1, int seconds = 15)
        {
            // Polls until enough matching events exist, then returns element 0, which the summary
            // calls the newest; the snapshot list is therefore taken to be newest first.
            Until(() => All(keyStart).Count >= count, seconds, "イベント " + keyStart);
            return All(keyStart)[0];
        }

        public List<MonEvent> All(string keyStart)
        {
            // The match is an ordinal prefix and events with a null key are skipped, so "stall"
            // also matches "stallburst".
            return Mon.GetSnapshot().Events.FindAll(x => x.Key != null && x.Key.StartsWith(keyStart, StringComparison.Ordinal));
        }

        public MonEvent Find(string keyStart)
        {
            List<MonEvent> all = All(keyStart);
            // Returns null when nothing matches instead of waiting or throwing.
            return all.Count > 0 ? all[0] : null;
        }

        public void Until(Func<bool> done, int seconds = 15, string what = "条件")
        {
            // Checks every 100 ms against the wall clock. On timeout the exception lists every
            // event key seen, to show what did happen.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > until)
                    throw new Exception(what + " になりません。来たイベント: " + string.Join(", ", Mon.GetSnapshot().Events.ConvertAll(x => x.Key).ToArray()));
                Thread.Sleep(100);
            }
        }

        // Mono の名前付き共有メモリは開いている読み手がいる間は名前が残るので、テストごとに別の口座番号を使う
        public static string SlaveName(string login) { return ShmDiscovery.SlavePrefix + login + "_11"; }

        /// <summary>スレーブEA（magic 11）の本文。lines は POSL・CLSL などの行</summary>
        public static string SlaveText(string login, string master, long t, string state, int masterPos, string cnt, params string[] lines)
        {
            // The POS field repeats the count of POSL lines twice, for example "POS,1,1" for one
            // copied position.
            int pos = Array.FindAll(lines, l => l.StartsWith("POSL,")).Length;
            // Example: login "6921", master "5921", masterPos 2 and one POSL line give
            // "...|MASTER,5921,1,2|POS,1,1|PL,0,0,0,0,USD|CNT,...|POSL,...|<END>".
            return "SLV,1|ID," + login + ",11,EURUSD,6.40,MT5,1|TIME," + t + "|STATE," + state + "|MASTER," + master + ",1," + masterPos + "|POS," + pos + "," + pos
                + "|PL,0,0,0,0,USD|CNT," + cnt + (lines.Length > 0 ? "|" + string.Join("|", lines) : "") + "|<END>";
        }

        public void Dispose()
        {
            // Stops the monitor before deleting the terminal folder; a failed delete is ignored.
            // Environment variables and the config file are left as they are.
            Mon.Stop();
            try { Directory.Delete(TerminalBase, true); } catch (Exception) { }
        }

        /// <summary>マスターEAの本文</summary>
        public static string MasterText(long t, params string[] records)
        {
            // With no records, the literal "EMPTY" is written in their place.
            return "TIME," + t + "|ACC,10000,0,0,USD|PLT,MT5|" + (records.Length == 0 ? "EMPTY" : string.Join("|", records)) + "|<END>";
        }
    }

    public class StartTest
    {
        [Fact]
        public void EngineStartsAndReportsNewMasterPosition()
        {
            using (var ea = EaStandIn.Master("5000"))
            {
                ea.Text = t => Engine.MasterText(t);
                using (var eng = new Engine("{\"accounts\":[\"5000\"]}").Start())
                {
                    eng.WaitFor("start");
                    // The first second shows an empty master, so the two positions that follow
                    // appear as changes.
                    Thread.Sleep(1000);
                    // The two records differ in their last field, 3 against 500, and only ticket
                    // 777 is expected to be reported as new.
                    ea.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.10,1.08500,0,0,0,,3", "778,SELL,EURUSD,0.10,1.08400,0,0,0,,500");
                    MonEvent e = eng.WaitFor("mopen-5000-777");
                    Assert.Contains("EURUSD", e.Title);
                    Assert.Null(eng.Find("mopen-5000-778"));   // 120 秒より古い建玉は新規と言わない
                }
            }
        }
    }
}
