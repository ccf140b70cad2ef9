/*
 * Drives the shared-memory watchers. Each test opens master or slave maps with EaStandIn.Master or
 * EaStandIn.Slave and sets Text to a function of the tick value t. Setting Frozen stops updates,
 * and eng.WaitFor waits for the event keys the monitor raises. Keys are matched by prefix, and a
 * count argument waits for a later matching event, as the slave state-code test traces. The Fast
 * settings shrink staleness and hold times to seconds, so each state change happens inside a test.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class MasterWatchTests
    {
        const string Fast = "\"stale_seconds\":2,\"stale_hold_seconds\":1,\"missing_hold_seconds\":1,\"master_stale_critical_seconds\":4";

        [Fact]
        public void MasterStoppedHungRemovedAndBack()
        {
            using (var eng = new Engine("{\"accounts\":[\"5101\"]," + Fast + "}").Start())
            {
                // Before any map exists, the account is reported missing as Critical.
                Assert.Equal(Level.Critical, eng.WaitFor("shm-missing-5101").Level);
                using (var ea = EaStandIn.Master("5101"))
                {
                    ea.Text = t => Engine.MasterText(t);
                    Assert.Equal(Level.Ok, eng.WaitFor("shm-recover-5101").Level);
                    // Frozen keeps the map but stops its updates. The test expects first a Warn
                    // stale event with overall warn, then the second shm-missing event.
                    ea.Frozen = true;
                    Assert.Equal(Level.Warn, eng.WaitFor("shm-stale-5101").Level);
                    Assert.Equal("warn", eng.Mon.GetSnapshot().Overall);
                    eng.WaitFor("shm-missing-5101", 2);
                    ea.Frozen = false;
                    eng.WaitFor("shm-recover-5101", 2);
                    // Text built with 0 instead of t is reported as a Critical shm-dead event and
                    // overall turns critical. Going back to t gives the third recover event.
                    ea.Text = t => Engine.MasterText(0);
                    Assert.Equal(Level.Critical, eng.WaitFor("shm-dead-5101").Level);
                    Assert.Equal("critical", eng.Mon.GetSnapshot().Overall);
                    ea.Text = t => Engine.MasterText(t);
                    eng.WaitFor("shm-recover-5101", 3);
                    eng.Until(() => eng.Mon.GetSnapshot().Shm[0].State == "ok");
                }
            }
        }

        [Fact]
        public void MasterCloseAndPartialCloseWithProfit()
        {
            using (var ea = EaStandIn.Master("5102"))
            {
                // Position 777 is already in the map when the Engine starts, and the test expects
                // no mopen- event for it.
                ea.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.20,1.08500,0,0,0,,3");
                using (var eng = new Engine("{\"accounts\":[\"5102\"]}").Start())
                {
                    eng.Until(() => eng.Mon.GetSnapshot().Shm[0].State == "ok");
                    Thread.Sleep(600);
                    // ct is read after the Engine has seen the map, and the CLS lines carry it as
                    // their close time.
                    long ct = ShmReader.NowMqlLocal();
                    // Traced: lots drop from 0.20 to 0.10, and the CLS line's fields sum 0 + 20 +
                    // 0 - 0.5 = 19.5. This is reported as a partial close with +19.5 USD.
                    string part = "CLS,777,BUY,EURUSD,0.10,1.08500,1.08700," + ct + ",0,20,0,-0.5";
                    ea.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.10,1.08500,0,0,0,,5", part);
                    MonEvent e = eng.WaitFor("mclose-5102-777");
                    Assert.Contains("一部決済", e.Title);
                    Assert.Contains("損益 +19.5 USD", e.Title);
                    // The earlier CLS line stays, and a second one at ct + 1 closes the rest. Its
                    // fields 0 + 30 + 0 + 0 give +30 USD and a buy close title.
                    ea.Text = t => Engine.MasterText(t, part, "CLS,777,BUY,EURUSD,0.10,1.08500,1.08800," + (ct + 1) + ",0,30,0,0");
                    e = eng.WaitFor("mclose-5102-777", 2);
                    Assert.Contains("買い決済 EURUSD", e.Title);
                    Assert.Contains("損益 +30 USD", e.Title);
                    Assert.Null(eng.Find("mopen-"));
                }
            }
        }

        // 共有メモリはあるが本文がそろわないまま UnreadableSeconds（60 秒）たつ
        [Fact]
        public void MasterMapWithoutWholeTextIsUnreadable()
        {
            // No Text is set, so the map never holds a whole text; the wait limit is
            // UnreadableSeconds plus 15.
            using (var ea = EaStandIn.Master("5103"))
            using (var eng = new Engine("{\"accounts\":[\"5103\"]}").Start())
                Assert.Equal(Level.Warn, eng.WaitFor("shm-unreadable-5103", 1, Monitor.UnreadableSeconds + 15).Level);
        }
    }

    public class SlaveWatchTests
    {
        /// <summary>
        /// The same short timings as the master tests, plus slave_behind_seconds 1.
        /// </summary>
        const string Fast = "\"stale_seconds\":2,\"stale_hold_seconds\":1,\"missing_hold_seconds\":1,\"slave_behind_seconds\":1";
        const string Cnt0 = "0,0,0,0,0,0,0";

        [Fact]
        public void SlaveStoppedHungRemovedAndBack()
        {
            using (var eng = new Engine("{\"slave_accounts\":[\"6201_11\"]," + Fast + "}").Start())
            {
                // Missing events use the account_magic key, while later events use
                // Engine.SlaveName.
                Assert.Equal(Level.Critical, eng.WaitFor("slave-missing-6201_11").Level);
                using (var ea = EaStandIn.Slave("6201", "11"))
                {
                    ea.Text = t => Engine.SlaveText("6201", "5201", t, "0,正常", 0, Cnt0);
                    Assert.Equal(Level.Ok, eng.WaitFor("slave-back-6201_11").Level);
                    ea.Frozen = true;
                    // A frozen slave is Critical here, whereas a frozen master was Warn.
                    Assert.Equal(Level.Critical, eng.WaitFor("slave-stale-" + Engine.SlaveName("6201")).Level);
                    ea.Frozen = false;
                    Assert.Equal(Level.Ok, eng.WaitFor("slave-recover-" + Engine.SlaveName("6201")).Level);
                    ea.Text = t => Engine.SlaveText("6201", "5201", t, "DEINIT,1", 0, Cnt0);
                    Assert.Equal(Level.Warn, eng.WaitFor("slave-deinit-" + Engine.SlaveName("6201")).Level);
                }
            }
        }

        [Fact]
        public void SlaveStateCodesAndRecoveryClearOverall()
        {
            int hold = SlaveState.MapReadHold;
            // Static and shared; it is set to 0 for this test and restored in finally.
            SlaveState.MapReadHold = 0;
            try
            {
                using (var master = EaStandIn.Master("5202"))
                using (var ea = EaStandIn.Slave("6202", "11"))
                {
                    master.Text = t => Engine.MasterText(t);
                    ea.Text = t => Engine.SlaveText("6202", "5202", t, "0,正常", 0, Cnt0);
                    using (var eng = new Engine("{\"accounts\":[\"5202\"],\"slave_accounts\":[\"6202_11\"]," + Fast + "}").Start())
                    {
                        // The state field is code,text. Code 3 is expected as Warn under key-3,
                        // code 7 as Critical under key-7, and code 0 as Ok under the bare key.
                        string key = "slave-state-" + Engine.SlaveName("6202");
                        eng.Until(() => eng.Mon.GetSnapshot().Overall == "ok");
                        ea.Text = t => Engine.SlaveText("6202", "5202", t, "3,自動売買がOFF", 0, Cnt0);
                        Assert.Equal(Level.Warn, eng.WaitFor(key + "-3").Level);
                        ea.Text = t => Engine.SlaveText("6202", "5202", t, "0,正常", 0, Cnt0);
                        Assert.Equal(Level.Ok, eng.WaitFor(key, 2).Level);
                        ea.Text = t => Engine.SlaveText("6202", "5202", t, "7,フィルポリシーが合いません", 0, Cnt0);
                        Assert.Equal(Level.Critical, eng.WaitFor(key + "-7").Level);
                        Assert.Equal("critical", eng.Mon.GetSnapshot().Overall);
                        ea.Text = t => Engine.SlaveText("6202", "5202", t, "0,正常", 0, Cnt0);
                        // Traced by prefix: the -3 event, its Ok, the -7 event and this Ok make
                        // the fourth event matching key.
                        eng.WaitFor(key, 4);
                        // 回復した異常は 10 分待たずに全体の表示から外れる（RecoverSubject）
                        Assert.Equal("ok", eng.Mon.GetSnapshot().Overall);
                        ea.Text = t => Engine.SlaveText("6202", "5202", t, "6,対応表を開けません", 0, Cnt0);
                        // Code 6 is expected as a Critical slave-mapread event.
                        Assert.Equal(Level.Critical, eng.WaitFor("slave-mapread-" + Engine.SlaveName("6202")).Level);
                    }
                }
            }
            finally { SlaveState.MapReadHold = hold; }
        }

        [Fact]
        public void SlaveBehindThenCopiesAndClosesComparedWithMaster()
        {
            using (var master = EaStandIn.Master("5203"))
            using (var ea = EaStandIn.Slave("6203", "11"))
            {
                master.Text = t => Engine.MasterText(t);
                ea.Text = t => Engine.SlaveText("6203", "5203", t, "0,正常", 0, Cnt0);
                using (var eng = new Engine("{\"accounts\":[\"5203\"],\"slave_accounts\":[\"6203_11\"]," + Fast + "}").Start())
                {
                    eng.Until(() => eng.Mon.GetSnapshot().Overall == "ok");
                    Thread.Sleep(800);
                    // The master opens 777 while the slave text passes 1 instead of 0 and holds no
                    // copy, which is expected to give a Warn slave-behind event.
                    master.Text = t => Engine.MasterText(t, "777,BUY,EURUSD,0.10,1.08500,0,0,0,,2");
                    ea.Text = t => Engine.SlaveText("6203", "5203", t, "0,正常", 1, Cnt0);
                    Assert.Equal(Level.Warn, eng.WaitFor("slave-behind-" + Engine.SlaveName("6203")).Level);

                    // Slave ticket 9001 copies master 777 (the last field) at 1.08510 against
                    // 1.08500. That is 0.00010 worse on EURUSD, shown as 1 pips.
                    string posl = "POSL,9001,BUY,EURUSD,0.10,1.08510,0,0,1,777";
                    ea.Text = t => Engine.SlaveText("6203", "5203", t, "0,正常", 1, "1,0,0,0,0,0,0", posl);
                    MonEvent open = eng.WaitFor("sopen-" + Engine.SlaveName("6203") + "-9001");
                    Assert.Contains("マスター比 1 pips 不利", open.Title);

                    long ct = ShmReader.NowMqlLocal();
                    master.Text = t => Engine.MasterText(t, "CLS,777,BUY,EURUSD,0.10,1.08500,1.08700," + ct + ",0,20,0,0");
                    Thread.Sleep(600);
                    // Traced: the slave exits at 1.08690 against the master's 1.08700, 1 pip worse
                    // again, so the total is -2 pips against the master. The profit fields 18 + 0
                    // + 0 give +18 USD.
                    ea.Text = t => Engine.SlaveText("6203", "5203", t, "0,正常", 0, "1,1,0,0,0,0,0", "CLSL,9001,BUY,EURUSD,0.10,1.08510,1.08690," + ct + ",777,18,0,0");
                    MonEvent close = eng.WaitFor("sclose-" + Engine.SlaveName("6203") + "-9001");
                    Assert.Contains("マスター比損益 -2 pips", close.Title);
                    Assert.Contains("損益 +18 USD", close.Title);
                }
            }
        }

        [Fact]
        public void SlaveSkipWarnErrorAndBrokerCause()
        {
            using (var ea = EaStandIn.Slave("6204", "11"))
            {
                ea.Text = t => Engine.SlaveText("6204", "5204", t, "0,正常", 0, Cnt0);
                using (var eng = new Engine("{\"slave_accounts\":[\"6204_11\"]," + Fast + "}").Start())
                {
                    // A terminal window for login 6204 is added, and the cause event is expected
                    // to carry the broker name from its title.
                    eng.Windows.Add(new MtWindow { Login = "6204", Title = "6204 - IC Markets-Live 202: Demo Account - Hedge - MetaTrader 5" });
                    eng.Until(() => eng.Mon.GetSnapshot().Slaves.Exists(s => s.State == "ok"));
                    // SKIP, WARN and ERR lines give, in turn, slave-skip carrying the line's text,
                    // a Warn slave-warn and a Critical slave-error, each with changed counters.
                    ea.Text = t => Engine.SlaveText("6204", "5204", t, "0,正常", 0, "0,0,1,0,0,0,0", "SKIP,スプレッドが広いので見送り");
                    Assert.Contains("スプレッドが広いので見送り", eng.WaitFor("slave-skip-" + Engine.SlaveName("6204")).Text);
                    ea.Text = t => Engine.SlaveText("6204", "5204", t, "0,正常", 0, "0,0,1,0,0,0,1", "WARN,スリッページが大きい");
                    Assert.Equal(Level.Warn, eng.WaitFor("slave-warn-" + Engine.SlaveName("6204")).Level);
                    ea.Text = t => Engine.SlaveText("6204", "5204", t, "0,正常", 0, "0,0,1,1,0,0,1", "ERR,注文を出せません");
                    Assert.Equal(Level.Critical, eng.WaitFor("slave-error-" + Engine.SlaveName("6204")).Level);
                    // A WARN line with this RetCode is expected to raise a Critical cause-money-
                    // event naming the account and magic.
                    ea.Text = t => Engine.SlaveText("6204", "5204", t, "0,正常", 0, "0,0,1,1,0,0,2", "WARN,コピー対象 EURUSD BUY 注文エラー RetCode: 10019");
                    MonEvent cause = eng.WaitFor("cause-money-");
                    Assert.Equal(Level.Critical, cause.Level);
                    Assert.Contains("口座 6204 magic 11", cause.Title);
                    Assert.Contains("IC Markets", cause.Title);
                }
            }
        }
    }

    public class UserActionTests
    {
        [Fact]
        public void PauseResumeAcknowledgeRemoveAndForget()
        {
            // Two masters and one slave with no maps, reported missing after 1 s, make overall
            // critical.
            using (var eng = new Engine("{\"accounts\":[\"5301\",\"5302\"],\"slave_accounts\":[\"6301_11\"],\"missing_hold_seconds\":1}").Start())
            {
                eng.WaitFor("shm-missing-5301");
                eng.WaitFor("slave-missing-6301_11");
                Assert.Equal("critical", eng.Mon.GetSnapshot().Overall);
                // ClearAlerts logs a clear event and brings overall back to ok while the accounts
                // are still missing.
                eng.Mon.ClearAlerts();
                Assert.NotNull(eng.Find("clear"));
                Assert.Equal("ok", eng.Mon.GetSnapshot().Overall);

                // Pause shows as paused overall, and Resume logs a resume event.
                eng.Mon.Pause();
                Assert.True(eng.Mon.GetSnapshot().Paused);
                Assert.Equal("paused", eng.Mon.GetSnapshot().Overall);
                eng.Mon.Resume();
                Assert.NotNull(eng.Find("resume"));
                Assert.False(eng.Mon.GetSnapshot().Paused);

                // Removing 5301 is saved to the config file and leaves 5302 and the slave.
                // ClearRegisteredAll then empties both lists and logs clear-accounts.
                eng.Mon.RemoveRegistered("5301", "-", true);
                AppConfig saved = AppConfig.Load();
                Assert.Equal(new[] { "5302" }, saved.accounts.ToArray());
                Assert.Equal(new[] { "6301_11" }, saved.slave_accounts.ToArray());
                eng.Mon.ClearRegisteredAll();
                saved = AppConfig.Load();
                Assert.Empty(saved.accounts);
                Assert.Empty(saved.slave_accounts);
                Assert.NotNull(eng.Find("clear-accounts"));
            }
        }
    }
}
