/*
 * Covers trade history and log comparison. The first test runs the engine against master and slave
 * EA shared memory and reads the monthly JSONL file it writes, keeping the last line per Id. The
 * other tests call TradeHistory and LogCompare directly on files in temporary folders: loading
 * three months with compaction and on-request older months, CSV price differences, and pairing of
 * master and slave terminal logs into delays and pip differences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class CopyHistoryTests
    {
        // ファイルの行を Id ごとに最後の 1 件へ（あとの行が新しい）
        static Dictionary<string, TradeRecord> Latest(string path)
        {
            // A missing file gives an empty dictionary. Blank lines are skipped, and a later line
            // with the same Id replaces the earlier one.
            var d = new Dictionary<string, TradeRecord>();
            if (!File.Exists(path)) return d;
            // FileShare.ReadWrite lets this read the file while the running monitor still has it
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var rd = new StreamReader(fs))
            {
                string line;
                while ((line = rd.ReadLine()) != null)
                    if (line.Length > 0) { var r = new JavaScriptSerializer().Deserialize<TradeRecord>(line); d[r.Id] = r; }
            }
            return d;
        }

        [Fact]
        public void EngineRecordsCopiedUncopiedAndClosedTrades()
        {
            // WarmupSec and UncopiedSec are static and shared by every test, so they are saved
            // here and put back in the finally block.
            double warm = TradeHistory.WarmupSec, unc = TradeHistory.UncopiedSec;
            // With no warmup and one second to count as uncopied, ticket 778, which has no POSL
            // line on the slave, becomes an uncopied record almost at once.
            TradeHistory.WarmupSec = 0; TradeHistory.UncopiedSec = 1;
            try
            {
                using (var master = EaStandIn.Master("5921"))
                using (var ea = EaStandIn.Slave("6921", "11"))
                {
                    string p777 = "777,BUY,EURUSD,0.10,1.08500,0,0,0,,2", p778 = "778,SELL,USDJPY,0.10,150.000,0,0,0,,2";
                    master.Text = t => Engine.MasterText(t, p777, p778);
                    // The last field of the POSL line, 777, ties slave ticket 9001 to master
                    // ticket 777. The master position count is 2.
                    ea.Text = t => Engine.SlaveText("6921", "5921", t, "0,正常", 2, "1,0,0,0,0,0,0", "POSL,9001,BUY,EURUSD,0.10,1.08510,0,0,1,777");
                    using (var eng = new Engine("{\"accounts\":[\"5921\"],\"slave_accounts\":[\"6921_11\"]}").Start())
                    {
                        string file = Path.Combine(AppConfig.RecordDir, "trades_" + DateTime.Now.ToString("yyyyMM") + ".jsonl");
                        Func<string, TradeRecord> kind = k => new List<TradeRecord>(Latest(file).Values).Find(r => r.Kind == k);
                        // The copy record can exist before its master fields are filled, so the
                        // wait also requires a non-empty MSymbol.
                        eng.Until(() => kind("copy") != null && kind("copy").MSymbol.Length > 0 && kind("uncopied") != null);
                        TradeRecord copy = kind("copy");
                        Assert.Equal("777", copy.MTicket);
                        Assert.Equal("9001", copy.STicket);
                        // The master price string "1.08500" is stored as the double 1.085.
                        Assert.Equal(1.085, copy.MPrice);
                        Assert.Equal("778", kind("uncopied").MTicket);

                        // One close time is shared by both close records, so master and slave
                        // report the same moment.
                        long ct = ShmReader.NowMqlLocal();
                        // Ticket 777 leaves the open list and comes back as a CLS record (close
                        // 1.08700, profit 20), while 778 stays open.
                        master.Text = t => Engine.MasterText(t, p778, "CLS,777,BUY,EURUSD,0.10,1.08500,1.08700," + ct + ",0,20,0,0");
                        // The slave now reports one master position and a CLSL line for 9001
                        // closed at 1.08690 with profit 18.
                        ea.Text = t => Engine.SlaveText("6921", "5921", t, "0,正常", 1, "1,1,0,0,0,0,0", "CLSL,9001,BUY,EURUSD,0.10,1.08510,1.08690," + ct + ",777,18,0,0");
                        eng.Until(() => !kind("copy").IsOpen && kind("copy").MClosePrice > 0);
                        copy = kind("copy");
                        Assert.Equal(1.0869, copy.SClosePrice, 6);
                        Assert.Equal(1.087, copy.MClosePrice, 6);
                        // Profit holds the slave's result (18) and MProfit the master's (20), each
                        // taken from its own close record.
                        Assert.Equal(18, copy.Profit);
                        Assert.Equal(20, copy.MProfit);
                        Assert.True(copy.ProfitExact);
                    }
                }
            }
            finally { TradeHistory.WarmupSec = warm; TradeHistory.UncopiedSec = unc; }
        }

        /// <summary>
        /// Builds one JSONL line for a copy record. Its open time is one hour before at; a closed
        /// record gets at as its close time, an open one an empty string.
        /// </summary>
        static string Line(string id, bool open, DateTime at)
        {
            var r = new TradeRecord { Id = id, Kind = "copy", IsOpen = open, MAccount = "5001", MTicket = id, STicket = "9" + id, SLogin = "6001", SMagic = "11",
                SOpenAt = TradeRecord.T(at.AddHours(-1)), SCloseAt = open ? "" : TradeRecord.T(at) };
            return new JavaScriptSerializer().Serialize(r) + "\r\n";
        }

        [Fact]
        public void LoadingReadsThreeMonthsCompactsAndOlderOnRequest()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ctm-history-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // month is the first day of the current month; the files below are written for
                // three months back, two months back and this month, with no file for last month.
                DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                Func<DateTime, string> file = m => Path.Combine(dir, "trades_" + m.ToString("yyyyMM") + ".jsonl");
                File.WriteAllText(file(month.AddMonths(-3)), Line("1", false, month.AddMonths(-3).AddDays(2)));
                File.WriteAllText(file(month.AddMonths(-2)), Line("2", false, month.AddMonths(-2).AddDays(2)));
                // Ids 3 and 4 open this month, then a later line closes 3, so the file has three
                // lines for two trades.
                File.WriteAllText(file(month), Line("3", true, DateTime.Now) + Line("4", true, DateTime.Now) + Line("3", false, DateTime.Now));

                // The second argument is a logging callback that drops its messages here.
                var h = new TradeHistory(dir, s => { });
                h.Load();
                int version = 0;
                // Starting from version 0 gives the full list and moves version forward. The next
                // call with the same version returns null because nothing changed.
                List<TradeRecord> all = h.GetIfChanged(ref version);
                // Id 1 is outside the loaded range. Id 3 appears once, taken from its last line,
                // which is why it is closed.
                Assert.Equal(new[] { "4", "3", "2" }, all.ConvertAll(r => r.Id).ToArray());
                Assert.False(all[1].IsOpen);
                Assert.Null(h.GetIfChanged(ref version));
                // Loading compacts this month's file from three lines to two, one per Id.
                Assert.Equal(2, File.ReadAllLines(file(month)).Length);
                // The loaded range starts on the first day of the month two months back.
                Assert.Equal(month.AddMonths(-2), h.CoveredFrom);
                // Asking for the month three back loads only what that file holds, Id 1.
                Assert.Equal(new[] { "1" }, h.LoadOlder(month.AddMonths(-3)).ConvertAll(r => r.Id).ToArray());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void CsvExportHasPriceDifferencesWithSlaveAdvantagePositive()
        {
            var buy = new TradeRecord { Id = "a", Kind = "copy", MSymbol = "EURUSD", MSide = "BUY", MPrice = 1.085, MClosePrice = 1.087,
                STicket = "9001", SSymbol = "EURUSD.r", SSide = "BUY", SPrice = 1.0851, SClosePrice = 1.0869 };
            var sell = new TradeRecord { Id = "b", Kind = "copy", MSymbol = "USDJPY", MSide = "SELL", MPrice = 150.0, MClosePrice = 149.5,
                STicket = "9002", SSymbol = "USDJPY", SSide = "SELL", SPrice = 150.02, SClosePrice = 149.49 };
            string path = Path.Combine(Path.GetTempPath(), "ctm-history-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                TradeHistory.ExportCsv(new List<TradeRecord> { buy, sell }, path, new Dictionary<string, double>());
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                Assert.StartsWith("種別,状態,", lines[0]);
                Assert.Contains(",建値差(スレーブ有利+),決済差(スレーブ有利+),1pipの大きさ,建値差pips,決済差pips,", lines[0]);
                // Buy: open difference = master 1.085 − slave 1.0851 = −0.0001 (the slave paid
                // more), close difference = slave 1.0869 − master 1.087 = −0.0001, pip 0.0001, so
                // −1 and −1 pips.
                Assert.Contains(",-0.0001,-0.0001,0.0001,-1,-1,", lines[1]);
                // Sell: open difference = slave 150.02 − master 150.0 = 0.02 (the slave sold
                // higher), close difference = master 149.5 − slave 149.49 = 0.01, pip 0.01, so 2
                // and 1 pips.
                Assert.Contains(",0.02,0.01,0.01,2,1,", lines[2]);
            }
            finally { File.Delete(path); }
        }
    }

    public class CopyAnalysisTests
    {
        /// <summary>
        /// Writes the lines with CRLF endings in UTF-16 little-endian, as terminal logs are,
        /// creating the folder first.
        /// </summary>
        static void Log(string path, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.Unicode);
        }

        [Fact]
        public void LogsArePairedWithDelaysAndPipDifferences()
        {
            string b = Path.Combine(Path.GetTempPath(), "ctm-compare-" + Guid.NewGuid().ToString("N"));
            // Only today's log file is written in each folder.
            string day = DateTime.Today.ToString("yyyyMMdd") + ".log";
            // Two 32-character data folders are made. The master one gets only a journal, whose
            // lines have one leading field before the time. The slave one gets a journal and an EA
            // log, whose lines have two.
            string master = Path.Combine(b, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"), slave = Path.Combine(b, "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB");
            Log(Path.Combine(master, "logs", day),
                "0\t09:00:00.000\tTrades: '5001': order was opened : #100 buy 0.10 EURUSD at 1.08500 sl: 0.00000 tp: 0.00000",
                "0\t09:05:00.000\tTrades: '5001': order was opened : #101 sell 0.10 EURUSD at 1.08400 sl: 0.00000 tp: 0.00000",
                "0\t09:10:00.000\tTrades: '5001': order #100 buy 0.10 EURUSD at 1.08500 sl: 0.00000 tp: 0.00000 closed at price 1.08700",
                "0\t09:20:00.000\tTrades: '5001': order #101 sell 0.10 EURUSD at 1.08400 sl: 0.00000 tp: 0.00000 closed due stop out at price 1.08600");
            // The slave opens order #200 (deal at 1.08510) and then closes it with order #201
            // (deal at 1.08690).
            Log(Path.Combine(slave, "logs", day),
                "0\t0\t09:00:00.100\tTrades\t'6001': market buy 0.10 EURUSD sl: 0.00000 tp: 0.00000",
                "0\t0\t09:00:00.135\tTrades\t'6001': order #200 buy 0.10 / 0.10 EURUSD at market done in 35.000 ms",
                "0\t0\t09:00:00.140\tTrades\t'6001': deal #300 buy 0.10 EURUSD at 1.08510 done (based on order #200)",
                "0\t0\t09:10:00.200\tTrades\t'6001': market sell 0.10 EURUSD, close #200",
                "0\t0\t09:10:00.230\tTrades\t'6001': order #201 sell 0.10 / 0.10 EURUSD at market done in 30.000 ms",
                "0\t0\t09:10:00.240\tTrades\t'6001': deal #301 sell 0.10 EURUSD at 1.08690 done (based on order #201)");
            // This EA line maps slave ticket 200 to master ticket 100, which is what pairs the two
            // journals; ticket 101 gets no such line.
            Log(Path.Combine(slave, "MQL5", "Logs", day),
                "0\t0\t08:59:00.000\tCopySlave (EURUSD,M1)\t共有メモリ MT_Sync_5001 に接続しました",
                "0\t0\t09:00:00.150\tCopySlave (EURUSD,M1)\t注文：スレーブチケット 200 <- マスターチケット 100 (EURUSD)");
            // Only the slave folder gets an origin.txt.
            File.WriteAllText(Path.Combine(slave, "origin.txt"), "Titan MT5", Encoding.Unicode);
            string before = Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE");
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", b);
            try
            {
                // Reads the logs of both terminal folders under the base path set just above.
                CompareResult res = LogCompare.Load(1);
                Assert.Equal(2, res.Terminals);
                List<ComparePair> pairs = LogCompare.Pairs(res.Rows);
                Assert.Single(pairs);
                Assert.Equal("5001", pairs[0].Master);
                List<CompareRow> rows = LogCompare.ForPair(res.Rows, pairs[0]);
                Assert.Equal(2, rows.Count);

                CompareRow copied = rows.Find(r => r.MasterTicket == "100");
                Assert.Equal("決済済み", copied.State);
                // Open delay: the master opened at 09:00:00.000 and the slave deal was at
                // 09:00:00.140, which is 140 ms. Close: 09:10:00.000 to deal #301 at 09:10:00.240,
                // which is 240 ms.
                Assert.Equal(140, copied.OpenDelayMs.Value, 3);
                Assert.Equal(240, copied.CloseDelayMs.Value, 3);
                // Open: master 1.08500 − slave 1.08510 = −0.0001, or −1 pip. Close: slave 1.08690
                // − master 1.08700 = −1 pip. Together, DiffPips is −2.
                Assert.Equal(-1, copied.OpenPips);
                Assert.Equal(-1, copied.ClosePips);
                Assert.Equal(-2, copied.DiffPips);

                // Ticket 101 has no slave mapping, so it is classed as skipped even though the
                // master closed it.
                CompareRow skipped = rows.Find(r => r.MasterTicket == "101");
                Assert.Equal("コピー見送り", skipped.State);
                Assert.Equal(1.086, skipped.Master.ClosePrice);   // 「closed due stop out at price」も決済として読む

                string csv = Path.Combine(b, "compare.csv");
                LogCompare.ExportCsv(rows, csv);
                string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
                // One header line and one line per row.
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("状態,銘柄,マスター口座", lines[0]);
                // The columns run open, close and total price differences, then the two delays in
                // ms, the pip size, and the three pip values.
                Assert.Contains(",-0.0001,-0.0001,-0.0002,140,240,0.0001,-1,-1,-2,", string.Join("\n", lines));
            }
            finally
            {
                // The environment variable is put back so later tests see the terminal base they
                // expect.
                Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", before);
                Directory.Delete(b, true);
            }
        }
    }
}
