/*
 * Follows the newest date-named log in a terminal's Logs folder and returns only the lines
 * appended since the last call. Start sets the read position to the current end, so lines already
 * in the file are not reported. Poll then rechecks the newest file name every 30 seconds, finishes
 * reading the old file before switching, and reads up to 1 MiB per call through ReadFrom. Bytes
 * after the last newline are kept in _carry and put in front of the next read, and the encoding is
 * decided from the file's first two bytes. Parse splits each returned line into time, source and
 * message, and Clock is a replaceable time source shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// YYYYMMDD.log を追記分だけ読む。日付ファイルの切り替わりを捕まえ、新しいファイルは先頭から読む。
    /// UTF-16 と判定したファイルは、改行で終わらない端数を持ち越す。
    /// </summary>
    public class LogTail
    {
        // 1回の読み込みの上限
        public const int MaxRead = 1 * 1024 * 1024;
        // 改行の無い持ち越しがこれを超えたら捨てる
        public const int CarryMax = 8 * 1024 * 1024;
        // ファイル名の確認間隔
        public const double NameCheckSeconds = 30.0;
        // 同じファイルにこの時間進みが無かったとき、ポーリングを10秒おきにする
        public const double DormantMinutes = 10.0;
        public const double DormantPollSeconds = 10.0;

        public readonly TerminalInfo Terminal;
        public string CurrentPath;

        /// <summary>
        /// Counts the bytes already taken from the file, including those still waiting in _carry.
        /// </summary>
        long _offset;               // 次に読む位置
        bool _started;
        /// <summary>
        /// Stays 0 until the first two bytes can be read, and goes back to 0 whenever the file is
        /// switched or recreated.
        /// </summary>
        int _enc;                   // 0=未定 1=UTF-16LE 2=それ以外
        byte[] _carry = new byte[0];  // 改行のない末尾
        DateTime _nextNameCheck = DateTime.MinValue;
        /// <summary>
        /// Last time a read found new bytes; it drives the switch to slow polling in Poll.
        /// </summary>
        DateTime _lastGrowth = DateTime.MinValue;
        /// <summary>
        /// MinValue means the next Poll reads immediately.
        /// </summary>
        DateTime _nextPoll = DateTime.MinValue;

        /// <summary>読んでいるファイルが UTF-16 か。判定が済むまでは null</summary>
        public bool? IsUtf16 { get { return _enc == 0 ? (bool?)null : _enc == 1; } }
        // ANSI は CP932（取れないときは UTF-8）
        static Encoding MakeAnsi() { try { return Encoding.GetEncoding(932); } catch (Exception) { return Encoding.UTF8; } }

        // ファイル先頭の2バイトで文字コードを決める（FF FE=UTF-16LE）。先頭がまだ読めないときは0
        public static int DetectEncoding(string path)
        {
            try {
                // Sharing ReadWrite and Delete lets the file be opened while the terminal is still
                // writing to it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    byte[] h = new byte[2];
                    int hn = fs.Read(h, 0, 2);
                    // A file shorter than two bytes returns 0, so the caller decides again on a
                    // later read.
                    if (hn < 2) return 0;
                    return (h[0] == 0xFF && h[1] == 0xFE) ? 1 : 2;
                }
            } catch (Exception) { return 0; }
        }

        // ファイル名 yyyyMMdd の日付。取れないときは今日
        public static DateTime DateOfPath(string path)
        {
            try {
                string stem = Path.GetFileNameWithoutExtension(path ?? "");
                DateTime d;
                // Only an eight-character stem in yyyyMMdd form parses; anything else, including a
                // null path, falls through to today's date.
                if (stem.Length == 8 && DateTime.TryParseExact(stem, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out d)) return d;
            } catch (Exception) { }
            return DateTime.Today;
        }

        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);   // 不正バイト列で例外を出す
        static readonly Encoding Ansi = MakeAnsi();

        /// <summary>ログのバイト列を文字にする。UTF-8 と読めなかったものは ANSI</summary>
        public static string DecodeText(byte[] data, int begin, int len, bool utf16)
        {
            if (utf16) return Encoding.Unicode.GetString(data, begin, len);
            // The strict decoder throws on an invalid byte sequence, and that exception is what
            // sends non-UTF-8 text to the CP932 decoder.
            try { return StrictUtf8.GetString(data, begin, len); }
            catch (DecoderFallbackException) { return Ansi.GetString(data, begin, len); }
        }

        public LogTail(TerminalInfo t) { Terminal = t; }
        public bool Started { get { return _started; } }

        string NewestPath()
        {
            string newest = null;
            try {
                foreach (string f in Directory.GetFiles(Terminal.LogsDir, "????????.log")) {
                    string name = Path.GetFileName(f);
                    // The name must be exactly 12 characters with a numeric stem; names of equal
                    // length compare ordinally, so the largest date-like name counts as newest.
                    if (name.Length != 12) continue;
                    long dummy;
                    if (!Int64.TryParse(name.Substring(0, 8), out dummy)) continue;
                    if (newest == null || String.CompareOrdinal(name, Path.GetFileName(newest)) > 0) newest = f;
                }
            } catch (Exception) { }
            // Null when the folder is missing, unreadable or has no matching file.
            return newest;
        }

        // 起動: 最新ファイルの末尾までを見たことにする（過去の事件の再通知を防ぐ）
        public void Start()
        {
            string path = NewestPath();
            _carry = new byte[0];
            if (path != null) {
                CurrentPath = path;
                // If the size can't be read, reading starts from 0 and the whole file is reported.
                try { _offset = new FileInfo(path).Length; } catch (Exception) { _offset = 0; }
                _enc = DetectEncoding(path);
                // For example, a UTF-16 file of 1001 bytes starts at 1000, which keeps reads on
                // two-byte character boundaries.
                if (_enc == 1 && (_offset & 1L) == 1L) _offset -= 1;   // UTF-16 は奇数の位置から読まない
            }
            _started = true;
            DateTime now = Clock();
            _nextNameCheck = now.AddSeconds(NameCheckSeconds);
            _lastGrowth = now;
            _nextPoll = DateTime.MinValue;
        }

        /// <summary>新しい行を返す。
        /// 同じファイルが DormantMinutes 進まないときは DormantPollSeconds おきに読む</summary>
        public List<string> Poll()
        {
            // Poll starts itself on first use, so calling Start first is optional.
            if (!_started) Start();
            var lines = new List<string>();
            DateTime now = Clock();
            // While slow polling is in effect, calls before _nextPoll return an empty list without
            // touching the file.
            if (now < _nextPoll) return lines;
            if (now >= _nextNameCheck) {
                _nextNameCheck = now.AddSeconds(NameCheckSeconds);
                string newest = NewestPath();
                if (newest != null && newest != CurrentPath) {
                    // 古いファイルの残りを読み切ってから切り替える
                    if (CurrentPath != null)
                        lines.AddRange(ReadFrom(CurrentPath));
                    CurrentPath = newest;
                    _offset = 0;   // 新しいファイルは先頭から読む
                    _carry = new byte[0];
                    _enc = 0;      // 文字コードの判定はそのファイルの先頭から
                    _lastGrowth = now;
                }
            }
            if (CurrentPath != null)
                lines.AddRange(ReadFrom(CurrentPath));
            // After 10 minutes without growth the next read waits 10 seconds; any growth resets
            // _lastGrowth in ReadFrom, and reading goes back to every call.
            bool dormant = (now - _lastGrowth).TotalMinutes >= DormantMinutes;
            _nextPoll = dormant ? now.AddSeconds(DormantPollSeconds) : DateTime.MinValue;
            return lines;
        }

        List<string> ReadFrom(string path)
        {
            var lines = new List<string>();
            long size;
            try { size = new FileInfo(path).Length; } catch (Exception) { return lines; }
            // A file that got shorter is treated as recreated and is read again from the start
            // with fresh state.
            if (size < _offset) { _offset = 0; _carry = new byte[0]; _enc = 0; }   // ファイルが作り直された
            if (size == _offset) return lines;
            _lastGrowth = Clock();   // 進みのあったときだけ更新する
            // When resuming mid-file, the chunk doesn't include the header, so the encoding comes
            // from the file's first bytes; if those can't be read yet, nothing is consumed and the
            // next call retries.
            if (_enc == 0 && _offset > 0) {   // 途中から読むときは先頭を見て決める
                _enc = DetectEncoding(path);
                if (_enc == 0) return lines;
            }

            byte[] data;
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    fs.Seek(_offset, SeekOrigin.Begin);
                    // Caps one read at MaxRead; a large backlog is picked up over several polls.
                    int len = (int)Math.Min(MaxRead, size - _offset);
                    data = new byte[len];
                    int n = fs.Read(data, 0, len);
                    if (n < len) Array.Resize(ref data, n);
                }
            } catch (Exception) { return lines; }
            // Computed before _offset advances: it is true only when carry plus this chunk starts
            // at byte 0, so the possible BOM is in buf.
            bool headerRead = (_offset - _carry.Length) == 0;   // ファイルの先頭から読んでいる
            _offset += data.Length;

            byte[] buf = new byte[_carry.Length + data.Length];
            Buffer.BlockCopy(_carry, 0, buf, 0, _carry.Length);
            Buffer.BlockCopy(data, 0, buf, _carry.Length, data.Length);

            int begin = 0;
            if (headerRead) {
                // With fewer than two bytes the BOM can't be judged yet, so everything is carried;
                // because _offset then equals the carry length, the next read still counts as a
                // header read.
                if (buf.Length < 2) { _carry = buf; return lines; }
                // Skipping the BOM also keeps it out of the carry, so later reads are no longer
                // header reads, but _enc is already set by then.
                if (buf[0] == 0xFF && buf[1] == 0xFE) { _enc = 1; begin = 2; }   // UTF-16LE の BOM を読み飛ばす
                else if (_enc == 0) _enc = 2;
            }
            bool utf16 = _enc == 1;

            // 最後の改行の直後の位置を探す
            int lastNL = -1;
            if (utf16) {
                // Scans backwards over even-aligned pairs from begin: with begin 2 and buf length
                // 9, the first i is 2 + 3*2 - 2 = 6, then 4, then 2, and the trailing odd byte
                // stays in the carry.
                for (int i = begin + ((buf.Length - begin) / 2) * 2 - 2; i >= begin; i -= 2)
                    if (buf[i] == 0x0A && buf[i + 1] == 0x00) { lastNL = i + 2; break; }
            } else {
                if (buf.Length > begin) {
                    // Searches from the last byte back over the buf.Length - begin bytes after
                    // begin.
                    int i = Array.LastIndexOf(buf, (byte)0x0A, buf.Length - 1, buf.Length - begin);
                    if (i >= begin) lastNL = i + 1;
                }
            }
            if (lastNL < 0) {
                _carry = Sub(buf, begin, buf.Length - begin);
                // A tail of more than 8 MiB without a newline is discarded, and those bytes are
                // never reported.
                if (_carry.Length > CarryMax) _carry = new byte[0];   // 壊れた大きな末尾
                return lines;
            }

            string text = DecodeText(buf, begin, lastNL - begin, utf16);
            // Splitting on \n leaves the text after the final newline as an empty last part, which
            // the loop skips; \r is trimmed and blank lines are dropped.
            var parts = text.Split('\n');
            for (int i = 0; i < parts.Length - 1; i++) {
                string t = parts[i].TrimEnd('\r');
                if (t.Trim().Length > 0) lines.Add(t);
            }
            // 改行のあとの残りは次の回へ持ち越す
            _carry = Sub(buf, lastNL, buf.Length - lastNL);
            return lines;
        }
        static byte[] Sub(byte[] src, int at, int len)
        {
            byte[] r = new byte[len];
            if (len > 0) Buffer.BlockCopy(src, at, r, 0, len);
            return r;
        }

        // "HH:mm:ss.fff" の形か
        static bool LooksLikeTime(string s)
        {
            return s.Length == 12 && s[2] == ':' && s[5] == ':' && s[8] == '.'
                && Char.IsDigit(s[0]) && Char.IsDigit(s[1]) && Char.IsDigit(s[11]);
        }

        /// <summary>
        /// Static and shared by every instance, so assigning another delegate, for example in
        /// tests, changes the time all LogTail objects see.
        /// </summary>
        public static Func<DateTime> Clock = delegate { return DateTime.UtcNow; };

        public static LogRecord Parse(string line)
        {
            string[] c = line.Split('\t');
            // Short form: the second column looks like "HH:mm:ss.fff"; only the separators and the
            // digits at positions 0, 1 and 11 are checked.
            if (c.Length >= 3 && LooksLikeTime(c[1])) {
                // 短い形。本文が "ソース: 本文" のときだけソースを分ける
                string text = c.Length == 3
                    ? c[2]
                        : String.Join("\t", c, 2, c.Length - 2);
                int q = text.IndexOf(": ", StringComparison.Ordinal);
                // The source is split off only when the text before the first ": " has a comma
                // after index 0 and no '[': "A, B: msg" gives Source "A, B" and Msg "msg", while
                // "[x], y: msg" stays whole.
                bool hasSource = q > 0 && text.IndexOf(',', 0, q) > 0 && text.IndexOf('[', 0, q) < 0;
                return new LogRecord {
                    Time = c[1],
                    Source = hasSource ? text.Substring(0, q) : "",
                    Msg = (hasSource ? text.Substring(q + 2) : text).Trim()
                };
            }
            // The long form needs at least five tab-separated columns: time in the third, source
            // in the fourth, and the rest rejoined with tabs as the message; fewer columns give
            // null, which callers must handle.
            if (c.Length < 5) return null;
            return new LogRecord
            {
                Time = c[2],
                Source = c[3],
                Msg = String.Join("\t", c, 4, c.Length - 4).Trim()
            };
        }
    }
}
