/*
 * Exercises the Discord notification path: each test builds an Engine from a JSON config string
 * and pushes MonEvents in through Mon.AddEvent. It then polls with eng.Until until the snapshot's
 * Notifications list, or the bodies received at discord.Url, show the outcome. Some tests replace
 * Notifier.SendHook to script each send's status code and result text. Notifier.FailRetryDelaySec
 * is static and shared, so the test that changes it restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class NotifyTests
    {
        /// <summary>
        /// The JSON is built by concatenation, so url goes in unescaped and more must begin with a
        /// comma. The interval test repeats discord_min_interval_seconds and expects its later
        /// value of 1 to take effect over 0.2.
        /// </summary>
        static string Cfg(string url, string more = "")
        {
            return "{\"discord_webhook\":\"" + url + "\",\"discord_min_interval_seconds\":0.2" + more + "}";
        }

        /// <summary>
        /// Returns the first record with exactly this Title, or null while none exists yet.
        /// </summary>
        static NotifyRecord Rec(Engine eng, string title)
        {
            return eng.Mon.GetSnapshot().Notifications.Find(n => n.Title == title);
        }

        [Fact]
        public void AbnormalEventIsPostedToDiscordAndRecorded()
        {
            using (var discord = new DiscordStandIn())
            {
                using (var eng = new Engine(Cfg(discord.Url)).Start())
                {
                    eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7001", "テストの注意", "本文です"), true);
                    // The null check comes first so the predicate cannot throw before the record
                    // appears.
                    eng.Until(() => Rec(eng, "テストの注意") != null && Rec(eng, "テストの注意").Result == "discord: OK(204)");
                }
                // This is read after the Engine is disposed. The content field must start with the
                // marker, the warning label and the title, followed by a newline.
                string body = discord.Bodies.Find(b => b.Contains("テストの注意"));
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                Assert.StartsWith("🟠 【注意】テストの注意\n", (string)json["content"]);
                // The notify log is one file per month (yyyyMM). Each entry holds tab-separated
                // level, title, text and send result.
                string log = File.ReadAllText(Path.Combine(AppConfig.RecordDir, "notify_" + DateTime.Now.ToString("yyyyMM") + ".log"));
                Assert.Contains("\tWarn\tテストの注意\t本文です\tdiscord: OK(204)", log);
            }
        }

        [Fact]
        public void WhatIsSentFollowsTheSettings()
        {
            using (var discord = new DiscordStandIn())
            using (var eng = new Engine(Cfg(discord.Url)).Start())
            {
                var kinds = new[] { "mopen-1-1", "mt-window", "slave-wait-x", "slave-skip-x", "slave-hours-x", "pc-cpu-high", "pc-mem-high", "pc-disk-low-C", "alive-daily", "shm-missing-1" };
                // Sends the same ten kinds plus a config event twice: once with every notify_*
                // switch off (off- titles) and once with all switches on (on- titles). Kinds
                // starting with pc- or shm- go in as Warn, the rest as Info.
                Action<string, bool> each = (tag, on) =>
                {
                    eng.Mon.UpdateConfig(c =>
                    {
                        c.notify_position_change = c.notify_mt_window = c.notify_slave_wait = c.notify_slave_skip = c.notify_slave_hours = on;
                        c.notify_pc_cpu = c.notify_pc_mem = c.notify_disk = c.notify_daily_alive = c.notify_abnormal = on;
                    });
                    foreach (string k in kinds)
                        eng.Mon.AddEvent(MonEvent.Make(k.StartsWith("pc-") || k.StartsWith("shm-") ? Level.Warn : Level.Info, k, tag + k, ""), true);
                    eng.Mon.AddEvent(MonEvent.Make(Level.Info, "config", tag + "config", ""), true);
                };
                each("off-", false);
                each("on-", true);
                // Null for off- means a switched-off kind leaves no record at all.
                foreach (string k in kinds)
                {
                    Assert.Null(Rec(eng, "off-" + k));
                    Assert.NotNull(Rec(eng, "on-" + k));
                }
                // The config event is expected to stay unrecorded even with every switch on.
                Assert.Null(Rec(eng, "on-config"));
            }
        }

        [Fact]
        public void RepeatIsSuppressedUntilRecovery()
        {
            using (var discord = new DiscordStandIn())
            using (var eng = new Engine(Cfg(discord.Url)).Start())
            {
                Func<int> sent = () => eng.Mon.GetSnapshot().Notifications.FindAll(n => n.Title == "応答なし" && n.Result == "discord: OK(204)").Count;
                eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7002", "応答なし", ""), true);
                eng.Until(() => sent() == 1);
                // Traced: this repeat makes no record, and the Ok recover event for the same
                // account re-arms the key. The next stale event is then sent, giving 2 sends and 2
                // records, not 3.
                eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7002", "応答なし", ""), true);
                eng.Mon.AddEvent(MonEvent.Make(Level.Ok, "shm-recover-7002", "回復", ""), true);
                eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7002", "応答なし", ""), true);
                eng.Until(() => sent() == 2);
                Assert.Equal(2, eng.Mon.GetSnapshot().Notifications.FindAll(n => n.Title == "応答なし").Count);
            }
        }

        [Fact]
        public void SendsKeepTheIntervalAndInfoGoesAsOneMessage()
        {
            var sends = new List<KeyValuePair<DateTime, string>>();
            using (var eng = new Engine(Cfg("http://127.0.0.1:9/none", ",\"discord_min_interval_seconds\":1,\"discord_batch_info\":true")))
            {
                // Installed before Start so the startup send becomes entry 0. Every call answers
                // 204 and is stamped with the time.
                eng.Mon.Notifier.SendHook = (url, body) => { lock (sends) sends.Add(new KeyValuePair<DateTime, string>(DateTime.Now, body)); return new KeyValuePair<int, string>(204, "OK(204)"); };
                eng.Start();
                eng.Until(() => sends.Count == 1);
                eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7003", "注意その1", ""), true);
                eng.Mon.AddEvent(MonEvent.Make(Level.Critical, "shm-missing-7003", "異常その2", ""), true);
                for (int i = 1; i <= 3; i++) eng.Mon.AddEvent(MonEvent.Make(Level.Info, "mopen-7003-" + i, "新規" + i, ""), true);
                // Four sends are expected: startup, the Warn, the Critical, and the three Info
                // events together in one body. The 1.5 s sleep then shows that no fifth send
                // follows.
                eng.Until(() => sends.Count == 4);
                Thread.Sleep(1500);
                Assert.Equal(4, sends.Count);
                Assert.Contains("注意その1", sends[1].Value);
                Assert.Contains("異常その2", sends[2].Value);
                Assert.Contains("新規1", sends[3].Value);
                Assert.Contains("新規3", sends[3].Value);
                // Checks the gaps from send 1 to 2 and from 2 to 3 against the 1 s interval, with
                // 0.1 s of slack. The gap after the startup send is not checked.
                for (int i = 2; i < 4; i++) Assert.True((sends[i].Key - sends[i - 1].Key).TotalSeconds >= 0.9);
            }
        }

        [Fact]
        public void TooManyRequestsWaitsAndRetriesAndRepeatedFailureGivesUp()
        {
            // Static, so the old array is saved and restored in finally; three zero delays let the
            // retries run without waiting.
            int[] delays = Notifier.FailRetryDelaySec;
            Notifier.FailRetryDelaySec = new[] { 0, 0, 0 };
            try
            {
                using (var eng = new Engine(Cfg("http://127.0.0.1:9/none")))
                {
                    // 429 then 204 serve the first event, and the four 500s serve the second. The
                    // startup send gets 204 without taking from the queue.
                    var answers = new Queue<int>(new[] { 429, 204, 500, 500, 500, 500 });
                    int calls = 0;
                    eng.Mon.Notifier.SendHook = (url, body) =>
                    {
                        calls++;
                        if (body.Contains("監視を開始しました")) return new KeyValuePair<int, string>(204, "OK(204)");
                        int code = answers.Dequeue();
                        return new KeyValuePair<int, string>(code, code == 204 ? "OK(204)" : "NG: " + code + " だめ");
                    };
                    eng.Start();
                    eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7004", "待たされる", ""), true);
                    eng.Until(() => Rec(eng, "待たされる").Result == "discord: OK(204)", 20);
                    eng.Mon.AddEvent(MonEvent.Make(Level.Warn, "shm-stale-7005", "届かない", ""), true);
                    // The second event uses all four 500s (one try plus three retries), then
                    // yields a discord-fail event and a Result saying 3 retries failed. The empty
                    // queue shows no fifth try was made.
                    MonEvent gave = eng.WaitFor("discord-fail");
                    Assert.Contains("届かない", gave.Title);
                    Assert.Contains("3 回やり直しても送れませんでした", Rec(eng, "届かない").Result);
                    Assert.Empty(answers);
                }
            }
            finally { Notifier.FailRetryDelaySec = delays; }
        }

        [Fact]
        public void DiscordOffSendsNothingButTheTest()
        {
            using (var discord = new DiscordStandIn())
            using (var eng = new Engine(Cfg(discord.Url)).Start())
            {
                // With Discord off, TestNotify still sends, while the Critical event is recorded
                // as not sent. The switch is also saved to the config file.
                eng.Mon.SetDiscordEnabled(false);
                eng.Mon.AddEvent(MonEvent.Make(Level.Critical, "shm-missing-7006", "止めている間の異常", ""), true);
                MonEvent test = eng.Mon.TestNotify("discord");
                eng.Until(() => discord.Bodies.Exists(b => b.Contains("テスト通知")));
                Assert.Equal("送らない（Discord への通知を止めています）", Rec(eng, "止めている間の異常").Result);
                Assert.DoesNotContain(discord.Bodies, b => b.Contains("止めている間の異常"));
                Assert.False(AppConfig.Load().discord_enabled);
            }
        }

        [Fact]
        public void TestSendAndItsResultText()
        {
            using (var discord = new DiscordStandIn())
            using (var eng = new Engine(Cfg(discord.Url)).Start())
            {
                int state;
                MonEvent ok = eng.Mon.TestNotify("discord");
                // ResultJp sets state to 0 while the send is pending, 1 on success and 2 on
                // failure, as these waits and assertions show.
                eng.Until(() => { Notifier.ResultJp(ok.NotifyText, out state); return state != 0; });
                Assert.Equal("送信できました。Discord に届いたか見てください", Notifier.ResultJp(ok.NotifyText, out state));
                Assert.Equal(1, state);

                eng.Mon.Notifier.SendHook = (url, body) => new KeyValuePair<int, string>(404, "NG: 404 Not Found");
                MonEvent bad = eng.Mon.TestNotify("discord");
                eng.Until(() => { Notifier.ResultJp(bad.NotifyText, out state); return state != 0; });
                // The 404 result text loses its NG: prefix and gains a hint to check the Webhook
                // URL.
                Assert.Equal("送れませんでした：404 Not Found（Webhook の URL を確かめてください）", Notifier.ResultJp(bad.NotifyText, out state));
                Assert.Equal(2, state);

                eng.Mon.UpdateConfig(c => c.discord_webhook = "");
                // There is no Until here: with an empty webhook, the failure is already set when
                // TestNotify returns.
                MonEvent none = eng.Mon.TestNotify("discord");
                Assert.Equal("送れませんでした：Webhook の URL が入っていません", Notifier.ResultJp(none.NotifyText, out state));
                Assert.Equal(2, state);
            }
        }
    }
}
