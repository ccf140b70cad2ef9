/*
 * Takes snapshots of system CPU counters, memory totals and per-process CPU time and working set,
 * and maps executable names to readable labels. Read combines GetSystemTimes, SysMem.Read and
 * Processes into one PcSample. Processes fills a native buffer that is kept across calls and
 * guarded by BufLock, and Parse walks that buffer's chained records into ProcRaw entries keyed by
 * process id. The CPU times are running totals, so a rate needs two samples taken some time apart;
 * PcView and ProcUse carry the figures that are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace CopyTradeMonitor
{
    /// <summary>ひとつの計測。中身に名前をつけたもの。</summary>
    public class PcSample
    {
        public DateTime At;
        /// <summary>
        /// Idle, Kernel and User are the running totals from GetSystemTimes; the memory figures are
        /// in MB as returned by SysMem.Read.
        /// </summary>
        public long Idle, Kernel, User, MemTotalMB, MemAvailMB;
        /// <summary>
        /// Read never leaves this null: an unreadable process list becomes an empty dictionary.
        /// </summary>
        public Dictionary<int, ProcRaw> Procs = new Dictionary<int, ProcRaw>();
    }

    /// <summary>上で使っているプロセス。名前は表示用にこちらで読み替えたもの。</summary>
    public class ProcUse
    {
        public string Name;   // 表示名
        public double Cpu;    // CPU使用率
        public long   MB;     // メモリ使用量（ワーキングセット）
    }

    /// <summary>窓に出す数字。</summary>
    public class PcView
    {
        public bool CpuReady;
        public double Cpu, Mem;
        public long MemUsedMB, MemTotalMB;
        public double MtCpu, SelfCpu;
        public long MtMB, SelfMB;
        public int MtCount;
        public bool CpuHigh, MemHigh, CpuAcked, MemAcked;
        /// <summary>通知した時点の平均と何分前からか（文面・履歴に添える）。通知前は 0 のまま。</summary>
        public double CpuAvg, MemAvg;
        public int CpuPct, MemPct, CpuMinutes, MemMinutes;
        /// <summary>この瞬間に重い上位プロセス（確かめる窓をこの一覧から選ぶ）。</summary>
        public Dictionary<int, ProcUse> Procs = new Dictionary<int, ProcUse>();
    }

    /// <summary>
    /// PCの使われ具合を測る。
    /// </summary>
    public static class PcUsage
    {
        // CPU … kernel32のGetSystemTimesだけでとれる
        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        // プロセスごとの使用量はntdll（正式な入口ではないが、タスクマネージャーが使うのと同じ関数）
        private const int SystemProcessInformation = 5;
        /// <summary>
        /// Status returned when the buffer is too small; retLen then reports the size needed.
        /// </summary>
        private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int retLen);

        /// <summary>
        /// Only field offsets and the total size are taken from this struct, so its field order and
        /// sizes must match the start of the native per-process record, or every read in Parse
        /// shifts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SPI
        {
            public uint NextEntryOffset;
            public uint NumberOfThreads;
            public long WorkingSetPrivateSize;
            public uint HardFaultCount;
            public uint NumberOfThreadsHighWatermark;
            public ulong CycleTime;
            public long CreateTime;
            public long UserTime;
            public long KernelTime;
            public ushort NameLength;
            public ushort NameMaximumLength;
            public nint NameBuffer;
            public int BasePriority;
            public nint UniqueProcessId;
        }

        /// <summary>
        /// Field offsets are resolved once, when the static fields initialize.
        /// </summary>
        private static int Off(string f) { return Marshal.OffsetOf(typeof(SPI), f).ToInt32(); }
        private static readonly int OffWs = Off("WorkingSetPrivateSize");
        private static readonly int OffCreate = Off("CreateTime");
        private static readonly int OffUser = Off("UserTime");
        private static readonly int OffKernel = Off("KernelTime");
        private static readonly int OffNameLen = Off("NameLength");
        private static readonly int OffNameBuf = Off("NameBuffer");
        private static readonly int OffPid = Off("UniqueProcessId");
        /// <summary>
        /// The minimum number of bytes a record must have left in the buffer before Parse reads it.
        /// </summary>
        private static readonly int Size = Marshal.SizeOf(typeof(SPI));

        private static readonly object BufLock = new object();
        private static IntPtr _buf = IntPtr.Zero;   // 置いておき、足りなければ作り直す
        private static int _bufLen;

        public static PcSample Read()
        {
            long idle, kernel, user;
            // Returns null rather than a partial sample when system times or memory cannot be
            // read.
            if (!GetSystemTimes(out idle, out kernel, out user)) return null;

            long used, limit, avail, tot;
            if (!SysMem.Read(out used, out limit, out avail, out tot) || tot <= 0) return null;
            return new PcSample { At = DateTime.Now, Idle = idle, Kernel = kernel, User = user,
                MemTotalMB = tot, MemAvailMB = avail,
                Procs = Processes() ?? new Dictionary<int, ProcRaw>() };
        }

        /// <summary>全プロセスをPIDから引く表。読めなければ null。</summary>
        public static Dictionary<int, ProcRaw> Processes()
        {
            // The buffer and its length are shared across threads, so the query and the parse both
            // happen under the lock.
            lock (BufLock)
            {
                for (int tries = 0; tries < 6; tries++)
                {
                    // The first allocation is 256 KB; after growing, _bufLen keeps the larger size
                    // for later calls.
                    if (_buf == IntPtr.Zero) { _bufLen = Math.Max(_bufLen, 256 * 1024); _buf = Marshal.AllocHGlobal(_bufLen); }
                    int len;
                    int st = NtQuerySystemInformation(SystemProcessInformation, _buf, _bufLen, out len);
                    if (st == StatusInfoLengthMismatch)
                    {
                        // 増えた分だけ足りない時もあるが、余裕を持って2倍にする
                        Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero;
                        // A 262144-byte buffer with 300000 bytes needed grows to max(300000,
                        // 524288) + 65536 = 589824 bytes.
                        _bufLen = Math.Max(len, _bufLen * 2) + 64 * 1024;
                        continue;
                    }
                    // Any other failure status, or six size mismatches in a row, gives null.
                    if (st != 0) return null;
                    // Parse copies every value and name into managed objects before the lock is
                    // released, so the buffer can be refilled on the next call.
                    return Parse(_buf, _bufLen);
                }
                return null;
            }
        }

        private static Dictionary<int, ProcRaw> Parse(IntPtr buf, int len)
        {
            var d = new Dictionary<int, ProcRaw>();
            long basePtr = buf.ToInt64();
            int pos = 0;
            // The bound check keeps each record read inside the buffer length that was passed in.
            while (pos >= 0 && pos + Size <= len)
            {
                IntPtr p = new IntPtr(basePtr + pos);
                // The process id is pointer-sized in the record and is narrowed to int for the
                // key.
                int pid = (int)Marshal.ReadIntPtr(p, OffPid).ToInt64();
                // The length is in bytes and is masked to unsigned, then halved below to get
                // UTF-16 characters.
                int nlen = Marshal.ReadInt16(p, OffNameLen) & 0xFFFF;
                IntPtr np = Marshal.ReadIntPtr(p, OffNameBuf);
                string name = (np != IntPtr.Zero && nlen > 0) ? Marshal.PtrToStringUni(np, nlen / 2)
                              : (pid == 0 ? "Idle" : "");
                // A repeated pid keeps the later record.
                d[pid] = new ProcRaw
                {
                    Name = name,
                    Create = Marshal.ReadInt64(p, OffCreate),
                    Cpu = Marshal.ReadInt64(p, OffUser) + Marshal.ReadInt64(p, OffKernel),
                    Ws = Marshal.ReadInt64(p, OffWs)
                };
                int next = Marshal.ReadInt32(p, 0);   // NextEntryOffset
                // A zero offset marks the last record.
                if (next <= 0) break;
                pos += next;
            }
            return d;
        }

        /// <summary>exe名（拡張子なし）を見た目の名前にする。知らないものはそのまま。</summary>
        public static string FriendlyName(string exe)
        {
            var s = exe ?? "";
            // "svchost.exe" becomes "svchost", which then matches case-insensitively. A null name
            // yields an empty string.
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
            string f;
            return Friendly.TryGetValue(s, out f) ? f : s;
        }

        /// <summary>
        /// Several executables map to one label, so a caller grouping by label merges them. Unknown
        /// names pass through unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> Friendly = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"MsMpEng", "Microsoft Defender（ウイルス対策）"},
            {"MpDefenderCoreService", "Microsoft Defender（ウイルス対策）"},
            {"NisSrv", "Microsoft Defender（ウイルス対策）"},
            {"TiWorker", "Windows Update"},
            {"TrustedInstaller", "Windows Update"},
            {"MoUsoCoreWorker", "Windows Update"},
            {"usocoreworker", "Windows Update"},
            {"wuauclt", "Windows Update"},
            {"SIHClient", "Windows Update"},
            {"WaaSMedicAgent", "Windows Update"},
            {"SearchIndexer", "Windows の検索"},
            {"SearchProtocolHost", "Windows の検索"},
            {"SearchFilterHost", "Windows の検索"},
            {"svchost", "Windows のサービス（svchost）"},
            {"System", "Windows（System）"},
            {"Memory Compression", "Windows（メモリの圧縮）"},
            {"dwm", "Windows（画面の表示）"},
            {"WmiPrvSE", "Windows（WMI）"},
            {"CompatTelRunner", "Windows（互換性の確認）"},
            {"explorer", "エクスプローラー"},
            {"msedge", "Edge"},
            {"chrome", "Chrome"},
            {"firefox", "Firefox"},
            {"brave", "Brave"},
            {"metatester64", "MT5 のテスター"},
            {"metatester", "MT5 のテスター"},
            {"MetaEditor64", "MetaEditor"},
            {"metaeditor", "MetaEditor"},
        };
    }
}
