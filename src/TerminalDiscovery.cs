/*
 * Finds terminal data folders and the Logs folders inside them. Folders collects the 32-character
 * folders under BaseDir plus any extra portable directories, removing duplicates by normalized
 * path. Discover turns each folder into one TerminalInfo per MQL4 or MQL5 Logs folder that exists.
 * RunningPortableDirs reads running processes' executable paths through kernel32 calls to find
 * data folders outside BaseDir, and setting MONITOR_TERMINAL_BASE both redirects BaseDir and turns
 * that process scan off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CopyTradeMonitor
{
    public static class TerminalDiscovery
    {
        // プロセスのフルパスを取る
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder buf, ref uint size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        // テスト用の出口。MONITOR_TERMINAL_BASE があれば、そこだけを基準にする
        public static bool TestBase
        {
            get { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE")); }
        }
        public static string BaseDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE");
                if (!String.IsNullOrEmpty(env)) return env;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MetaQuotes", "Terminal");
            }
        }

        // 通常の保存場所のデータフォルダと、渡されたポータブル版のフォルダ
        public static List<DataFolder> Folders(IEnumerable<string> extraDirs)
        {
            var list = new List<DataFolder>();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string baseDir = BaseDir;
            if (Directory.Exists(baseDir))
            {
                string[] dirs;
                try { dirs = Directory.GetDirectories(baseDir); }
                catch (Exception) { dirs = new string[0]; }
                // Sorting makes the folder order the same on every run.
                Array.Sort(dirs, StringComparer.Ordinal);   // Directory.GetDirectories の順は不定
                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    if (name.Length != 32) continue;        // 名前が32文字のものだけ
                    // Standard folders are recorded so that an extra directory pointing at the
                    // same place is skipped below.
                    known.Add(NormalizeDir(dir));
                    list.Add(new DataFolder {
                        Id = name,
                        Name = ReadOrigin(Path.Combine(dir, "origin.txt")) ?? name.Substring(0, 8),
                        Dir = dir });
                }
            }
            if (extraDirs != null)
                foreach (string raw in extraDirs) {
                    string dir = NormalizeDir(raw);
                    // The set ignores case and works on normalized paths, so "C:\A" and "c:\a\"
                    // count once; the existence check comes only after this step.
                    if (dir.Length == 0 || !known.Add(dir)) continue;   // 正規化後に重複したら1回だけ
                    if (!Directory.Exists(dir)) continue;
                    string leaf = Path.GetFileName(dir);
                    list.Add(new DataFolder {
                        Id = PortableId(dir),
                        Name = (String.IsNullOrEmpty(leaf) ? dir : leaf) + "［ポータブル］",
                        Dir = dir,
                        Portable = true
                    });
                }
            return list;
        }

        public static List<TerminalInfo> Discover()
        {
            return Discover(null);
        }

        public static List<TerminalInfo> Discover(IEnumerable<string> extraDirs)
        {
            var list = new List<TerminalInfo>();
            foreach (DataFolder folder in Folders(extraDirs)) {
                // A folder with both kinds gives two entries that share Id, Name and DataDir.
                foreach (string kind in new[] { "MQL4", "MQL5" }) {
                    string logsDir = Path.Combine(folder.Dir, kind, "Logs");
                    if (Directory.Exists(logsDir))
                        list.Add(new TerminalInfo {
                            Id = folder.Id,
                            Name = folder.Name,
                            Kind = kind,
                            LogsDir = logsDir,
                            DataDir = folder.Dir
                        });
                }
            }
            return list;
        }

        // フォルダの表記をそろえる（引用符と前後の空白を落とし、フルパスにして末尾の区切りを落とす）
        public static string NormalizeDir(string raw)
        {
            string s = (raw ?? "").Trim().Trim('"').Trim();
            if (s.Length == 0) return "";
            // GetFullPath resolves relative paths against the current directory; a path it rejects
            // becomes an empty string.
            try { s = Path.GetFullPath(s); } catch (Exception) { return ""; }
            // Paths of three characters or fewer, such as "C:\", keep their separator so a root
            // stays a root.
            return s.Length <= 3 ? s : s.TrimEnd('\\', '/');
        }

        // ポータブル版のフォルダの場所から作ったID
        public static string PortableId(string dir)
        {
            using (MD5 md5 = MD5.Create()) {
                // The lowercased normalized path is hashed, so different spellings of one folder
                // give the same 32-hex-digit id.
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes(NormalizeDir(dir).ToLowerInvariant()));
                var sb = new StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("X2"));
                return sb.ToString();
            }
        }

        // そのフォルダが MQL4/MQL5 の Logs を持つか、直下の logs に日付のログを持つか
        public static bool LooksLikeDataDir(string dir)
        {
            try {
                if (Directory.Exists(Path.Combine(dir, "MQL4", "Logs")) ||
                    Directory.Exists(Path.Combine(dir, "MQL5", "Logs"))) return true;
                string direct = Path.Combine(dir, "logs");
                return Directory.Exists(direct) && Directory.GetFiles(direct, "????????.log").Length > 0;
            } catch (Exception) { return false; }
        }

        // 起動中のプロセスのうち、通常の保存場所の外に置かれた本体のデータフォルダ
        public static List<string> RunningPortableDirs(IEnumerable<string> processNames)
        {
            var pids = new List<int>();
            if (TestBase) return new List<string>();
            foreach (string name in processNames) {
                // GetProcessesByName expects the name without ".exe", so the suffix is removed
                // regardless of case.
                string bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
                Process[] ps;
                try { ps = Process.GetProcessesByName(bare); }
                catch (Exception) { continue; }
                // Only the ids are kept, and each Process object is disposed right away.
                foreach (Process p in ps) { pids.Add(p.Id); p.Dispose(); }
            }
            return RunningPortableDirs(pids);
        }

        // ……同じだが、プロセスの番号から直接調べる
        public static List<string> RunningPortableDirs(IEnumerable<int> pids)
        {
            var list = new List<string>();
            if (TestBase) return list;
            string baseDir = NormalizeDir(BaseDir);
            foreach (int pid in pids) {
                try {
                    string path = ImagePath(pid);
                    if (path == null) continue;
                    // The folder holding the executable is taken as its data folder.
                    string data = NormalizeDir(Path.GetDirectoryName(path));
                    if (data.Length == 0 || list.Contains(data)) continue;
                    // A plain prefix test, so anything under BaseDir is skipped.
                    if (data.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;   // 通常の保存場所
                    if (LooksLikeDataDir(data)) list.Add(data);
                } catch (Exception) { }   // 他プロセスのパス取得は失敗し得る
            }
            return list;
        }

        // PID → フルパス（プロセスが消えている等は null）
        public static string ImagePath(int pid)
        {
            const uint QUERY_LIMITED = 0x1000;                    // QUERY_INFORMATION の下位権限
            IntPtr h = OpenProcess(QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                var buf = new StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written.
                uint size = (uint)buf.Capacity;
                return QueryFullProcessImageName(h, 0, buf, ref size) ? buf.ToString(0, (int)size) : null;
            } finally { CloseHandle(h); }
        }

        // origin.txt は BOM 付き UTF-16LE か UTF-8。末尾の区切りを落とし、最後の名前を返す
        private static string ReadOrigin(string path)
        {
            try {
                if (!File.Exists(path)) return null;
                byte[] data = File.ReadAllBytes(path);
                string text;
                // An FF FE start means UTF-16LE after the two BOM bytes; anything else is decoded
                // as UTF-8.
                if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                    text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
                else
                    text = Encoding.UTF8.GetString(data);
                // Whitespace, NUL characters and trailing separators are removed in that order, so
                // "C:\Program Files\X\" gives "X".
                string t = text.Trim().Trim('\0').TrimEnd('\\', '/');
                if (t.Length == 0) return null;
                string leaf = Path.GetFileName(t);
                return String.IsNullOrEmpty(leaf) ? t : leaf;
            } catch (Exception) {
                return null;
            }
        }
    }
}
