/*
 * Holds one notification entry for display. AtText renders month/day and 24-hour time, and LevelJp
 * borrows MonEvent's label for the same level.
 */
using System;

namespace CopyTradeMonitor
{
    // 1 件の通知履歴
    public class NotifyRecord
    {
        public DateTime At { get; set; }
        public Level Level { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Result { get; set; }   // 送信結果

        public string AtText { get { return At.ToString("MM/dd HH:mm:ss"); } }
        public string LevelJp { get { return new MonEvent { Level = Level }.LevelJp; } }
    }
}
