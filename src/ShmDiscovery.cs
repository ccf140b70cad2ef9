/*
 * Lists named shared-memory sections in the current session's BaseNamedObjects directory through
 * ntdll calls, keeping only objects whose type is Section and whose names start with one of the
 * given prefixes. Enumerate opens the directory, reads its entries in 64 KB batches, compares
 * names in place so non-matches never become strings, and returns a sorted list, or null with
 * LastError set. TradeRecord keeps its times as invariant-format strings, and T and P convert
 * between those strings and DateTime. Its serializer-ignored helpers prefer the slave fields when
 * a slave ticket exists, while MasterSample and SlaveSample only hold one observation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>名前付き共有メモリを NT API で列挙する。</summary>
    public static class ShmDiscovery
    {
        /// <summary>テスト専用(本番既定では空)。環境変数 MONITOR_SHM_PREFIX を指定すると、
        /// そのプレフィックス配下のみを監視対象にする。空なら本番プレフィックス。</summary>
        private static readonly string TestPrefix =
            Environment.GetEnvironmentVariable("MONITOR_SHM_PREFIX") ?? "";
        /// <summary>
        /// TestPrefix is prepended to both prefixes, so MONITOR_SHM_PREFIX set to "X_" makes the
        /// master prefix "X_MT_Sync_".
        /// </summary>
        public static readonly string SlavePrefix = TestPrefix + "MT_SlaveStatus_";
        public static readonly string MasterPrefix = TestPrefix + "MT_Sync_";
        /// <summary>
        /// Each Enumerate call writes this: it is cleared on success and holds an NT status or an
        /// exception message when null is returned.
        /// </summary>
        public static string LastError = "";

        private const uint DIRECTORY_QUERY = 0x0001;
        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_ATTRIBUTES { public int Length; public IntPtr RootDirectory, ObjectName;
            public uint Attributes; public IntPtr SecurityDescriptor, SecurityQualityOfService; }
        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_DIRECTORY_INFORMATION { public UNICODE_STRING Name; public UNICODE_STRING TypeName; }
        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING { public ushort Length, MaximumLength; public IntPtr Buffer; }

        [DllImport("ntdll.dll")] private static extern int NtOpenDirectoryObject(
            out IntPtr handle, uint access, ref OBJECT_ATTRIBUTES attr);
        [DllImport("ntdll.dll")] private static extern int NtQueryDirectoryObject(
            IntPtr handle, IntPtr buffer, int length, bool single, bool restart, ref int context, out int returned);
        [DllImport("ntdll.dll")] private static extern int NtClose(IntPtr handle);
        /// <summary>
        /// UsSize is also the offset of TypeName inside an entry, because TypeName follows Name
        /// directly.
        /// </summary>
        private static readonly int UsSize = Marshal.SizeOf(typeof(UNICODE_STRING));
        /// <summary>
        /// The Buffer pointer sits after two ushorts plus alignment padding: offset 8 in a 64-bit
        /// process and 4 in a 32-bit one.
        /// </summary>
        private static readonly int UsBuf = (int)Marshal.OffsetOf(typeof(UNICODE_STRING), "Buffer");
        /// <summary>
        /// The session id is read once and cached, so every later call opens the same session
        /// directory.
        /// </summary>
        private static int _session = -1; // BNO は実セッションの下にしか無い

        /// <summary>
        /// Compares len UTF-16 units at buf against s. With whole set, the lengths must be equal;
        /// otherwise s only needs to be a prefix. For example, a 20-char name passes against the
        /// 8-char "MT_Sync_" if its first 8 units match.
        /// </summary>
        private static bool SameChars(IntPtr buf, int len, string s, bool whole)
        {
            if (whole ? len != s.Length : len < s.Length) return false;
            for (int i = 0; i < s.Length; i++)
                if ((ushort)Marshal.ReadInt16(buf, i * 2) != s[i]) return false;
            return true;
        }
        /// <summary>
        /// NO_MORE_ENTRIES means nothing remains to read; MORE_ENTRIES means the buffer filled and
        /// another call will continue from the saved context.
        /// </summary>
        private const int STATUS_NO_MORE_ENTRIES = unchecked((int)0x8000001A), STATUS_MORE_ENTRIES = 0x00000105;
        private const string SectionType = "Section";

        /// <summary>NtQueryDirectoryObject で Type="Section" かつ指定プレフィックスで始まる
        /// 名前付き共有メモリを全件列挙する。
        /// 戻り値: null=列挙失敗(LastError). 空=取得成功で一致0件. 成功時 LastError は空。</summary>
        public static List<string> Enumerate(params string[] prefixes)
        {
            var names = new List<string>();
            IntPtr h = IntPtr.Zero, us = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                if (_session < 0) using (var p = Process.GetCurrentProcess()) _session = p.SessionId;
                string path = @"\Sessions\" + _session + @"\BaseNamedObjects";
                // Length counts the path's bytes without a terminator, and MaximumLength adds 2
                // bytes for one. For session 1 the path has 28 chars, so Length is 56 and
                // MaximumLength is 58.
                var u = new UNICODE_STRING { Length = (ushort)(path.Length * 2), MaximumLength = (ushort)(path.Length * 2 + 2),
                    Buffer = Marshal.StringToHGlobalUni(path) };
                us = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UNICODE_STRING)));
                Marshal.StructureToPtr(u, us, false);
                var attr = new OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES)), ObjectName = us };
                int st = NtOpenDirectoryObject(out h, DIRECTORY_QUERY, ref attr);
                // The path text is only needed for the open call, so it is freed at once. The
                // UNICODE_STRING block is freed in finally.
                Marshal.FreeHGlobal(u.Buffer);
                if (st != 0) { LastError = "NtOpenDirectoryObject=0x" + st.ToString("X8"); return null; }
                buf = Marshal.AllocHGlobal(64 * 1024);
                // restart starts the first query at the beginning of the directory. After that,
                // ctx carries the position from one call to the next.
                int ctx = 0; bool restart = true;
                int entrySize = Marshal.SizeOf(typeof(OBJECT_DIRECTORY_INFORMATION));
                while (true)
                {
                    // Passing false for single asks for as many entries as fit in the buffer.
                    st = NtQueryDirectoryObject(h, buf, 64 * 1024, false, restart, ref ctx, out int written);
                    restart = false;
                    if (st == STATUS_NO_MORE_ENTRIES) break;
                    if (st != 0 && st != STATUS_MORE_ENTRIES)
                    { LastError = "NtQueryDirectoryObject=0x" + st.ToString("X8"); return null; }
                    var p = buf;
                    while (true)
                    {
                        // The Length field is a byte count. Masking with 0xffff stops a value
                        // above 32767 from turning negative, and dividing by 2 gives characters.
                        int nLen = (Marshal.ReadInt16(p, 0) & 0xffff) / 2;
                        IntPtr nPtr = Marshal.ReadIntPtr(p, UsBuf);
                        if (nPtr == IntPtr.Zero || nLen == 0) break;
                        // TypeName(UNICODE_STRING at offset UsSize): "Section" のみ。
                        int tLen = (Marshal.ReadInt16(p, UsSize) & 0xffff) / 2;
                        IntPtr tPtr = Marshal.ReadIntPtr(p, UsSize + UsBuf);
                        // The type must match "Section" exactly, so other object types that share
                        // a matching prefix are skipped.
                        if (tPtr != IntPtr.Zero && SameChars(tPtr, tLen, SectionType, true))
                        foreach (string pre in prefixes)
                        {
                            if (!SameChars(nPtr, nLen, pre, false)) continue;
                            // The loop breaks after the first matching prefix, so a name that
                            // matches several prefixes is added once.
                            names.Add(Marshal.PtrToStringUni(nPtr, nLen));
                            break;
                        }
                        p = (IntPtr)(p.ToInt64() + entrySize);
                    }
                    // A zero status means this batch held all the remaining entries.
                    // STATUS_MORE_ENTRIES goes round for another batch.
                    if (st == 0) break;
                }
            }
            catch (Exception e) { LastError = e.Message; return null; }
            finally
            {
                // finally runs on every path, including the early null returns, so the buffers and
                // the directory handle are released each time.
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (us != IntPtr.Zero) Marshal.FreeHGlobal(us);
                if (h != IntPtr.Zero) NtClose(h);
            }
            LastError = "";
            // Ordinal sorting gives the same order on every call, whatever the culture and
            // whatever order the directory returned.
            names.Sort(StringComparer.Ordinal);
            return names;
        }
    }

    /// <summary>1トレードの記録。JSON シリアライズで UI に渡す。</summary>
    public class TradeRecord
    {
        /// <summary>
        /// T writes this format and P parses it; both use the invariant culture, so stored strings
        /// look the same on every machine.
        /// </summary>
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        public string Id { get; set; }
        public string Kind { get; set; }
        public bool IsOpen { get; set; }
        public bool CloseUnknown { get; set; }
        public string MAccount { get; set; }
        public string MTicket { get; set; }
        public string MSymbol { get; set; }
        public string MSide { get; set; }
        public double MLots { get; set; }
        public double MPrice { get; set; }
        public string MOpenAt { get; set; }
        public string MCloseAt { get; set; }
        public bool MasterClosed { get; set; }
        public string SLogin { get; set; }
        public string SMagic { get; set; }
        public string STicket { get; set; }
        public string SSymbol { get; set; }
        public string SSide { get; set; }
        public double SLots { get; set; }
        public double SPrice { get; set; }
        public string SOpenAt { get; set; }
        public string SCloseAt { get; set; }
        public double? Profit { get; set; }
        public bool ProfitExact { get; set; }
        public string Currency { get; set; }
        public double? MProfit { get; set; }
        public string MCurrency { get; set; }
        public double MClosePrice { get; set; }
        public double MCloseLots { get; set; }
        public double SClosePrice { get; set; }
        public double SCloseLots { get; set; }
        public int ProfitGroup { get; set; }
        public bool ProfitInGroup { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// Strings start empty rather than null, so HasSlave, SlaveKey and P can read them without
        /// null checks.
        /// </summary>
        public TradeRecord()
        {
            Id = "";
            Kind = "";
            MAccount = "";
            MTicket = "";
            MSymbol = "";
            MSide = "";
            MOpenAt = "";
            MCloseAt = "";
            SLogin = "";
            SMagic = "";
            STicket = "";
            SSymbol = "";
            SSide = "";
            SOpenAt = "";
            SCloseAt = "";
            Note = "";
            Currency = "";
            MCurrency = "";
        }

        /// <summary>
        /// A record counts as having a slave once STicket is non-empty. This throws if STicket is
        /// null, which Normalize prevents.
        /// </summary>
        [ScriptIgnore] public bool HasSlave { get { return STicket.Length > 0; } }
        /// <summary>
        /// The slave open time is used when a slave exists, else the master's. P gives null for an
        /// empty or malformed value.
        /// </summary>
        [ScriptIgnore] public DateTime? OpenTime { get { return P(HasSlave ? SOpenAt : MOpenAt); } }
        [ScriptIgnore] public DateTime? CloseTime { get { return P(HasSlave ? SCloseAt : MCloseAt); } }
        /// <summary>
        /// SLogin "123" with SMagic "7" gives the key "123_7".
        /// </summary>
        [ScriptIgnore] public string SlaveKey { get { return SLogin + "_" + SMagic; } }
        public static string T(DateTime d) { return d.ToString(TimeFormat, CultureInfo.InvariantCulture); }
        /// <summary>
        /// A null input is parsed as "", which fails, so the result is null. Only the exact
        /// TimeFormat layout is accepted.
        /// </summary>
        public static DateTime? P(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s ?? "", TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? (DateTime?)d : null;
        }
        /// <summary>コピーを返す。値はすべて値型か不変の文字列なので MemberwiseClone で十分。</summary>
        public TradeRecord Clone() { return (TradeRecord)MemberwiseClone(); }

        /// <summary>null の文字列フィールドを空文字に正規化する。</summary>
        public void Normalize()
        {
            // JSON deserialization can leave strings null; running this restores the empty-string
            // defaults the helper properties rely on.
            Id = Id ?? "";
            Kind = Kind ?? "";
            MAccount = MAccount ?? "";
            MTicket = MTicket ?? "";
            MSymbol = MSymbol ?? "";
            MSide = MSide ?? "";
            MOpenAt = MOpenAt ?? "";
            MCloseAt = MCloseAt ?? "";
            SLogin = SLogin ?? "";
            SMagic = SMagic ?? "";
            STicket = STicket ?? "";
            SSymbol = SSymbol ?? "";
            SSide = SSide ?? "";
            SOpenAt = SOpenAt ?? "";
            SCloseAt = SCloseAt ?? "";
            Note = Note ?? "";
            Currency = Currency ?? "";
            MCurrency = MCurrency ?? "";
        }
    }

    /// <summary>1周期の Master 観測結果。</summary>
    public class MasterSample
    {
        public string Account;
        public string State;
        public List<ShmPosition> PosList;
        public List<ShmClose> Closes;
        /// <summary>
        /// Currency starts empty while the other fields start null until a sample is filled in.
        /// </summary>
        public string Currency = "";
        public DateTime? At;
    }

    /// <summary>1つの Slave 共有メモリの観測結果。</summary>
    public class SlaveSample
    {
        public string Name;
        public string State;
        public SlaveInfo Info;
    }
}
