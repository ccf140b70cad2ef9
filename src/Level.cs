/*
 * Severity of a notification, ordered from Info up to Critical.
 */
namespace CopyTradeMonitor
{
    /// 通知の重さ。
    public enum Level
    {
        Info = 0,
        Ok = 1,
        Warn = 2,
        Critical = 3,
    }
}
