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
        public readonly Monitor Mon;
        public readonly string TerminalBase;
        public PcSample Pc;
        public List<MtWindow> Windows = new List<MtWindow>();
        public List<DiskSample> Disks = new List<DiskSample>();
        public List<WinEvent> WinEvents = new List<WinEvent>();
        public double Idle;
        public readonly List<IntPtr> Minimized = new List<IntPtr>();

        public static void Reset()
        {
            if (Directory.Exists(AppConfig.RecordDir)) Directory.Delete(AppConfig.RecordDir, true);
            foreach (string f in Directory.GetFiles(AppConfig.Dir, "config.json*")) File.Delete(f);
        }

        public Engine(string configJson, Action<string> prepareTerminals = null)
        {
            Reset();
            if (configJson != null) File.WriteAllText(AppConfig.Path, configJson);
            TerminalBase = Path.Combine(Path.GetTempPath(), "ctm-terminals-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TerminalBase);
            if (prepareTerminals != null) prepareTerminals(TerminalBase);
            Environment.SetEnvironmentVariable("MONITOR_INSTANCE", "test");
            Environment.SetEnvironmentVariable("MONITOR_START_HOLD", "0");
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", TerminalBase);
            Mon = new Monitor();
            Mon.PcRead = () => Pc;
            Mon.MtList = () => new List<MtWindow>(Windows);
            Mon.MtIdle = () => Idle;
            Mon.MtMinimize = h => { Minimized.Add(h); foreach (MtWindow w in Windows) if (w.Hwnd == h) w.Minimized = true; return true; };
            Mon.DiskRead = roots => new List<DiskSample>(Disks);
            Mon.WinEventsRead = since => new List<WinEvent>(WinEvents);
        }

        public Engine Start() { Mon.Start(); return this; }

        public MonEvent WaitFor(string keyStart, int seconds = 15)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                MonEvent e = Find(keyStart);
                if (e != null) return e;
                Thread.Sleep(100);
            }
            throw new Exception("イベント " + keyStart + " が来ません。来たもの: " + string.Join(", ", Mon.GetSnapshot().Events.ConvertAll(x => x.Key).ToArray()));
        }

        public MonEvent Find(string keyStart)
        {
            return Mon.GetSnapshot().Events.Find(x => x.Key != null && x.Key.StartsWith(keyStart, StringComparison.Ordinal));
        }

        public void Dispose()
        {
            Mon.Stop();
            try { Directory.Delete(TerminalBase, true); } catch (Exception) { }
        }

        /// <summary>マスターEAの本文</summary>
        public static string MasterText(long t, params string[] records)
        {
            return "TIME," + t + "|ACC,10000,0,0,USD|PLT,MT5|" + (records.Length == 0 ? "EMPTY" : string.Join("|", records)) + "|<END>";
        }
    }

    public class StartTest
    {
        [Fact]
        public void EngineStartsAndReportsNewMasterPosition()
        {
            using (var ea = EaStandIn.Master("5001"))
            {
                ea.Text = t => Engine.MasterText(t);
                using (var eng = new Engine("{\"accounts\":[\"5001\"]}").Start())
                {
                    eng.WaitFor("start");
                    Thread.Sleep(1000);
                    ea.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.10,1.08500,0,0,0,,3");
                    MonEvent e = eng.WaitFor("mopen-5001-777");
                    Assert.Contains("EURUSD", e.Title);
                }
            }
        }
    }
}
