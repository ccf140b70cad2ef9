/*
 * Tracks each account's connection to the broker server by turning MT4/MT5 operation-log lines
 * into events with Parse and folding them into per-login state with Apply. Seed replays the tail
 * of a log at start-up without producing events. Feed handles each new line and returns a warning
 * when an outage lines up with a trade mismatch registered by MarkPending. CauseFor and
 * RecoverNote read the same state to add text to alert and recovery notifications, using alert
 * start times kept by NoteAlert and NoteRecovered. After ResolvePending marks a mismatch
 * recovered, TakeLateCauses reports a cause that was logged later, or drops the entry once
 * LateMinutes pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// MT4/MT5 と業者のサーバーとの接続の変化を、操作ログから読む。
    ///
    /// 接続が切れた・戻った・ログインできなくなった時刻と理由は操作ログにだけ残る。
    /// 接続が切れていると取引はできないので、約定の不一致の原因として知らせる。
    ///
    /// ここでは操作ログを読むだけで、MT4/5 には何も送りません。
    public class ConnWatch
    {
        /// <summary>
        /// Fixed advice text for the user about a lost connection.
        /// </summary>
        public const string AdviceLost = "業者のサーバーか回線の問題です。MT4/5 は自動で再接続を試みますので、数分待ってください。戻らないときは、MT4/5 の右下の接続の表示を見て、再ログイン（ファイル → 取引口座にログイン）するか、業者の状況と VPS のインターネットを確認してください。";

        /// 口座の状態（操作ログから）。
        private readonly Dictionary<string, ConnState> _st = new Dictionary<string, ConnState>();
        /// MT4/5 の起動時刻（ターミナルごと）。
        private readonly Dictionary<string, DateTime> _termStart = new Dictionary<string, DateTime>();
        /// 約定不一致のうち原因を追っているもの（MT4/MT5 の接続イベントが遅れて書かれることがある）。
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// 通知した通信乖離の始まった時刻。
        private readonly Dictionary<string, DateTime> _alertStart = new Dictionary<string, DateTime>();
        /// <summary>
        /// Logins whose alert NoteRecovered has marked as ended; the next NoteAlert for such a
        /// login records a new start instead of keeping the old one.
        /// </summary>
        private readonly HashSet<string> _alertEnded = new HashSet<string>();

        /// <summary>
        /// Every account pattern needs the line to start with the quoted login number, captured as
        /// group 1. Group 2 is the bracketed reason here and the server name in the others; the
        /// authorization failure also captures a reason in parentheses as group 3.
        /// </summary>
        private static readonly Regex Mt4Fail = new Regex(@"^'(\d+)':\s*(?:connect failed|datacenter connecting failed)\s*\[(.*?)\]");
        private static readonly Regex Mt4Login = new Regex(@"^'(\d+)':\s*login (?:datacenter )?on (.+?) through ");
        private static readonly Regex Mt5Lost = new Regex(@"^'(\d+)':\s*connection to (.+?) lost");
        /// <summary>
        /// The lazy capture followed by \s*$ keeps trailing spaces out of the server name.
        /// </summary>
        private static readonly Regex Mt5Closed = new Regex(@"^'(\d+)':\s*disconnected from (\S.*?)\s*$");
        private static readonly Regex Mt5AuthFail = new Regex(@"^'(\d+)':\s*authorization on (.+?) failed \((.*?)\)");
        private static readonly Regex Mt5Auth = new Regex(@"^'(\d+)':\s*authorized on (.+?) through ");
        /// <summary>
        /// Terminal start and stop lines do not begin with a quote; the stop pattern also accepts
        /// lines that begin with an exit, stopped or shutdown code, which may be negative.
        /// </summary>
        private static readonly Regex TermStart = new Regex(@"\bbuild \d+ started\b");
        private static readonly Regex TermStop = new Regex(@"\bbuild \d+ stopped\b|^(?:exit with code|stopped with|shutdown with) -?\d+");

        /// 通知のどれだけ前までの切断を、その通知の原因として見るか。
        public static double PendingMinutes = 10;
        /// 通知のすぐ前後にあった切断だけを当てはめる。無関係な切れ方を混ぜない。
        public static double RelevantHours = 24;
        /// 起動時に読むログ末尾のバイト数。
        public static int SeedBytes = 64 * 1024;
        /// 起動直後は切・入が交互に出る（接続自体は戻っている）。
        public static double StartupSeconds = 60;
        /// 通知のどれだけ後の切断まで「その原因だった」と見るか。
        public static double AfterAlertSeconds = 3;
        /// つないですぐ切れるような記録は「戻った」と数えない。
        public static double MinCauseSeconds = 5;
        /// 通知のこの分数より前に戻っていた記録は、その通知の手掛かりにしない。
        public static double BackBeforeAlertMinutes = 2;
        /// 切れたまま長いものは本文の書きぶりだけ変える。
        public static double LongLostMinutes = 10;
        /// 回復の後で何分原因を待つか。
        public static double LateMinutes = 10;

        /// <summary>
        /// One trade mismatch waiting for a cause: At is when it was flagged, RecoveredAt is set by
        /// ResolvePending, and Found together with the Cause fields holds a loss logged after that
        /// recovery.
        /// </summary>
        private class Pending
        {
            public DateTime At;
            public DateTime? RecoveredAt;
            public bool Found;
            public DateTime CauseAt;
            public string Title = "";
            public string CauseReason = "";
            public string CauseRaw = "";
        }

        /// 操作ログの 1 行から、つながる／つながらないの記録を読む。接続と無関係な行は null。
        public static ConnEvent Parse(string msg, string logTime, DateTime date)
        {
            if (string.IsNullOrEmpty(msg)) return null;
            // ターミナルの「始まった／終わった」。口座には属さないので先に取る。
            if (msg[0] != '\'')
            {
                // Cheap substring checks reject most lines before any regex runs.
                if (msg.IndexOf("build ", StringComparison.Ordinal) < 0
                    && msg.IndexOf(" with ", StringComparison.Ordinal) < 0) return null;
                // A start gives Term 1 and a stop gives -1; 0 means the line is not a terminal
                // record and is dropped.
                int term = TermStart.IsMatch(msg) ? 1 : (TermStop.IsMatch(msg) ? -1 : 0);
                if (term == 0) return null;
                return new ConnEvent { Term = term, Raw = msg.Trim(), At = TimeOf(logTime, date) };
            }
            // 口座の記録には行頭に「'番号':」が付く。
            if (msg.IndexOf("connect", StringComparison.Ordinal) < 0
                && msg.IndexOf("login ", StringComparison.Ordinal) < 0
                && msg.IndexOf("authoriz", StringComparison.Ordinal) < 0
                && msg.IndexOf("disconnected", StringComparison.Ordinal) < 0) return null;
            // Failure and loss patterns are tried before the successful login patterns, and the
            // first match fills Login, the Lost or Closed flag, Server and Reason.
            var ev = new ConnEvent { Raw = msg.Trim(), At = TimeOf(logTime, date) };
            Match m;
            // An MT4 failure line carries no server, so only the reason is set.
            if ((m = Mt4Fail.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Lost = true; ev.Reason = ReasonJp(m.Groups[2].Value); return ev; }
            if ((m = Mt5Lost.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Lost = true; ev.Server = m.Groups[2].Value; ev.Reason = "接続が切れました"; return ev; }
            if ((m = Mt5Closed.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Closed = true; ev.Server = m.Groups[2].Value; ev.Reason = "MT5 を閉じたか、口座を切り替えました"; return ev; }
            if ((m = Mt5AuthFail.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Lost = true; ev.Server = m.Groups[2].Value; ev.Reason = "ログインできません（" + ReasonJp(m.Groups[3].Value) + "）"; return ev; }
            // Successful logins set no Reason and have Lost false, which Apply treats as a
            // reconnect.
            if ((m = Mt4Login.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Lost = false; ev.Server = m.Groups[2].Value; return ev; }
            if ((m = Mt5Auth.Match(msg)).Success)
            { ev.Login = m.Groups[1].Value; ev.Lost = false; ev.Server = m.Groups[2].Value; return ev; }
            return null;
        }

        /// 切断の理由を分かる言葉にする。
        public static string ReasonJp(string r)
        {
            // Known phrases are matched in Japanese exactly and in English ignoring case, then
            // mapped to fixed wording. Any other text is returned trimmed, and null or empty input
            // gives the unknown-reason text.
            string s = (r ?? "").Trim();
            if (s.IndexOf("回線不通", StringComparison.Ordinal) >= 0 || s.IndexOf("No connection", StringComparison.OrdinalIgnoreCase) >= 0) return "回線不通（サーバーにつながりません）";
            if (s.IndexOf("コモンエラー", StringComparison.Ordinal) >= 0 || s.IndexOf("Common error", StringComparison.OrdinalIgnoreCase) >= 0) return "コモンエラー";
            if (s.IndexOf("無効な口座", StringComparison.Ordinal) >= 0 || s.IndexOf("Invalid account", StringComparison.OrdinalIgnoreCase) >= 0) return "口座が無効（口座番号・パスワード・サーバーを確認）";
            if (s.IndexOf("Old version", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("古いバージョン", StringComparison.Ordinal) >= 0) return "MT4/5 の版が古い";
            return s.Length == 0 ? "理由不明" : s;
        }

        /// 操作ログの時刻 "hh:mm:ss.fff"。日付はファイルのものを当てる。
        private static DateTime TimeOf(string logTime, DateTime date)
        {
            string s = (logTime ?? "").Trim();
            TimeSpan ts;
            // Only the first eight characters are parsed, so milliseconds are dropped:
            // "14:03:27.512" with a file date gives 14:03:27 on that day.
            if (s.Length >= 8 && TimeSpan.TryParseExact(s.Substring(0, 8), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out ts))
                return date.Date + ts;
            // A time that cannot be read falls back to the current clock time.
            return DateTime.Now;
        }

        /// 時刻の書きぶり（当日なら時刻だけ、それ以外は日付も）。
        public static string Hms(DateTime t, DateTime reference)
        {
            // A time on the same calendar day as reference shows only the time; a time on any
            // other day also shows the month and day in front.
            return t.Date == reference.Date ? t.ToString("HH:mm:ss") : t.ToString("MM/dd HH:mm:ss");
        }

        /// 接続が切れていた時間の書きぶり。
        public static string DurConn(TimeSpan t)
        {
            // Seconds are rounded and raised to at least 1: 0.3 s shows as 1 秒, 125 s as 2 分 5 秒,
            // 120 s as 2 分. From 600 s on, AliveWords.Dur does the formatting.
            long s = (long)Math.Round(t.TotalSeconds);
            if (s < 1) s = 1;
            if (s < 60) return s + " 秒";
            if (s < 600) return (s / 60) + " 分" + (s % 60 > 0 ? " " + (s % 60) + " 秒" : "");
            return AliveWords.Dur(t);
        }

        /// <summary>
        /// Null for an empty login or one that no record has named yet.
        /// </summary>
        public ConnState Of(string login)
        {
            ConnState s; return !string.IsNullOrEmpty(login) && _st.TryGetValue(login, out s) ? s : null;
        }
        /// <summary>
        /// True when the outage began within StartupSeconds of the terminal's start line and its
        /// latest loss record is no more than StartupSeconds after the first. This is the flapping
        /// seen right after launch, and it is never treated as a cause.
        /// </summary>
        private static bool StartupOnly(ConnState s)
        {
            return s.LostAtStartup && (s.LastLostAt - s.LostAt).TotalSeconds <= StartupSeconds;
        }

        /// 読んだ 1 行を当てはめる。口座の記録だけを返す（MT4/5 の始まり／終わりは当てはめるだけ）。
        public List<MonEvent> Feed(ConnEvent e, string terminal)
        {
            var events = new List<MonEvent>();
            var s = Apply(e, terminal);
            // Reconnects, closes and terminal start or stop lines update state but never produce
            // an event.
            if (s == null || !e.Lost) return events;

            // 遅れて原因が見つかるかもしれない通知。
            Pending p;
            // Only a login with a pending mismatch can produce an event, and startup flapping is
            // skipped.
            if (!_pending.TryGetValue(e.Login, out p) || StartupOnly(s)) return events;

            // Once recovery has been reported, only the first loss timed from PendingMinutes
            // before the mismatch to AfterAlertSeconds after it is stored, for TakeLateCauses to
            // report later.
            if (p.RecoveredAt != null)
            {
                // 回復の通知はもう出た。回復の後から書かれた切れ方だけを受け取る。
                if (!p.Found && e.At <= p.At.AddSeconds(AfterAlertSeconds) && e.At >= p.At.AddMinutes(-PendingMinutes))
                { p.Found = true; p.CauseAt = e.At; p.CauseReason = e.Reason; p.CauseRaw = e.Raw; }
                return events;
            }
            // The outage must begin no later than AfterAlertSeconds after the mismatch and no more
            // than RelevantHours before it, and its latest loss must fall within PendingMinutes
            // before it. With the defaults and a mismatch at 10:00:00, an outage from 09:55
            // repeated at 09:58 qualifies; one starting at 10:00:05 does not.
            if (s.LostAt <= p.At.AddSeconds(AfterAlertSeconds) && (p.At - s.LostAt).TotalHours <= RelevantHours
                && s.LastLostAt >= p.At.AddMinutes(-PendingMinutes))
            {
                // Removing the entry first means each mismatch gives at most one warning from this
                // path.
                _pending.Remove(e.Login);
                events.Add(LostEvent(s, p));
            }
            return events;
        }

        /// <summary>
        /// Returns the login's state after the change, or null for terminal records and for records
        /// without a login.
        /// </summary>
        private ConnState Apply(ConnEvent e, string terminal)
        {
            if (e.Term != 0)
            {
                // どのターミナルかが分からないものには当てはめない。
                if (string.IsNullOrEmpty(terminal)) return null;
                // A start only records its time, which the loss branch below uses to spot startup
                // flapping.
                if (e.Term > 0) { _termStart[terminal] = e.At; return null; }
                // 終わった：そのターミナルの口座は「閉じた」とする。
                foreach (var v in _st.Values)
                    if (v.Terminal == terminal && !v.Closed) { v.Lost = false; v.Closed = true; v.ClosedAt = e.At; }
                // On a stop, every account last seen on that terminal and not yet closed is marked
                // closed at the stop time; null keeps Feed silent.
                return null;
            }
            if (string.IsNullOrEmpty(e.Login)) return null;
            ConnState s;
            if (!_st.TryGetValue(e.Login, out s))
            {
                // A new login starts with LostAt at DateTime.MinValue, which the other methods
                // read as no outage recorded.
                s = new ConnState { Login = e.Login, LostAt = DateTime.MinValue };
                _st[e.Login] = s;
            }
            // Terminal and server are overwritten only by non-empty values, so an MT4 failure line
            // keeps the server learned earlier.
            if (!string.IsNullOrEmpty(terminal)) s.Terminal = terminal;
            if (e.Server.Length > 0) s.Server = e.Server;

            if (e.Closed)
            {
                // 画面を閉じたか口座を切り替えた。
                s.Lost = false;
                s.Closed = true;
                s.ClosedAt = e.At;
                return s;
            }
            if (e.Lost)
            {
                // Only the first loss of an outage sets LostAt and clears BackAt. Repeats advance
                // LastLostAt, Reason and Raw, so LostAt keeps the start of the outage.
                if (!s.Lost)
                {
                    s.Lost = true; s.LostAt = e.At; s.BackAt = null; s.Closed = false;
                    // その切れ方がターミナルの起動直後のものかどうか。
                    DateTime ts;
                    // With StartupSeconds at 60, a loss 40 s after the terminal's start line
                    // counts as startup; one at 90 s does not.
                    s.LostAtStartup = !string.IsNullOrEmpty(s.Terminal) && _termStart.TryGetValue(s.Terminal, out ts)
                        && e.At >= ts && (e.At - ts).TotalSeconds <= StartupSeconds;
                }
                s.LastLostAt = e.At; s.Reason = e.Reason; s.Raw = e.Raw;
                return s;
            }
            // つながった：切れていたなら戻った時刻を記録する。
            if (s.Lost)
            {
                // LostAt is kept, so BackAt minus LostAt gives the outage length used by CauseFor,
                // RecoverNote and TakeLateCauses.
                s.Lost = false; s.BackAt = e.At; s.Closed = false;
                return s;
            }
            else if (!s.Closed && s.BackAt != null)
            {
                // すでに戻りを記録済みで 60 秒以内の繰り返し：何もしない。
                double back = (e.At - s.BackAt.Value).TotalSeconds;
                if (back >= 0 && back < 60) return s;
                // 60〜300 秒 の繰り返し：戻り時刻だけ更新する。
                if (back >= 0 && back <= 300 && s.LostAt > DateTime.MinValue)
                { s.BackAt = e.At; return s; }
                // 300 秒以上経過して繰り返し → 新しいつながり：以下へ。
            }
            // Every other login line starts fresh with no outage. That covers a first login, one
            // after a close, one with no recorded return, one out of order, and one beyond the 60
            // and 300 second windows.
            s.Lost = false; s.Closed = false; s.LostAt = DateTime.MinValue; s.LostAtStartup = false; s.BackAt = e.At;
            return s;
        }

        /// 約定不一致を見つけたとき：原因を追う口座として覚える。
        public void MarkPending(string login, DateTime at, string title)
        {
            if (string.IsNullOrEmpty(login)) return;
            if (_pending.ContainsKey(login)) return;   // すでに追っているときは最初のものを保つ
            // The title is kept for the text of the later warning or late-cause event.
            _pending[login] = new Pending { At = at, Title = title ?? "" };
        }
        /// <summary>
        /// Stops tracking without reporting anything.
        /// </summary>
        public void ClearPending(string login) { if (!string.IsNullOrEmpty(login)) _pending.Remove(login); }
        internal bool HasPending(string login)
        {
            return !string.IsNullOrEmpty(login) && _pending.ContainsKey(login);
        }
        /// 回復を通知した口座：回復の時刻を覚え、その後から分かる原因を待つ。
        public void ResolvePending(string login, DateTime at)
        {
            // Only the first recovery time is kept, and logins that are not pending are ignored.
            Pending p;
            if (!string.IsNullOrEmpty(login) && _pending.TryGetValue(login, out p) && p.RecoveredAt == null) p.RecoveredAt = at;
        }

        /// 通知した通信乖離の始まり。回復する前の再通知では始まりを変えない。
        public void NoteAlert(string login, DateTime at)
        {
            if (string.IsNullOrEmpty(login)) return;
            // A start is recorded for a first alert or after NoteRecovered; a repeat alert while
            // still unrecovered keeps the original start.
            if (!_alertStart.ContainsKey(login) || _alertEnded.Contains(login))
            {
                _alertStart[login] = at;
                _alertEnded.Remove(login);
            }
        }
        public void NoteRecovered(string login)
        {
            // Only a login with a recorded start can be marked ended; the start itself stays for
            // RecoverNote to read.
            if (!string.IsNullOrEmpty(login) && _alertStart.ContainsKey(login)) _alertEnded.Add(login);
        }
        internal DateTime? AlertStart(string login)
        {
            DateTime t;
            return !string.IsNullOrEmpty(login) && _alertStart.TryGetValue(login, out t) ? t : (DateTime?)null;
        }

        /// 通知の本文に足す一行（関連があれば）。known は関連があれば true（返り値が空でも）。
        public string CauseFor(string login, DateTime eventAt, out bool known)
        {
            // known means the state relates to this event even when no text is added, as with a
            // terminal closed around the event.
            known = false;
            var s = Of(login);
            if (s == null) return "";
            // 通知の前後にターミナルを閉じていた。
            if (s.Closed && !s.Lost)
            {
                // A close from PendingMinutes before the event to AfterAlertSeconds after it sets
                // known but adds no text.
                if (s.ClosedAt <= eventAt.AddSeconds(AfterAlertSeconds)
                    && s.ClosedAt >= eventAt.AddMinutes(-PendingMinutes)) known = true;
                return "";
            }
            if (s.Lost)
            {
                // An ongoing outage counts only if it is not startup flapping, began within
                // RelevantHours before the event, and began no more than AfterAlertSeconds after
                // it.
                if (StartupOnly(s)) return "";
                if ((eventAt - s.LostAt).TotalHours > RelevantHours) return "";
                double gap = (s.LostAt - eventAt).TotalSeconds;
                if (gap > AfterAlertSeconds) return "";
                known = true;
                // Outages older than LongLostMinutes use the still-unreachable wording and also
                // show the latest loss record. For example, lost at 09:40 with the event at 10:00
                // is 20 minutes, so it gets the long wording.
                return (eventAt - s.LostAt).TotalMinutes > LongLostMinutes
                    ? "\nこの口座の MT4/5 は " + Hms(s.LostAt, eventAt) + " から業者のサーバーにつながっていません（"
                      + s.Reason + "。最後の記録は " + Hms(s.LastLostAt, eventAt) + "。操作ログ：" + s.Raw + "）。"
                    : "\nこの口座の MT4/5 は " + Hms(s.LostAt, eventAt) + " に業者のサーバーとの接続を失っています（"
                      + s.Reason + "。操作ログ：" + s.Raw + "）。";
            }
            // A finished outage explains the event only if it began within the same window, was
            // not startup flapping, came back no earlier than 5 s before the event, and lasted at
            // least MinCauseSeconds. With the event at 10:00:00 and the loss at 09:58:00, a return
            // at 10:00:10 qualifies and one at 09:59:50 does not.
            if (s.BackAt != null && s.LostAt > DateTime.MinValue && !StartupOnly(s)
                && s.LostAt <= eventAt.AddSeconds(AfterAlertSeconds) && s.LostAt >= eventAt.AddMinutes(-PendingMinutes)
                && s.BackAt.Value >= eventAt.AddSeconds(-5)
                && (s.BackAt.Value - s.LostAt).TotalSeconds >= MinCauseSeconds)
            {
                known = true;
                return "\nこの口座の MT4/5 は " + Hms(s.LostAt, eventAt) + " に業者のサーバーとの接続を失い、" + Hms(s.BackAt.Value, eventAt)
                    + " に戻っています（" + s.Reason + (s.Server.Length > 0 ? "。" + s.Server + " に再ログイン" : "") + "）。";
            }
            return "";
        }

        /// 回復イベントの本文に足す一行（起動直後のものは除く）。
        public string RecoverNote(string login, DateTime eventAt)
        {
            // No note while still lost, without a recorded return or outage, or for startup
            // flapping.
            var s = Of(login);
            if (s == null || s.Lost || s.BackAt == null || s.LostAt == DateTime.MinValue || StartupOnly(s)) return "";
            DateTime back = s.BackAt.Value;
            // The return must be no more than 2 minutes after the recovery event, not earlier than
            // the outage start, and at least MinCauseSeconds after it.
            if ((back - eventAt).TotalMinutes > 2) return "";
            if (back < s.LostAt) return "";
            if ((back - s.LostAt).TotalSeconds < MinCauseSeconds) return "";
            DateTime alertAt;
            // With a recorded alert start, the outage must begin by AfterAlertSeconds after it and
            // within RelevantHours before it, and the return must be no more than
            // BackBeforeAlertMinutes before it. Without one, the return must be within 5 minutes
            // before the event.
            if (_alertStart.TryGetValue(login, out alertAt))
            {
                if (s.LostAt > alertAt.AddSeconds(AfterAlertSeconds)) return "";
                if (back < alertAt.AddMinutes(-BackBeforeAlertMinutes)) return "";
                if ((alertAt - s.LostAt).TotalHours > RelevantHours) return "";
            }
            else if (back < eventAt.AddMinutes(-5) || (eventAt - s.LostAt).TotalHours > RelevantHours) return "";
            var sb = new StringBuilder();
            sb.Append("\n業者との接続は ").Append(Hms(back, eventAt)).Append(" に戻りました");
            if (s.Server.Length > 0) sb.Append("（").Append(s.Server).Append("）");
            // Lost at 09:58:00 and back at 10:01:30 prints 3 分 30 秒 through DurConn.
            sb.Append("。切れていたのは ").Append(Hms(s.LostAt, eventAt)).Append(" から約 ").Append(DurConn(back - s.LostAt)).Append('。');
            return sb.ToString();
        }

        /// 回復の後になってから分かった原因を知らせ、待ち終えたものを片づける。
        public List<MonEvent> TakeLateCauses(DateTime now)
        {
            var events = new List<MonEvent>();
            List<string> done = null;
            foreach (var kv in _pending)
            {
                var p = kv.Value;
                // Entries still waiting for recovery are left for Feed and LostEvent.
                if (p.RecoveredAt == null) continue;
                bool send = false;
                if (p.Found)
                {
                    var s = Of(kv.Key);
                    // A stored cause is sent once the account is connected with a return at or
                    // after it. A return less than MinCauseSeconds after the cause discards it,
                    // and waiting goes on.
                    if (s != null && !s.Lost && s.BackAt != null && s.BackAt.Value >= p.CauseAt)
                    {
                        if ((s.BackAt.Value - p.CauseAt).TotalSeconds >= MinCauseSeconds) send = true;
                        else p.Found = false;   // つないですぐ切れただけ：待ちのまま
                    }
                }
                // An entry is removed when its event is sent, or when LateMinutes have passed
                // since recovery without one. Removal is collected in done because the dictionary
                // cannot change during the foreach.
                if (send) events.Add(LateEvent(kv.Key, p, now));
                else if ((now - p.RecoveredAt.Value).TotalMinutes <= LateMinutes) continue;
                (done ?? (done = new List<string>())).Add(kv.Key);
            }
            if (done != null) foreach (var k in done) _pending.Remove(k);
            return events;
        }
        private MonEvent LateEvent(string login, Pending p, DateTime now)
        {
            // Ok-level event keyed by login; the line on the return is added only when the state
            // shows a reconnect at or after the cause.
            var s = Of(login);
            var sb = new StringBuilder();
            sb.Append(Hms(p.At, now)).Append(" の「").Append(p.Title).Append("」は、MT4/5 が ")
                .Append(Hms(p.CauseAt, now)).Append(" に業者のサーバーとの接続を失ったためでした（")
                .Append(p.CauseReason).Append("。操作ログ：").Append(p.CauseRaw).Append("）。");
            if (s != null && !s.Lost && s.BackAt != null && s.BackAt.Value >= p.CauseAt)
            {
                sb.Append("\n接続は ").Append(Hms(s.BackAt.Value, now)).Append(" に戻りました");
                if (s.Server.Length > 0) sb.Append("（").Append(s.Server).Append("）");
                sb.Append("。切れていたのは約 ").Append(DurConn(s.BackAt.Value - p.CauseAt)).Append("です。");
            }
            sb.Append("\nMT4/5 が操作ログをあとから書いたので、回復のあとにお知らせしています。");
            return MonEvent.Make(Level.Ok, "conn-cause-" + login,
                "原因は業者との接続切れでした（口座 " + login + "）", sb.ToString());
        }

        /// 業者のサーバーと切れたままの通知（その場の原因）。
        private MonEvent LostEvent(ConnState s, Pending p)
        {
            // Long wording when the outage began more than LongLostMinutes before the mismatch.
            bool longLost = (p.At - s.LostAt).TotalMinutes > LongLostMinutes;
            string line = longLost
                ? Hms(s.LostAt, p.At) + " から MT4/5 が業者のサーバーにつながっていません（" + s.Reason + "。最後の記録は "
                  + Hms(s.LastLostAt, p.At) + "。操作ログ：" + s.Raw + "）。"
                : Hms(s.LostAt, p.At) + " に MT4/5 が業者のサーバーとの接続を失いました（" + s.Reason + "。操作ログ："
                  + s.Raw + "）。";
            // Warn-level event keyed by login; the mismatch time is formatted against itself, so
            // it always shows the time only.
            var ev = MonEvent.Make(Level.Warn, "conn-lost-" + s.Login,
                "業者との接続が切れています（口座 " + s.Login + "）",
                line + "\n" + Hms(p.At, p.At) + " の「" + p.Title + "」の原因はこれです。接続が戻れば「回復」でお知らせします。");
            // 長く切れていないときは、切れた時刻を通知の時刻にする。
            if (!longLost && s.LostAt < ev.At) ev.At = s.LostAt;
            return ev;
        }

        /// ログの末尾を読んで、接続／切断の記録を当てはめる。
        /// 戻り値は当てはめた行数。
        public int Seed(string path, DateTime date, string terminal)
        {
            // Reads at most SeedBytes from the end of the log and passes each connection record to
            // Apply, so catching up produces no events.
            int n = 0;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
                byte[] buf; bool bom; bool partial;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var head = new byte[2];
                    int hn = fs.Read(head, 0, 2);
                    // The first two bytes FF FE mark UTF-16 little-endian text, which DecodeText
                    // is told about.
                    bom = hn == 2 && head[0] == 0xFF && head[1] == 0xFE;
                    long len = fs.Length;
                    long start = Math.Max(0, len - SeedBytes);
                    // For UTF-16 the start moves to an even offset so no character is split. With
                    // len 70001 and 65536 bytes, start goes from 4465 to 4466.
                    if (bom && (start & 1) == 1) start += 1;
                    partial = start > 0;
                    // When reading from the beginning, the two mark bytes are skipped.
                    if (start == 0 && bom) start = 2;
                    fs.Seek(start, SeekOrigin.Begin);
                    buf = new byte[Math.Max(0, len - start)];
                    int got = 0;
                    // One Read may return fewer bytes than asked, so it loops; if the file ends
                    // early, the buffer is cut to what was read.
                    while (got < buf.Length) { int k = fs.Read(buf, got, buf.Length - got); if (k <= 0) break; got += k; }
                    if (got < buf.Length) Array.Resize(ref buf, got);
                }
                string text = LogTail.DecodeText(buf, 0, buf.Length, bom);
                var parts = text.Split('\n');
                // A read that began mid-file most likely starts inside a line, so that first piece
                // is skipped unless it is the only one.
                int first = partial && parts.Length > 1 ? 1 : 0;
                for (int i = first; i < parts.Length; i++)
                {
                    string line = parts[i].TrimEnd('\r');
                    var rec = LogTail.Parse(line);
                    if (rec == null) continue;
                    var e = Parse(rec.Msg, rec.Time, date);
                    if (e == null) continue;
                    Apply(e, terminal);
                    n++;
                }
            }
            catch (Exception) { }
            // Any exception while opening or reading ends the work without a message, and the
            // count applied so far is returned.
            return n;
        }
    }
}
