/*
 * Raw per-process values: a name and three long counters.
 */
namespace CopyTradeMonitor
{
    /// プロセスごとの生の値。
    public struct ProcRaw
    {
        public string Name;
        public long Create;
        public long Cpu;
        public long Ws;
    }
}
