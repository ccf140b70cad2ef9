/*
 * Turns terminal log lines into monitor events and daily tallies for one terminal. Feed routes
 * each line by its source or bracketed tag to the Slave or Master rules. Each rule tests fixed
 * phrases in a set order and stops at the first match, so a line gives at most one event. The
 * exception is a stall line that also crosses the hourly threshold, which adds a warning.
 * Counters, the recent-error list and the stall window live on the instance across calls, and the
 * daily ones are replaced when the calendar date changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    // ターミナルログの行を受け、ルールを当てる。
    // 1 行を 1 つの専用ルールにかける方式。
    public class DailyCounts
    {
        /// <summary>
        /// Per-day tallies, replaced whole by ResetDaily rather than zeroed. Error counts both
        /// config and critical matches.
        /// </summary>
        public int Open, Close, Skip, Stall, Error;
        public int MasterStall;                // Master 側のマスター送信停止
        /// <summary>
        /// Only ever raised within a day, from the seconds parsed out of recovery lines.
        /// </summary>
        public double MaxStallSec;             // 「回復（途絶 N 秒）」の最大値
    }

    public class LogRules
    {
        public readonly TerminalInfo Terminal;
        public DailyCounts Counts = new DailyCounts();
        /// <summary>
        /// A line that matches neither role leaves this unchanged.
        /// </summary>
        public string Role = "";                         // 最後に feed した行の役割（Slave / Master）
        public DateTime? LastLine;                        // 最後に行を受けた時刻
        public bool Demoted;                              // 片方向モード：Slave を大口座へ降格済み
        public int StallPerHour;                          // 1 時間あたりの「マスターからの更新が途絶」件数がこれに達したら警告

        // ---- Slave ログの固定文言 ----
        const string SlaveVirtual = "【バーチャル決済】";
        const string SlaveStall = "マスターからの更新が途絶";
        const string SlaveSkip = "コピー見送り：";

        const string SlaveOpen = "注文：スレーブチケット";
        const string SlaveClose = "決済：スレーブチケット";

        static readonly string[] SlaveCritical =
        {
            "注文エラー",
            "全決済失敗",
            "【SL/TP連続失敗】",
            "注文フィルポリシー誤り",
        };
        // 【エラー停止】：MaxErrorCount 到達でスレーブが活動停止＝コピー全滅
        static readonly string[] SlaveConfig = {
            "認証エラー",
            "設定エラー",
            "【二重起動エラー】",    // 同口座が二重起動＝どちらも動かない
            "【エラー停止】",
        };

        // 「回復（途絶 N 秒）」の N を読む
        static readonly Regex SlaveStallRecover = new Regex("回復（途絶 ([\\d.]+) 秒）");
        // 自端末の処理停止
        static readonly Regex SlaveSelfStall = new Regex("自端末の処理が([\\d.]+)秒停止");
        // Master ログ：マスター送信停止
        static readonly Regex MasterStall = new Regex("送信停止を検知(?:：([\\d.]+)秒間)?");
        // 表示用ラベルはターミナルの表示名
        public string Label { get { return Terminal.Label; } }

        public LogRules(TerminalInfo t, int stallPerHour) { Terminal = t; StallPerHour = stallPerHour; }

        /// <summary>
        /// Keeps only the first 8 characters of the time, so "12:34:56.789" shows as "12:34:56";
        /// shorter times pass through whole.
        /// </summary>
        string Format(LogRecord r)
        {
            string tm = r.Time.Length >= 8 ? r.Time.Substring(0, 8) : r.Time;
            return tm + "  " + r.Source + "  " + r.Msg;
        }

        public DateTime Day = DateTime.Today;             // 日付が変わったら件数を捨てる
        public readonly List<string> RecentErrors = new List<string>(); // 今日のエラー行（最大 20）
        /// <summary>
        /// Swaps in a new Counts object instead of clearing it, so any caller still holding the old
        /// object keeps the previous day's numbers.
        /// </summary>
        void ResetDaily() { Day = DateTime.Today; Counts = new DailyCounts(); RecentErrors.Clear(); }

        readonly Queue<DateTime> _stallTimes = new Queue<DateTime>();   // 送信停止の発生時刻（1 時間の窓）
        /// <summary>
        /// Hour bucket (ticks divided by ticks per hour) of the last burst warning; -1 means none
        /// yet. This gives at most one warning per clock hour.
        /// </summary>
        long _stallAlertHour = -1;                                       // 頻発通知を出した時刻の区分（1 時間単位）

        public List<MonEvent> Feed(LogRecord rec)
        {
            // The date check runs first, so the first line after midnight is counted in the new
            // day.
            if (DateTime.Today != Day) ResetDaily();
            LastLine = DateTime.Now;
            var ev = new List<MonEvent>();
            // Slave is tested first, so a line naming both roles goes to the Slave rules. A line
            // naming neither returns an empty list.
            if (rec.Source.Contains("Slave") || rec.Msg.Contains("[Slave]")) { Role = "Slave"; Slave(rec, ev); }
            else if (rec.Source.Contains("Master") || rec.Msg.Contains("[Master]")) { Role = "Master"; Master(rec, ev); }
            return ev;
        }

        void Slave(LogRecord rec, List<MonEvent> ev)
        {
            string msg = rec.Msg, k = "log-" + Terminal.Key;

            // Open, close and skip are tested before everything else and each returns. A line
            // carrying one of these phrases is therefore never also counted as a stall or an
            // error.
            if (msg.Contains(SlaveOpen))  { Counts.Open++;  ev.Add(MonEvent.Make(Level.Info, k + "-open", "コピー成立", Format(rec))); return; }
            if (msg.Contains(SlaveClose)) { Counts.Close++; ev.Add(MonEvent.Make(Level.Info, k + "-close", "決済コピー", Format(rec))); return; }
            if (msg.Contains(SlaveSkip))  { Counts.Skip++;  ev.Add(MonEvent.Make(Level.Info, k + "-skip", "コピー見送り", Format(rec))); return; }

            // ---- 送信停止（「マスターからの更新が途絶」＝マスター応答なし）----
            // 回復（途絶 N 秒）…正常回復の記録（Info）
            var m = SlaveStallRecover.Match(msg);
            // Recovery is checked before the stall phrase, so a recovery line that also contains
            // that phrase is recorded as a recovery, not as a new stall.
            if (m.Success)
            {
                // Invariant culture parses "12.5" as 12.5 whatever the machine locale. An
                // unparsable number still yields the Info event but leaves the maximum alone.
                double ss; if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ss) && ss > Counts.MaxStallSec) Counts.MaxStallSec = ss;
                ev.Add(MonEvent.Make(Level.Info, k + "-stallrec", "マスター応答なしから回復（スレーブが検知）", Format(rec)));
                return;
            }
            // 更新が途絶…Info。1 時間に StallPerHour 件で Warn
            if (msg.Contains(SlaveStall))
            {
                Counts.Stall++;
                DateTime now = DateTime.Now;
                _stallTimes.Enqueue(now);
                while (_stallTimes.Count > 0 && (now - _stallTimes.Peek()).TotalSeconds > 3600) _stallTimes.Dequeue();
                ev.Add(MonEvent.Make(Level.Info, k + "-stall", "マスター応答なし（スレーブが検知）", Format(rec)));
                long hour = now.Ticks / TimeSpan.TicksPerHour;
                // Example with StallPerHour 5: a fifth stall within the hour at 10:20 warns and
                // marks bucket 10. A sixth at 10:40 stays Info. The next stall after 11:00 warns
                // again if five or more are still in the window.
                if (_stallTimes.Count >= StallPerHour && _stallAlertHour != hour)
                {
                    _stallAlertHour = hour;
                    ev.Add(MonEvent.Make(Level.Warn, k + "-stallburst", "マスターの応答なしが頻発（" + Label + "）",
                        "スレーブが「マスターからの更新が途絶」（マスター応答なし）を直近1時間に " + _stallTimes.Count + " 回記録しました。マスター側MT4/5の負荷、同居EA・インジケーター、VPSの負荷を確認してください。"));
                }
                return;
            }
            // 自端末の停止兆候…Warn
            if (SlaveSelfStall.IsMatch(msg))
            {
                ev.Add(MonEvent.Make(Level.Warn, k + "-selfstall", "スレーブ端末の処理停止（" + Label + "）", Format(rec)));
                return;
            }

            // ---- 設定エラー・臨界（件数を積む）----
            foreach (var p in SlaveConfig)
            {
                // Config phrases are tried before critical ones, and the first match returns. The
                // newest error goes to the front of RecentErrors, and entry 21 is dropped. The key
                // includes the phrase, so each error kind has its own key. Trim strips the corner
                // brackets only at the ends, so "【エラー停止】" becomes the title "エラー停止".
                if (msg.Contains(p)) { Counts.Error++; RecentErrors.Insert(0, Format(rec)); if (RecentErrors.Count > 20) RecentErrors.RemoveAt(20); ev.Add(MonEvent.Make(Level.Critical, k + "-config-" + p, p.Trim('【', '】') + "（" + Label + "）", Format(rec))); return; }
            }
            // Same handling as the config loop, reached only when no config phrase matched.
            foreach (var p in SlaveCritical)
            {
                if (msg.Contains(p)) { Counts.Error++; RecentErrors.Insert(0, Format(rec)); if (RecentErrors.Count > 20) RecentErrors.RemoveAt(20); ev.Add(MonEvent.Make(Level.Critical, k + "-crit-" + p, p.Trim('【', '】') + "（" + Label + "）", Format(rec))); return; }
            }
            // バーチャル決済の発動
            if (msg.Contains(SlaveVirtual)) ev.Add(MonEvent.Make(Level.Warn, k + "-virtual", "バーチャル決済が発動（" + Label + "）", Format(rec)));
        }

        // マスターログ：マスター送信停止の発生を警告
        void Master(LogRecord rec, List<MonEvent> ev)
        {
            // Group 1 is optional in the pattern; when the line gives no seconds, the message
            // shows "?".
            var m = MasterStall.Match(rec.Msg);
            if (!m.Success) return;
            Counts.MasterStall++;
            string w = m.Groups[1].Success ? m.Groups[1].Value : "?";
            ev.Add(MonEvent.Make(Level.Warn, "log-" + Terminal.Key + "-mstall", "マスター送信停止（" + Label + "）",
                "マスターEAが " + w + " 秒間の送信停止を検知しました。原因はマスター側MT4/5の負荷です。重いEA・インジケーターの同居、VPSの負荷や一時停止を確認してください。\n" + Format(rec)));
        }
    }
}
