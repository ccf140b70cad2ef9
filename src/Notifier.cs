/*
 * Queues monitoring events for Discord and mail delivery and reports each one's outcome. Push
 * filters an event by its key prefix, level and settings, and skips repeats of warnings already
 * sent. Enqueue wraps the event in an Item and a NotifyRecord and puts it on the Discord list
 * and/or the mail queue. Two background threads drain those queues; the Discord thread batches
 * Info items, waits out 429 responses and retries connection or 5xx failures before giving up and
 * raising OnGaveUp. All shared lists, counters and record results change only under _lock, and
 * every change bumps Version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// 通知器。Push は送信待ちの一覧に積むだけですぐ戻り、ネットワークには出ない。実際の送信（Discord / メール）は
    /// 別々の専用スレッド（RunDiscord・RunMail）の中で行う。送り先ごとに独立した送信待ちの一覧から引き取るので、
    /// 片方の送信が待たされても、もう一方の通知を足止めしない。
    /// 送れなかった場合（接続できない・5xx）は 30 秒・60 秒・120 秒の後に再送を試し、それでも送れなければあきらめる。
    public class Notifier
    {
        /// <summary>
        /// One notification shared by both queues, so each destination's outcome is written into
        /// the same NotifyRecord.
        /// </summary>
        private class Item
        {
            public MonEvent Ev;
            public NotifyRecord Rec;
            /// null=送らない / ""=送信待ち / 文字列=結果
            public string Discord;
            public string Mail;
            /// <summary>
            /// Set the first time Update sees both destinations finished, so the log line and
            /// record file entry are written once per item.
            /// </summary>
            public bool Logged;
            /// <summary>
            /// True when a webhook is configured but Discord sending is switched off; Update then
            /// records that the item was held back instead of reporting no destination.
            /// </summary>
            public bool Paused;
        }

        /// メール送信は丸ごと無効
        public static readonly bool MailEnabled = false;

        /// <summary>
        /// Called again on every Push, Enqueue and send, so settings changes take effect from the
        /// next notification.
        /// </summary>
        private readonly Func<AppConfig> _cfg;
        private readonly Action<string> _log;
        private readonly List<Item> _dq = new List<Item>();   // 送信待ち（Discord）
        private readonly Queue<Item> _mq = new Queue<Item>(); // 送信待ち（メール）。送信スレッドはこっちだけを見る — Discord のレート制限に巻き込まれない
        private readonly AutoResetEvent _dSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent _mSignal = new AutoResetEvent(false);
        /// <summary>
        /// Key → time of the last successful Discord send of a Critical or Warn event; Push rejects
        /// that key until repeat_minutes pass or an Ok event clears it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastSent = new Dictionary<string, DateTime>();
        /// <summary>
        /// Critical/Warn keys currently waiting in _dq, so a second event with the same key is not
        /// queued while the first is still unsent.
        /// </summary>
        private readonly HashSet<string> _pendingKeys = new HashSet<string>();
        /// <summary>
        /// Newest record first, trimmed to MaxPending entries; Snapshot returns a copy of this
        /// list.
        /// </summary>
        private readonly List<NotifyRecord> _history = new List<NotifyRecord>();
        private readonly object _lock = new object();
        private volatile bool _stop;
        /// <summary>
        /// Set by Flush; from then on the Discord thread drops plain Info items, shortens the send
        /// interval and skips the failure back-off.
        /// </summary>
        private volatile bool _draining;
        /// <summary>
        /// Earliest time the Discord thread may send again; moved forward after every attempt.
        /// </summary>
        private DateTime _nextDiscordAt = DateTime.MinValue;
        /// <summary>
        /// Consecutive 429 waits for the current batch; set back to 0 by any non-429 result.
        /// </summary>
        private int _retry;
        /// <summary>
        /// Info items dropped for overflow and not yet mentioned in a sent summary.
        /// </summary>
        private int _dropped;
        /// <summary>
        /// Index into FailRetryDelaySec for the next connection/5xx back-off.
        /// </summary>
        private int _failRetry;
        private string _lastFail = "";
        private bool _sendingDiscord;
        private bool _sendingMail;
        /// <summary>
        /// True while waiting out a 429 or an exhausted rate window, so draining does not pull that
        /// wait forward.
        /// </summary>
        private bool _limited;
        private volatile int _version;

        /// Discord へ送る代わりに呼ぶ — ネットワークを使わずに応答を再現して検査するため
        internal Func<string, string, KeyValuePair<int, string>> SendHook { get; set; }
        /// Discord に送れずにあきらめたとき、その旨を監視の側に報せる
        public Action<MonEvent> OnGaveUp;

        /// <summary>
        /// Highest number of 429 waits per batch; the next 429 after that is recorded as a failure.
        /// </summary>
        private const int MaxRetry = 3;
        /// <summary>
        /// Discord accepts up to 2000 characters per message; single messages are cut to 1900.
        /// </summary>
        private const int DiscordLimit = 1900;
        internal static int[] FailRetryDelaySec = { 30, 60, 120 };
        /// <summary>
        /// Caps both the Discord wait list and the history list.
        /// </summary>
        public const int MaxPending = 200;

        /// <summary>
        /// Both sender threads start inside the constructor; they are background threads, so they
        /// do not keep the process alive. Setting TLS 1.2 affects every ServicePointManager
        /// connection in the process.
        /// </summary>
        public Notifier(Func<AppConfig> cfg, Action<string> log)
        {
            _cfg = cfg;
            _log = log;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Discord とメールは送信待ちの一覧も専用スレッドも別々
            var dt = new Thread(RunDiscord) { IsBackground = true, Name = "notifier-discord" };
            var mt = new Thread(RunMail) { IsBackground = true, Name = "notifier-mail" };
            dt.Start();
            mt.Start();
        }

        /// <summary>
        /// Threads check _stop only at the top of their loops, so a send already under way finishes
        /// first; setting both signals ends their waits at once. Queued items are left unsent.
        /// </summary>
        public void Stop()
        {
            _stop = true;
            _dSignal.Set();
            _mSignal.Set();
        }

        /// 送信待ち・送信結果の変化ごとに進む印
        public int Version { get { return _version; } }

        /// Discord に届いていない件数
        public int PendingDiscord { get { lock (_lock) return _dq.Count; } }

        /// Discord への送信で最後に失敗した内容。空なら直近の送信は失敗していない
        public string LastDiscordFail { get { lock (_lock) return _lastFail; } }

        /// 通知する基準を満たすイベントなら送信待ちに積んで true（すぐ戻る）
        public bool Push(MonEvent ev, bool force = false)
        {
            // The checks run in a fixed order and the first match decides the settings. For a Warn
            // event keyed "pc-cpu-high", the position, window and slave checks need Info level and
            // fail, so IsPcLoad matches and pr comes from notify_pc_cpu.
            AppConfig cfg = _cfg();
            bool pr, pm;
            if (IsPosition(ev)) { pr = cfg.notify_position_change; pm = cfg.mail_notify_position_change; }
            else if (IsMtWindow(ev)) { pr = cfg.notify_mt_window; pm = false; }
            else if (IsSlaveInfo(ev, cfg, out bool si)) { pr = si; pm = false; }
            else if (IsPcLoad(ev, cfg, out bool lo)) { pr = lo; pm = false; }
            else if (IsDailyAlive(ev)) { pr = cfg.notify_daily_alive; pm = false; }
            else { if (!IsAbnormal(ev)) return false; pr = cfg.notify_abnormal; pm = cfg.mail_notify_abnormal; }
            if (!MailEnabled) pm = false; // メール送信は丸ごと無効
            if (!pr && !pm) return false; // この通知はしない設定 — 記録にも残さない
            // Only Critical and Warn events are throttled, and force skips the throttle. With
            // repeat_minutes 30 and a send at 10:00, the same key is rejected at 10:20 and
            // accepted at 10:31.
            if ((ev.Level == Level.Critical || ev.Level == Level.Warn) && !force)
            {
                lock (_lock)
                {
                    DateTime last;
                    if (_lastSent.TryGetValue(ev.Key, out last) && (DateTime.Now - last).TotalMinutes < cfg.repeat_minutes) return false;
                    if (_pendingKeys.Contains(ev.Key)) return false;
                }
            }
            // Clearing happens before Enqueue, so a fresh failure right after the recovery is sent
            // again instead of waiting out repeat_minutes.
            if (ev.Level == Level.Ok) // 回復したら、止めていた通知をまた送れるようにする
                lock (_lock) ClearSuppressionFor(ev.Key);
            Enqueue(ev, pr, pm);
            return true;
        }

        /// 回復イベントのキー（okKey）が、抑止中の異常のキー（key）を解除するかどうか
        internal static bool ClearsSuppression(string okKey, string key)
        {
            // Null keys are compared as empty. Example: "pc-disk-ok-C" clears "pc-disk-low-C" and
            // "pc-disk-crit-C"; "slave-state-A" clears any key starting with "slave-state-A-" plus
            // "slave-mapread-A". Unmatched recovery keys clear nothing.
            okKey = okKey ?? ""; key = key ?? "";
            if (okKey == "proc-recover") return key == "proc-down";
            if (okKey == "pc-cpu-ok") return key == "pc-cpu-high";
            if (okKey == "pc-mem-ok") return key == "pc-mem-high";
            string rest;
            if (okKey.StartsWith("pc-disk-ok-", StringComparison.Ordinal))
            {
                rest = okKey.Substring("pc-disk-ok-".Length);
                return key == "pc-disk-low-" + rest || key == "pc-disk-crit-" + rest;
            }
            if (okKey.StartsWith("shm-recover-", StringComparison.Ordinal))
            {
                rest = okKey.Substring("shm-recover-".Length);
                return key == "shm-stale-" + rest || key == "shm-missing-" + rest || key == "shm-dead-" + rest;
            }
            if (okKey.StartsWith("slave-recover-", StringComparison.Ordinal))
            {
                rest = okKey.Substring("slave-recover-".Length);
                return key == "slave-stale-" + rest || key == "slave-deinit-" + rest;
            }
            if (okKey.StartsWith("slave-back-", StringComparison.Ordinal))
                return key == "slave-missing-" + okKey.Substring("slave-back-".Length);
            if (okKey.StartsWith("slave-state-", StringComparison.Ordinal))
            {
                rest = okKey.Substring("slave-state-".Length);
                return key.StartsWith("slave-state-" + rest + "-", StringComparison.Ordinal) || key == "slave-mapread-" + rest;
            }
            return false;
        }

        /// <summary>
        /// Caller holds _lock. Matching keys are collected first because removing entries from a
        /// Dictionary while enumerating its Keys throws.
        /// </summary>
        private void ClearSuppressionFor(string okKey)
        {
            if (_lastSent.Count == 0) return;
            List<string> hit = null;
            foreach (var k in _lastSent.Keys) if (ClearsSuppression(okKey, k)) (hit ?? (hit = new List<string>())).Add(k);
            if (hit != null) foreach (var k in hit) _lastSent.Remove(k);
        }

        /// このキーの通知を抑止しているか（一度送ったキー）
        internal bool IsSuppressed(string key) { lock (_lock) return _lastSent.ContainsKey(key); }

        /// <summary>
        /// Setting Channel limits Enqueue to that one destination, lets a Discord test through
        /// while sending is switched off, and makes the item urgent for Pick. Test calls Enqueue
        /// directly, so Push filtering and repeat suppression do not apply.
        /// </summary>
        public MonEvent Test(string channel)
        {
            MonEvent ev = MonEvent.Make(Level.Info, "test", "テスト送信（" + (channel == "smtp" ? "メール" : "Discord") + "）", "コピートレードEA監視エージェントからのテスト通知です。この通知が届いていれば設定は正しいです。");
            ev.Channel = channel;
            Enqueue(ev);
            return ev;
        }

        /// 画面に出す結果の文字（送信中 / 送れました / 送れませんでした）。state は 0=送信中 1=OK 2=NG
        public static string ResultJp(string result, out int state)
        {
            // Parses the Result text built by Update. "discord: OK(204) / mail: OK" gives state 1;
            // "discord: NG: 404 Not Found" gives state 2 with the URL hint; "discord: 送信待ち" is
            // neither OK nor NG, so it reads as still sending.
            string r = result ?? "";
            state = 0;
            int i = r.IndexOf("discord: ", StringComparison.Ordinal);
            if (i < 0)
            {
                if (r.StartsWith("通知先が未設定"))
                {
                    state = 2;
                    return "送れませんでした：Webhook の URL が入っていません";
                }
                return "送信中…";
            }
            // 9 is the length of "discord: ".
            string dc = r.Substring(i + 9);
            // Cuts off the mail part so only the Discord outcome is judged.
            int cut = dc.IndexOf(" / ", StringComparison.Ordinal);
            if (cut >= 0) dc = dc.Substring(0, cut);
            if (dc.StartsWith("OK")) { state = 1; return "送信できました。Discord に届いたか見てください"; }
            if (!dc.StartsWith("NG")) return "送信中…";
            state = 2;
            string why = dc.Substring(2).TrimStart(':', ' ');
            return "送れませんでした：" + why + FailHint(why);
        }

        /// 失敗の内容から出せる案内を決める
        private static string FailHint(string why)
        {
            string s = why ?? "";
            // A leading three-digit code picks the hint: 429 means rate limited, other 4xx point
            // to the URL, and any other code points to Discord's side. Without a code, a message
            // mentioning "URI" suggests the URL and anything else suggests checking the
            // connection.
            var m = Regex.Match(s, @"^(\d{3}) ");
            if (m.Success)
            {
                int c = int.Parse(m.Groups[1].Value);
                if (c == 429) return "（送りすぎて Discord に止められています。しばらく待ってからもう一度）";
                if (c >= 400 && c < 500) return "（Webhook の URL を確かめてください）";
                return "（Discord 側の不具合かもしれません。しばらく待ってからもう一度）";
            }
            return s.IndexOf("URI", StringComparison.OrdinalIgnoreCase) >= 0 ? "（Webhook の URL を確かめてください）" : "（インターネットにつながっているか、Webhook の URL が正しいかを確かめてください）";
        }

        /// <summary>
        /// Lets both destinations through; the event's Channel still narrows them in the main
        /// overload.
        /// </summary>
        private void Enqueue(MonEvent ev) { Enqueue(ev, true, true); }

        private void Enqueue(MonEvent ev, bool allowDiscord, bool allowMail)
        {
            AppConfig cfg = _cfg();
            string ch = ev.Channel;
            SmtpConfig mc = cfg.smtp;
            // Discord への通知を止めている間は送らない（Discord へのテスト送信だけは送る）
            bool discord = allowDiscord && !string.IsNullOrEmpty(cfg.discord_webhook) && !cfg.discord_enabled && ch != "discord";
            bool toD = allowDiscord && !discord && !string.IsNullOrEmpty(cfg.discord_webhook) && (ch == null || ch == "discord");
            bool toM = MailEnabled && allowMail && mc != null && !string.IsNullOrEmpty(mc.host) && !string.IsNullOrEmpty(mc.to) && (ch == null || ch == "smtp");
            var item = new Item { Ev = ev, Paused = discord,
                Rec = new NotifyRecord { At = ev.At, Level = ev.Level, Title = ev.Title, Text = ev.Text },
                Discord = toD ? "" : null, Mail = toM ? "" : null };
            // Links the event to its record so callers can follow the record's Result as the sends
            // progress.
            ev.Notify = item.Rec;
            lock (_lock)
            {
                _history.Insert(0, item.Rec);
                if (_history.Count > MaxPending) _history.RemoveRange(MaxPending, _history.Count - MaxPending);
                if (toD)
                {
                    _dq.Add(item);
                    // Only Critical/Warn keys block duplicates; null keys share the empty-string
                    // entry.
                    if (ev.Level == Level.Critical || ev.Level == Level.Warn) _pendingKeys.Add(ev.Key ?? "");
                    // 上限を超えたら、急がない情報から落とす（メモリを食い続けない）
                    for (int i = 0; _dq.Count > MaxPending && i < _dq.Count; )
                    {
                        // Scans from the oldest item and removes non-urgent ones until the list
                        // fits, so urgent items are never dropped and can push the count above
                        // MaxPending. With 201 items and an Info item first, that one item is
                        // removed.
                        Item x = _dq[i];
                        if (!Urgent(x)) { _dq.RemoveAt(i); _dropped++; x.Discord = "省略（送信待ちが多すぎるため）"; Update(x); }
                        else i++;
                    }
                }
                if (toM) _mq.Enqueue(item);
                // Records the initial pending state; an item with no destination finishes here and
                // is logged immediately.
                Update(item);
            }
            // Signals are set after the lock is released, so a woken thread can take the lock
            // straight away.
            if (toD) _dSignal.Set();
            if (toM) _mSignal.Set();
        }

        /// <summary>
        /// Caller holds _lock. Builds text such as "discord: 送信待ち / mail: OK". The item counts as
        /// done when each destination is either null or has a non-empty result; only then is it
        /// written to the log once.
        /// </summary>
        private void Update(Item it)
        {
            var parts = new List<string>();
            if (it.Discord != null) parts.Add("discord: " + (it.Discord.Length > 0 ? it.Discord : "送信待ち"));
            if (it.Mail != null) parts.Add("mail: " + (it.Mail.Length > 0 ? it.Mail : "送信待ち"));
            if (parts.Count == 0) parts.Add(it.Paused ? "送らない（Discord への通知を止めています）" : "通知先が未設定");
            it.Rec.Result = string.Join(" / ", parts.ToArray());
            _version++;
            bool done = (it.Discord == null || it.Discord.Length > 0) && (it.Mail == null || it.Mail.Length > 0);
            if (done && !it.Logged)
            {
                it.Logged = true;
                AppendRecord(it.Rec);
                _log.Invoke("通知: " + it.Ev.Title + " -> " + it.Rec.Result);
            }
        }

        /// <summary>
        /// Copies the list only; the records in it are the same objects that Update keeps changing.
        /// </summary>
        public List<NotifyRecord> Snapshot() { lock (_lock) return new List<NotifyRecord>(_history); }

        /// Discord の送信待ちの一覧を空にし、残っていた通知の結果に理由を残す。消した件数を返す
        public int DropPendingDiscord(string why)
        {
            // Every queued item gets the given reason as its Discord result. An item still waiting
            // for mail stays unlogged until mail finishes. Retry counters restart, but
            // _nextDiscordAt is left as it is.
            int n;
            lock (_lock)
            {
                n = _dq.Count;
                foreach (var it in _dq) { it.Discord = why; Update(it); }
                _dq.Clear();
                _pendingKeys.Clear();
                _retry = 0;
                _failRetry = 0; // やり直しの待ちを最初からにする
            }
            return n;
        }

        /// 送信待ち・送信中の通知がある間だけ待つ（最長 ms ミリ秒）
        public void Flush(int ms)
        {
            // Polls every 50 ms and returns as soon as both queues are empty and neither thread is
            // mid-send, or when ms runs out. Both signals are set so the threads stop waiting and
            // start draining at once.
            _draining = true; _dSignal.Set(); _mSignal.Set();
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                bool busy;
                lock (_lock) busy = _dq.Count > 0 || _mq.Count > 0 || _sendingDiscord || _sendingMail;
                if (!busy) return;
                Thread.Sleep(50);
            }
        }

        // ===== メール送信スレッド（Discord のレート制限に巻き込まれない） =====
        private void RunMail()
        {
            while (!_stop)
            {
                Item it = null;
                lock (_lock)
                    if (_mq.Count > 0) { it = _mq.Dequeue(); _sendingMail = true; }
                if (it == null) { _mSignal.WaitOne(1000); continue; }
                string res;
                try
                {
                    string subject = Icon(it.Ev.Level) + " 【" + it.Ev.LevelJp + "】" + it.Ev.Title;
                    // Advice is used through .Length, so Advice must not be null.
                    string advice = it.Ev.Advice, body = it.Ev.At.ToString("MM/dd HH:mm:ss") + "\n" + it.Ev.Text + (advice.Length > 0 ? "\n→ " + advice : "");
                    res = Mail(_cfg().smtp, subject, body);
                }
                catch (Exception e) { res = "NG: " + e.Message; }
                // Any exception becomes an NG result, so the item always gets a final mail result
                // and the thread keeps running.
                lock (_lock) { it.Mail = res; _sendingMail = false; Update(it); }
            }
        }

        // ===== Discord 送信スレッド（待ち行列） =====
        // 急ぐ通知 = 情報以外のレベル、またはテスト送信（送り先の指定あり）
        private static bool Urgent(Item it)
        {
            // Info events are urgent only when they carry a Channel, which is true of test sends.
            return it.Ev.Level != Level.Info || it.Ev.Channel != null;
        }

        /// <summary>
        /// Each pass takes the lock, trims the queue while draining, and picks a batch once
        /// _nextDiscordAt has passed. The network call runs outside the lock so Push is never
        /// blocked by it. finally clears _sendingDiscord even when an exception is thrown, so Flush
        /// does not wait forever.
        /// </summary>
        private void RunDiscord()
        {
            while (!_stop)
            {
                List<Item> batch = null;
                try
                {
                    lock (_lock)
                    {
                        // While draining, Info items without a Channel are dropped unless their
                        // key is "stop". If the next send is more than 0.4 s away and no rate
                        // limit is in force, it is pulled in to 0.4 s from now.
                        if (_draining)
                        {
                            // 終了前は急ぐ通知と停止の通知に限って送る
                            for (int i = 0; i < _dq.Count;)
                            {
                                Item x = _dq[i];
                                if (x.Ev.Level == Level.Info && x.Ev.Channel == null && x.Ev.Key != "stop")
                                { _dq.RemoveAt(i); x.Discord = "省略（終了のため）"; Update(x); }
                                else i++;
                            }
                            // 終了前は送信の間隔を 0.4 秒に縮める（429 で待っている間は除く）
                            if (!_limited) { DateTime fast = DateTime.Now.AddSeconds(0.4); if ((_nextDiscordAt - DateTime.Now).TotalSeconds > 0.4) _nextDiscordAt = fast; }
                        }
                        if (_dq.Count > 0 && DateTime.Now >= _nextDiscordAt)
                        {
                            batch = Pick();
                            _sendingDiscord = true;
                        }
                    }
                    if (batch == null)
                    {
                        double wait = 1000;
                        lock (_lock)
                        {
                            // The wait runs until the next allowed send, kept between 20 and 1000
                            // ms. Due in 300 ms gives 300; due in 5 s gives 1000, after which the
                            // check repeats; already due gives 20.
                            if (_dq.Count > 0) wait = Math.Max(20, Math.Min(1000, (_nextDiscordAt - DateTime.Now).TotalMilliseconds));
                        }
                        _dSignal.WaitOne((int)wait);
                        continue;
                    }
                    SendDiscord(batch);
                }
                catch (Exception e) { _log.Invoke("通知スレッドで例外: " + e.Message); }
                finally { lock (_lock) _sendingDiscord = false; }
            }
        }

        /// <summary>
        /// Caller holds _lock. The oldest urgent item is sent alone, wherever it sits in the queue.
        /// Otherwise everything is Info: with batching off only the oldest item goes, and with
        /// batching on all queued items go as one summary.
        /// </summary>
        private List<Item> Pick()
        {
            var b = new List<Item>();
            foreach (var it in _dq) if (Urgent(it)) { b.Add(it); return b; }
            if (!_cfg().discord_batch_info) { b.Add(_dq[0]); return b; }
            b.AddRange(_dq);
            return b;
        }

        private void SendDiscord(List<Item> batch)
        {
            AppConfig cfg = _cfg();
            int lost;
            lock (_lock) lost = _dropped;
            // A single item goes as its own message unless overflow drops are still unreported and
            // the item is Info; then a one-item summary carries the drop notice. When the message
            // is single, lost is zeroed so _dropped is not reduced.
            bool single = batch.Count == 1 && (Urgent(batch[0]) || lost == 0); // 1 件なら個別に送る
            if (single) lost = 0;
            string body = single ? Single(batch[0].Ev) : Summary(batch, lost);
            Func<string, string, KeyValuePair<int, string>> hook = SendHook;
            DiscordResult r;
            if (hook == null)
                r = Discord(cfg.discord_webhook, body);
            else
            {
                KeyValuePair<int, string> hr = hook(cfg.discord_webhook, body);
                // A hooked 429 always waits 5 seconds; rate-window fields stay at -1 and so have
                // no effect.
                r = new DiscordResult { Status = hr.Key, Text = hr.Value ?? "", RetryAfter = hr.Key == 429 ? 5 : 0 };
            }
            string text = r.Text;
            double retryAfter = r.RetryAfter, resetAfter = r.ResetAfter;
            int remaining = r.Remaining;
            double fastSec = _draining ? 0.4 : cfg.discord_min_interval_seconds;
            List<MonEvent> gave = null;
            lock (_lock)
            {
                // On a 429 the batch stays in _dq with its Discord result empty, so Pick takes it
                // again after the wait. Result is written directly instead of through Update, so
                // nothing is logged yet. After three waits, a fourth 429 falls through; 429 is not
                // Transient, so it is recorded as the final NG.
                if (retryAfter > 0 && _retry < MaxRetry)
                {
                    _retry++;
                    _limited = true;
                    _nextDiscordAt = DateTime.Now.AddSeconds(retryAfter + 0.3);
                    foreach (var it in batch) { it.Discord = ""; it.Rec.Result = "discord: 429 のため " + retryAfter.ToString("0.#") + " 秒待って再送（" + _retry + " 回目）"; }
                    _version++;
                    _log.Invoke("Discord 429: " + retryAfter.ToString("0.##") + " 秒待って再送（" + _retry + "/" + MaxRetry + "）待ち " + _dq.Count + " 件");
                    return;
                }
                _retry = 0;
                // Connection errors and 5xx responses wait 30, 60 and then 120 s; the fourth
                // consecutive failure reaches the give-up path. The counter is shared, so a later
                // batch continues the same sequence until some attempt gets a final result.
                if (!r.Ok && r.Transient && !_draining && _failRetry < FailRetryDelaySec.Length) // 終了前はこの待ちを飛ばす
                {
                    int wait = FailRetryDelaySec[_failRetry];
                    _failRetry++;
                    _limited = false;
                    _nextDiscordAt = DateTime.Now.AddSeconds(wait);
                    _lastFail = DateTime.Now.ToString("HH:mm") + " " + text;
                    string why = FailWhy(text);
                    foreach (var it in batch) { it.Discord = ""; it.Rec.Result = "discord: 送れませんでした（" + why + "）。" + wait + " 秒後にやり直し（" + _failRetry + "/" + FailRetryDelaySec.Length + " 回目）"; }
                    _version++;
                    _log.Invoke("Discord 送信失敗: " + text + " → " + wait + " 秒後にやり直し（" + _failRetry + "/" + FailRetryDelaySec.Length + "）待ち " + _dq.Count + " 件");
                    return;
                }
                // Only true after all back-offs were used. A failure while draining or a 4xx is
                // final without being reported as given up.
                bool gaveUp = !r.Ok && r.Transient && _failRetry >= FailRetryDelaySec.Length; // やり直しを使い切っても送れなかった
                _failRetry = 0;
                DateTime now = DateTime.Now;
                // The summary that carried the drop notice was delivered, so that many drops no
                // longer need mentioning.
                if (r.Ok) { _dropped -= lost; _lastFail = ""; }
                else _lastFail = now.ToString("HH:mm") + " " + text;
                string verb = batch.Count > 1 ? text + "（" + batch.Count + " 件まとめて送信）" : text;
                if (gaveUp) verb += "（" + FailRetryDelaySec.Length + " 回やり直しても送れませんでした）";
                foreach (var it in batch)
                {
                    // Every item in the batch leaves the queue here with its final text. Its
                    // pending key is released either way, but the repeat timestamp is stored only
                    // on success, so a failed alert can be sent again when the same key next
                    // occurs.
                    _dq.Remove(it);
                    it.Discord = verb;
                    // 送れたときだけ抑止を記録する（送れなかった異常は、また起きたときに送り直せる）
                    if (it.Ev.Level == Level.Critical || it.Ev.Level == Level.Warn) { _pendingKeys.Remove(it.Ev.Key ?? ""); if (r.Ok) _lastSent[it.Ev.Key ?? ""] = now; }
                    Update(it);
                    if (gaveUp)
                    {
                        string why = FailWhy(text);
                        // Given-up events are Info with key "discord-fail". They go into history
                        // and the record file directly, never onto the Discord queue, and are
                        // handed to OnGaveUp later.
                        var gevt = MonEvent.Make(Level.Info, "discord-fail", "Discord へ送れませんでした（" + why + "）。" + it.Ev.Title,
                            it.Ev.At.ToString("MM/dd HH:mm:ss") + " の通知を " + FailRetryDelaySec.Length + " 回やり直しましたが送れませんでした。" + FailHint(why).Trim('（', '）'));
                        var grec = new NotifyRecord { At = gevt.At, Level = gevt.Level, Title = gevt.Title, Text = gevt.Text, Result = "送れませんでした（Discord には届いていません）" };
                        gevt.Notify = grec; // この通知自身に記録を結び付ける
                        _history.Insert(0, grec);
                        if (_history.Count > MaxPending) _history.RemoveRange(MaxPending, _history.Count - MaxPending);
                        AppendRecord(grec);
                        if (gave == null) gave = new List<MonEvent>();
                        gave.Add(gevt);
                    }
                }
                double interval = fastSec;
                _limited = false;
                // With a 1 s minimum interval, a remaining count of 0 and a reset-after of 2.5 s,
                // the next send waits 2.7 s and _limited is set. A missing header reads as -1 and
                // leaves the normal interval.
                if (remaining == 0 && resetAfter > interval) { interval = resetAfter + 0.2; _limited = true; } // 枠を使い切ったので、次枠の開始を待つ
                _nextDiscordAt = DateTime.Now.AddSeconds(interval);
            }
            Action<MonEvent> handler = OnGaveUp;
            if (gave != null && handler != null)
                foreach (var ev in gave)
                {
                    // Handlers run after the lock is released, so a handler that calls Push or
                    // takes time does not hold up the queues; each handler exception is logged and
                    // the rest still run.
                    try { handler.Invoke(ev); }
                    catch (Exception e) { _log.Invoke("通知の失敗イベントで例外: " + e.Message); }
                }
        }

        /// 送れなかったときの理由（先頭の NG の印を取る）。空なら「理由不明」
        private static string FailWhy(string result)
        {
            // "NG: 503 Service Unavailable" becomes "503 Service Unavailable"; null or a bare "NG"
            // becomes the unknown-reason text.
            string s = result ?? "";
            if (s.StartsWith("NG", StringComparison.Ordinal)) s = s.Substring(2).TrimStart(':', ' ');
            return s.Length > 0 ? s : "理由不明";
        }

        /// limit 字を超えたら切る（サロゲートペアの片方だけを残さない）
        internal static string Cut(string s, int limit)
        {
            // With limit 1900 and a high surrogate at index 1899, 1899 characters are kept so the
            // pair is not split. A null string is returned as null.
            if (s == null || s.Length <= limit) return s;
            int n = limit;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        private static string Icon(Level lv)
        {
            switch (lv)
            {
                case Level.Critical: return "🔴";
                case Level.Warn: return "🟠";
                case Level.Ok: return "🟢";
                default: return "ℹ️";
            }
        }

        /// <summary>
        /// Only Info events count as position changes; the four prefixes cover master and slave
        /// opens and closes.
        /// </summary>
        private static bool IsPosition(MonEvent ev)
        {
            string k = ev.Key ?? "";
            return ev.Level == Level.Info && (k.StartsWith("mopen-") || k.StartsWith("mclose-") || k.StartsWith("sopen-") || k.StartsWith("sclose-"));
        }

        private static string PositionLine(MonEvent ev)
        {
            return ev.At.ToString("HH:mm:ss") + " " + ev.Title;
        }

        private static bool IsMtWindow(MonEvent ev)
        {
            return ev.Level == Level.Info && (ev.Key ?? "").StartsWith("mt-window");
        }

        /// スレーブの情報の通知かどうか（send に送る設定かどうかを返す）
        private static bool IsSlaveInfo(MonEvent ev, AppConfig cfg, out bool send)
        {
            // Only Info levels match, so slave warnings are left to the abnormal rule.
            send = false;
            if (ev.Level != Level.Info) return false;
            string k = ev.Key ?? "";
            if (k.StartsWith("slave-wait-")) { send = cfg.notify_slave_wait; return true; }
            if (k.StartsWith("slave-skip-")) { send = cfg.notify_slave_skip; return true; }
            if (k.StartsWith("slave-hours-")) { send = cfg.notify_slave_hours; return true; }
            return false;
        }

        /// <summary>
        /// 動作している PC の負荷（CPU／メモリ／ディスク）の通知かどうか（send に送る設定かどうかを返す）
        /// </summary>
        private static bool IsPcLoad(MonEvent ev, AppConfig cfg, out bool send)
        {
            // Level is not checked, so the same setting covers high-load warnings and their "-ok"
            // recoveries.
            send = false;
            string k = ev.Key ?? "";
            if (k.StartsWith("pc-cpu-"))
            {
                send = cfg.notify_pc_cpu;
                return true;
            }
            if (k.StartsWith("pc-mem-"))
            {
                send = cfg.notify_pc_mem;
                return true;
            }
            if (k.StartsWith("pc-disk-"))
            {
                send = cfg.notify_disk;
                return true;
            }
            return false;
        }

        /// 1 日 1 回の生存の通知
        private static bool IsDailyAlive(MonEvent ev)
        {
            return ev.Level == Level.Info && ev.Key == AliveReport.DailyKey;
        }

        /// <summary>異常のほか、起動・一時停止・再開・停止のときに送る。</summary>
        private static bool IsAbnormal(MonEvent ev)
        {
            // Every non-Info event counts; Info events count only for the four lifecycle keys.
            if (ev.Level != Level.Info) return true;
            string k = ev.Key == null ? "" : ev.Key;
            return k == "start" || k == "pause" || k == "resume" || k == "stop";
        }

        /// <summary>
        /// ポジションの通知の文面:
        ///   ℹ️ 09:45:23 新規　マスター 口座
        ///   売り USDJPY 0.1ロット　161.822
        /// </summary>
        private static string PositionText(MonEvent ev)
        {
            // Callers check Pos for null first. Money and Compare are used through .Length, so
            // they must not be null. Open positions show the entry price; closes show the entry →
            // close prices and the money text.
            PosInfo p = ev.Pos;
            var sb = new StringBuilder();
            sb.Append("ℹ️ ").Append(ev.At.ToString("HH:mm:ss")).Append(' ').Append(p.Close ? (p.Partial ? "一部決済" : "決済") : "新規").Append('　').Append(p.IsMaster ? "マスター " : "スレーブ ").Append(p.Who);
            sb.Append('\n').Append(SideJp(p.Side)).Append(' ').Append(p.Symbol).Append(' ').Append(LotsText(p.Lots)).Append("ロット");
            if (!p.Close)
            {
                sb.Append('　').Append(ShmReader.Px(p.Price));
            }
            else
            {
                if (p.Money.Length > 0) sb.Append('　').Append(p.Money);
                sb.Append('\n').Append(ShmReader.Px(p.Price)).Append(" → ").Append(ShmReader.Px(p.ClosePrice));
            }
            if (p.Compare.Length > 0) sb.Append('\n').Append(p.Compare);
            return sb.ToString();
        }

        /// <summary>
        /// Sides other than BUY and SELL pass through unchanged.
        /// </summary>
        private static string SideJp(string side)
        {
            if (side == "BUY") return "買い";
            if (side == "SELL") return "売り";
            return side;
        }

        private static string LotsText(double v)
        {
            // At most two decimals and no trailing zeros: 1.50 → "1.5", 2 → "2".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// 1 件だけ送るときのメッセージ。本文が決めてあればその本文を送る
        private static string Single(MonEvent ev)
        {
            // A preset DiscordBody wins and is cut to DiscordLimit; position text is returned
            // without a cut.
            if (!string.IsNullOrEmpty(ev.DiscordBody))
                return Cut(ev.DiscordBody, DiscordLimit);
            if (IsPosition(ev))
            {
                if (ev.Pos == null) return "ℹ️ " + PositionLine(ev);
                return PositionText(ev);
            }
            string body = Icon(ev.Level) + " " + (ev.Level == Level.Info ? "" : "【" + ev.LevelJp + "】") + ev.Title
                + "\n" + ev.At.ToString("MM/dd HH:mm:ss") + "\n" + ev.Text;
            string advice = ev.Advice;
            if (advice.Length > 0) body += "\n→ " + advice;
            return Cut(body, DiscordLimit);
        }

        /// 送信待ちの複数件を 1 通にまとめる
        private static string Summary(List<Item> batch, int dropped)
        {
            // Lines are added until the next one would push past 1860 characters, leaving room for
            // the "others" note under Discord's 2000 limit. With 30 Info items where 25 fit, 25
            // are shown and "ほか 5 件" is added.
            var sb = new StringBuilder();
            if (dropped > 0) sb.Append("※送信待ちが多すぎたため、これより前の情報 ").Append(dropped).Append(" 件は省略しました\n");
            int shown = 0;
            bool first = true;
            foreach (var it in batch)
            {
                MonEvent ev = it.Ev;
                string line;
                if (!string.IsNullOrEmpty(ev.DiscordBody))
                    line = ev.DiscordBody; // 決めた本文どおり出す
                else if (IsPosition(ev))
                    line = ev.Pos != null ? PositionText(ev) : "ℹ️ " + PositionLine(ev);
                else
                {
                    string d = ev.Text ?? "";
                    int nl = d.IndexOf('\n');
                    if (nl >= 0) d = d.Substring(0, nl); // まとめるときは先頭の 1 行に限る
                    // Checked on the first line only; e.g. a 120-character line becomes 80
                    // characters plus an ellipsis.
                    if (d.Length > 80) d = d.Substring(0, 80) + "…"; // 1 件は 80 字までに切る
                    line = Icon(ev.Level) + " " + ev.At.ToString("HH:mm:ss") + " " + ev.Title + (d.Length > 0 ? " — " + d : "");
                }
                string add = (first ? "" : "\n\n") + line;
                if (sb.Length + add.Length > 1860) break;
                sb.Append(add);
                shown++;
                first = false;
            }
            if (shown < batch.Count) sb.Append("\n\n…ほか ").Append(batch.Count - shown).Append(" 件（明細は画面の「通知」タブ）");
            return sb.ToString();
        }

        private static double Num(string s)
        {
            // A null or unparsable value gives -1, which the callers treat as no wait and no
            // rate-window information.
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        /// <summary>
        /// Discord の Webhook に 1 通送る。結果の文は OK(コード) か NG: 理由。
        /// </summary>
        private DiscordResult Discord(string url, string body)
        {
            // Posts {"content": body} as UTF-8 JSON with a 10 s timeout. A 2xx response gives
            // "OK(code)" plus the rate-limit headers; other status codes arrive as WebException;
            // failures with no response leave Status at 0, which counts as transient.
            var r = new DiscordResult();
            try
            {
                var ser = new JavaScriptSerializer();
                byte[] bytes = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "content", body } }));
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "copytrade-monitor/1.0";
                req.Timeout = 10000;
                using (Stream st = req.GetRequestStream()) st.Write(bytes, 0, bytes.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    r.Remaining = (int)Num(resp.Headers["X-RateLimit-Remaining"]);
                    r.ResetAfter = Num(resp.Headers["X-RateLimit-Reset-After"]);
                    r.Status = (int)resp.StatusCode;
                    r.Text = "OK(" + (int)resp.StatusCode + ")";
                    return r;
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) r.Status = (int)resp.StatusCode;
                if (resp != null && resp.StatusCode == (HttpStatusCode)429)
                {
                    double wait = -1;
                    try
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                        {
                            // The wait comes from retry_after in the JSON body first, then the
                            // Retry-After header, then 5 s, and is capped at 120 s.
                            Match m = Regex.Match(sr.ReadToEnd(), "\"retry_after\"\\s*:\\s*([0-9.]+)");
                            if (m.Success) wait = Num(m.Groups[1].Value);
                        }
                    }
                    catch (Exception) { }
                    if (wait <= 0) wait = Num(resp.Headers["Retry-After"]);
                    if (wait <= 0) wait = 5;
                    r.RetryAfter = Math.Min(wait, 120); // 最長 120 秒
                }
                r.Text = "NG: " + (resp != null ? ((int)resp.StatusCode).ToString() + " " : "") + wex.Message;
                if (resp != null) resp.Close(); // エラーの答えも閉じて、接続を返す
                return r;
            }
            catch (Exception e)
            {
                r.Text = "NG: " + e.Message;
                return r;
            }
        }

        private string Mail(SmtpConfig s, string subject, string body)
        {
            try
            {
                var msg = new MailMessage();
                // From falls back to the login user. The recipient list is split on commas with
                // blanks skipped, the port defaults to 587, and SSL is always on.
                msg.From = new MailAddress(string.IsNullOrEmpty(s.from) ? s.user : s.from);
                foreach (var to in s.to.Split(','))
                    if (to.Trim().Length > 0) msg.To.Add(to.Trim());
                msg.Subject = "[コピートレードEA監視エージェント] " + subject;
                msg.SubjectEncoding = Encoding.UTF8;
                msg.Body = body;
                msg.BodyEncoding = Encoding.UTF8;
                using (var client = new SmtpClient(s.host, s.port <= 0 ? 587 : s.port))
                {
                    client.EnableSsl = true;
                    client.Timeout = 15000;
                    if (!string.IsNullOrEmpty(s.user))
                        client.Credentials = new NetworkCredential(s.user, s.password ?? "");
                    client.Send(msg);
                }
                return "OK";
            }
            catch (Exception e) { return "NG: " + e.Message; }
        }

        private void AppendRecord(NotifyRecord r)
        {
            // One tab-separated file per month, e.g. notify_202405.log. Newlines in the text
            // become " / " so each record stays on one line. Every shown caller holds _lock, so
            // writes do not interleave.
            string file = Path.Combine(AppConfig.RecordDir, "notify_" + DateTime.Now.ToString("yyyyMM") + ".log");
            RecordWriter.Append(file, string.Format("{0}\t{1}\t{2}\t{3}\t{4}\r\n", r.At.ToString("yyyy-MM-dd HH:mm:ss"), r.Level, r.Title, (r.Text ?? "").Replace("\n", " / "), r.Result));
        }

        /// Discord への送信 1 回の結果。Retry-After（429 のとき）と、レート制限の残り枠も返す。
        internal class DiscordResult
        {
            public int Status;
            /// <summary>
            /// Success is judged from Text, not Status, so a hooked reply with a 2xx code still
            /// fails unless its text starts with "OK".
            /// </summary>
            public bool Ok { get { return Text.StartsWith("OK", StringComparison.Ordinal); } }
            /// 待って送り直せば送れるかもしれない失敗か（接続できない・5xx）。4xx は送り直さない
            public bool Transient { get { return !Ok && (Status == 0 || Status >= 500); } }
            public string Text = "";
            public double RetryAfter;   // 429 のときだけ入る（秒）
            public int Remaining = -1;  // 残りの送信回数（枠）
            public double ResetAfter = -1; // 次の枠が開くまでの秒数
        }
    }
}
