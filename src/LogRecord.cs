/*
 * Plain holder for one log line: its time, source and message text.
 */
namespace CopyTradeMonitor
{
    /// <summary>ログ 1 行</summary>
    public class LogRecord
    {
        public string Time;
        public string Source;
        public string Msg;
    }
}
