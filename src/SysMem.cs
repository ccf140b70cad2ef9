/*
 * Reads Windows memory figures through GlobalMemoryStatusEx and returns them in megabytes: commit
 * limit and commit used (physical memory plus page file), and available and total physical memory.
 */
using System.Runtime.InteropServices;

namespace CopyTradeMonitor
{
    public static class SysMem
    {
        // コミットチャージ（メモリ＋ページファイル）
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        public static bool Read(out long usedMB, out long limitMB, out long availPhysMB, out long totalPhysMB)
        {
            usedMB = limitMB = availPhysMB = totalPhysMB = 0;
            var m = new MEMORYSTATUSEX();
            // The API requires dwLength to be set to the structure size before the call.
            m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            // On failure, every output stays 0 and false is returned.
            if (!GlobalMemoryStatusEx(ref m)) return false;
            limitMB = (long)(m.ullTotalPageFile / (1024 * 1024));
            // Integer division truncates, so 1,572,863 bytes gives 1 MB.
            usedMB = (long)((m.ullTotalPageFile - m.ullAvailPageFile) / (1024 * 1024));
            availPhysMB = (long)(m.ullAvailPhys / (1024 * 1024));
            totalPhysMB = (long)(m.ullTotalPhys / (1024 * 1024));
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MEMORYSTATUSEX
        {
            /// <summary>
            /// With sequential layout, field order and sizes must match the native structure.
            /// </summary>
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                         ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
    }
}
