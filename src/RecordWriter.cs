/*
 * Buffers text appended to files per path and writes it from one background thread, so callers do
 * not wait on disk. Append adds text to _pending under _lock and starts the thread on first use.
 * The thread calls FlushIfDue every FlushMs, which after a failure holds off until _retryAtMs.
 * Flush takes a snapshot, clears the buffers, writes outside _lock, returns failed text to _stuck,
 * and tracks how long writes have failed so OnStuck can be told. The total text held is capped,
 * and overflow is counted and later noted in a monitor_ file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 記録ファイルへの追記を溜めておき、裏のスレッドでまとめて書く。
    /// 書けない間は溜めたまま、少し待ってから書き直す。
    /// </summary>
    public static class RecordWriter
    {
        /// <summary>
        /// Milliseconds between flush attempts.
        /// </summary>
        public static int FlushMs = 300;
        /// <summary>
        /// Milliseconds to wait after a failed flush before trying again.
        /// </summary>
        public static int RetryMs = 5000;
        /// <summary>
        /// With these defaults, the first report comes after 30 seconds of failing and repeats no
        /// more than every 10 minutes.
        /// </summary>
        public static int StuckReportSeconds = 30;
        public static int StuckReportIntervalMinutes = 10;

        /// <summary>
        /// Counts characters, not bytes, across both pending and stuck text.
        /// </summary>
        private const int MaxPendingChars = 8 * 1024 * 1024;   // これを超える分は捨てて数だけ数える

        private static readonly object _lock = new object();
        private static readonly object _flushLock = new object();
        private static readonly Dictionary<string, StringBuilder> _pending = new Dictionary<string, StringBuilder>();
        /// <summary>
        /// Text from failed writes. Flush writes it ahead of newer pending text for the same path,
        /// which keeps the file in time order.
        /// </summary>
        private static readonly Dictionary<string, string> _stuck = new Dictionary<string, string>();   // 書けずに戻した分
        /// <summary>
        /// Paths in first-append order, which is the order in which files are written.
        /// </summary>
        private static readonly List<string> _order = new List<string>();
        private static int _pendingChars;
        private static Thread _thread;
        private static int _dropped;
        private static long _retryAtMs;
        private static long _stuckSinceMs;
        private static long _stuckReportedMs;
        private static string _lastWriteError = "";

        /// <summary>書けない状態が続いた時に知らせる文を受け取る。</summary>
        public static Action<string> OnStuck;

        public static void Append(string path, string text)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(text)) return;
            lock (_lock)
            {
                // Text that would pass the cap is discarded whole and counted as one, even when it
                // holds several lines.
                if (_pendingChars + text.Length > MaxPendingChars) { _dropped++; return; }
                StringBuilder sb;
                if (!_pending.TryGetValue(path, out sb))
                {
                    sb = new StringBuilder();
                    _pending[path] = sb;
                    if (!_order.Contains(path)) _order.Add(path);
                }
                sb.Append(text);
                _pendingChars += text.Length;
                // Started once, under the lock. The thread never exits and is a background thread,
                // so it does not keep the process alive.
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "record-writer" };
                    _thread.Start();
                }
            }
        }

        public static int PendingChars { get { lock (_lock) return _pendingChars; } }

        public static int DroppedPending { get { lock (_lock) return _dropped; } }

        public static double StuckSeconds
        {
            // Zero while writes are succeeding.
            get { lock (_lock) return _stuckSinceMs == 0 ? 0 : (MonoClock.Ms - _stuckSinceMs) / 1000.0; }
        }

        public static string LastWriteError { get { lock (_lock) return _lastWriteError; } }

        private static void Run()
        {
            while (true)
            {
                Thread.Sleep(FlushMs);
                // Exceptions are swallowed so the loop keeps running.
                try { FlushIfDue(); } catch (Exception) { }
            }
        }

        private static void FlushIfDue()
        {
            lock (_lock)
            {
                if (_retryAtMs != 0 && MonoClock.Ms < _retryAtMs) return;   // 失敗した直後は少し待つ
            }
            Flush();
        }

        public static void Flush()
        {
            string report = null;
            // Serializes the background flush with any explicit Flush call, so two snapshots never
            // write to one file at once and appends keep their order.
            lock (_flushLock)
            {
                List<KeyValuePair<string, string>> batch;
                int dropped;
                lock (_lock)
                {
                    // With nothing queued, the method returns and leaves the retry and stuck state
                    // unchanged.
                    if (_order.Count == 0) return;
                    batch = new List<KeyValuePair<string, string>>(_order.Count);
                    foreach (var path in _order)
                    {
                        string stuck;
                        StringBuilder sb;
                        _stuck.TryGetValue(path, out stuck);
                        _pending.TryGetValue(path, out sb);
                        string text = (sb != null && sb.Length != 0)
                            ? (stuck == null ? sb.ToString() : stuck + sb.ToString())
                            : (stuck ?? "");
                        if (text.Length > 0) batch.Add(new KeyValuePair<string, string>(path, text));
                    }
                    // Clearing under the lock means appends made during the writes below go into
                    // fresh buffers for the next flush.
                    _pending.Clear();
                    _stuck.Clear();
                    _order.Clear();
                    _pendingChars = 0;
                    dropped = _dropped;
                    _dropped = 0;
                }

                bool failed = false;
                string error = null;
                foreach (var kv in batch)
                {
                    var text = kv.Value;
                    bool withDropNote = false;
                    // 捨てた行があれば、監視の記録に一行書き添える
                    if (dropped > 0 && Path.GetFileName(kv.Key).StartsWith("monitor_", StringComparison.Ordinal))
                    {
                        text = text + DateTime.Now.ToString("HH:mm:ss") + " 記録が書けない状態が続いたため " + dropped + " 行を書けませんでした\r\n";
                        withDropNote = true;
                    }
                    try
                    {
                        var dir = Path.GetDirectoryName(kv.Key);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.AppendAllText(kv.Key, text, new UTF8Encoding(false));
                        // Once written, the count is cleared, so only the first monitor_ file gets
                        // the note.
                        if (withDropNote) dropped = 0;
                    }
                    catch (Exception ex)
                    {
                        failed = true;
                        error = ex.GetType().Name + ": " + ex.Message;
                        // The text is kept without the note. The drop count still stands and is
                        // added back below, so the note is rebuilt on the next success rather than
                        // stored twice.
                        var keep = withDropNote ? kv.Value : text;
                        lock (_lock)
                        {
                            // Put at the front so the retried path is written first next time.
                            if (!_order.Contains(kv.Key)) _order.Insert(0, kv.Key);
                            string earlier;
                            if (_stuck.TryGetValue(kv.Key, out earlier)) keep = earlier + keep;
                            if (_pendingChars + keep.Length <= MaxPendingChars)
                            {
                                _stuck[kv.Key] = keep;
                                _pendingChars += keep.Length;
                            }
                            else
                            {
                                // If the retry text would pass the cap, its lines are counted as
                                // dropped: "a\nb\n" counts as 2, and text without a newline counts
                                // as 1.
                                _dropped += Math.Max(1, keep.Split('\n').Length - 1);
                            }
                        }
                    }
                }

                lock (_lock)
                {
                    // Drops not yet noted, because no monitor_ file was written, carry over to the
                    // next flush.
                    if (dropped > 0) _dropped += dropped;
                    long now = MonoClock.Ms;
                    if (failed)
                    {
                        // Every further failed flush pushes the retry time out again.
                        _retryAtMs = now + RetryMs;
                        _lastWriteError = error ?? "";
                        if (_stuckSinceMs == 0)
                        {
                            _stuckSinceMs = now;
                        }
                        else if (now - _stuckSinceMs >= StuckReportSeconds * 1000L
                                 && (_stuckReportedMs == 0 || now - _stuckReportedMs >= StuckReportIntervalMinutes * 60000L))
                        {
                            // With the defaults, failures at 0 s and every few seconds after
                            // trigger a report once 30 s have passed, and the next report comes 10
                            // minutes after that.
                            _stuckReportedMs = now;
                            report = "記録を " + (int)((now - _stuckSinceMs) / 1000) + " 秒以上書けていません（" + _lastWriteError + "）。書けるようになったら溜まった分をまとめて書きます";
                        }
                    }
                    else
                    {
                        // One fully successful flush clears all stuck tracking.
                        _retryAtMs = 0;
                        _stuckSinceMs = 0;
                        _stuckReportedMs = 0;
                        _lastWriteError = "";
                    }
                }
            }

            // The callback runs after every lock is released, and its exceptions are swallowed, so
            // a slow or failing handler does not hold up Append or later flushes.
            var cb = OnStuck;
            if (report != null && cb != null)
            {
                try { cb(report); } catch (Exception) { }
            }
        }
    }
}
