/*
 * Holds one monitor notification: level, key, title, text and time, plus an optional broker cause,
 * position details and delivery result. Make stamps the local time, and LevelJp and AtText format
 * the event for display. Advice uses AdviceText when it is set and otherwise asks Advice.ForKey,
 * but only for Warn and Critical events.
 */
using System;

namespace CopyTradeMonitor
{
    /// <summary>通知1件</summary>
    public class MonEvent
    {
        public Level Level { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime At { get; set; }
        public string Channel { get; set; }
        public string DiscordBody;
        public BrokerCause Cause { get; set; }
        public bool Silent { get; set; }
        public PosInfo Pos { get; set; }
        public bool RecoverFromMaster { get; set; }

        public static string Role(string role, string nick)
        {
            nick = (nick ?? "").Trim();
            // A non-empty nick gives role, a space, the nick and a trailing space, so ("Slave",
            // "A") becomes "Slave A "; a blank or null nick gives the role alone.
            return nick.Length == 0 ? role : role + " " + nick + " ";
        }

        public static MonEvent Make(Level lv, string key, string title, string text)
        {
            // At uses local time, unlike LogTail.Clock, which defaults to UTC.
            return new MonEvent { Level = lv, Key = key, Title = title, Text = text, At = DateTime.Now };
        }

        public string LevelJp
        {
            get {
                switch (Level) {
                    case Level.Critical: return "異常";
                    case Level.Warn: return "注意";
                    case Level.Ok: return "回復";
                    // Any level other than the three named ones shows as information.
                    default: return "情報";
                }
            }
        }

        public string AtText { get { return At.ToString("MM/dd HH:mm:ss"); } }

        /// <summary>
        /// An empty AdviceText is kept as it is; only null falls back to the key lookup.
        /// </summary>
        public string Advice { get { return AdviceText ?? ((Level == Level.Warn || Level == Level.Critical) ? CopyTradeMonitor.Advice.ForKey(Key) : ""); } }

        /// <summary>案内文。null のときは異常／注意の事項だけキーから作る</summary>
        public string AdviceText { get; set; }

        /// <summary>送信の結果</summary>
        public NotifyRecord Notify { get; set; }

        /// <summary>送信結果の文字</summary>
        public string NotifyText { get { var n = Notify; return n == null ? "" : n.Result ?? ""; } }
    }
}
