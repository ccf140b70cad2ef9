/*
 * Manages the current user's Run registry value that starts the agent at sign-in with --autostart.
 * Read parses the stored command back to a path, compares it with this executable, and checks the
 * StartupApproved entry Task Manager uses to disable it. Set writes or removes the value and
 * clears that entry. SwitchToThis combines both to move the registration from another file in the
 * same folder to this one, and Describe turns an Info into dialog text.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace CopyTradeMonitor
{
    // Windows のサインイン時に起動するかの判定と付け外し。
    // ・レジストリ: `RunKeyPath` に自分の名前で入れる＝Windows は次のサインインで起動する
    // ・値が無いのは「起動しない」。読めないときは Error に残す
    public static class AutoStart
    {
        // 登録・付け外し
        public const string ValueName = "CopyTradeMonitorAgent";
        // 起動時に付く引数（目印）
        public const string Arg = "--autostart";

        // 自分のファイルのパス（Assembly.Location が取れなければ実行フォルダ＋名前）
        public static string ExePath
        {
            get
            {
                try
                {
                    Assembly a = Assembly.GetEntryAssembly();
                    if (a != null && !string.IsNullOrEmpty(a.Location)) return a.Location;
                }
                catch (Exception) { }
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
            }
        }

        // 登録に書く行。スペースを含むパスに備えて " " で囲む
        public static string CommandFor(string exe)
        {
            // C:\Tools\agent.exe gives "C:\Tools\agent.exe" --autostart; PathOf reverses this.
            return "\"" + exe + "\" " + Arg;
        }

        // 登録された行から実行ファイルのパスだけを取り出す（引数付き・囲みの " " の有無に耐える）
        public static string PathOf(string command)
        {
            // For quoted text, returns everything up to the next quote, or everything after the
            // opening quote if none closes it. For unquoted text, cuts after the first ".exe", so
            // C:\Tools\agent.exe --autostart gives C:\Tools\agent.exe; without ".exe" the whole
            // trimmed text is returned.
            string s = (command ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = s.IndexOf('"', 1);
                return end > 1 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            int x = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return x > 0 ? s.Substring(0, x + 4) : s;
        }

        static string Full(string p)
        {
            try { return Path.GetFullPath(p); } catch (Exception) { return p ?? ""; }
        }
        static bool SamePath(string a, string b)
        {
            return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
        }
        static bool SameDir(string a, string b)
        {
            try { return string.Equals(Path.GetDirectoryName(Full(a)), Path.GetDirectoryName(Full(b)), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        // いまの登録を読む
        public static Info Read(string exe)
        {
            // A missing key or an empty value leaves the default Info, meaning not registered. An
            // exception stops reading, and its type and message go to Error along with whatever
            // fields were already set.
            Info i = new Info();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
                {
                    object v = k != null ? k.GetValue(ValueName) : null;
                    if ((v as string ?? "").Length == 0) return i;
                    i.Registered = true;
                    i.Path = PathOf(v as string);
                }
                i.IsThis = SamePath(i.Path, exe);
                // SameFolder is set only for a different file, which is what SwitchToThis needs.
                i.SameFolder = !i.IsThis && SameDir(i.Path, exe);
                i.FileMissing = !File.Exists(i.Path);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, false))
                {
                    byte[] b = k != null ? k.GetValue(ValueName) as byte[] : null;
                    // The low bit of the first byte marks the value disabled. A missing or empty
                    // value counts as enabled.
                    i.Disabled = b != null && b.Length > 0 && (b[0] & 0x1) == 1;
                }
            }
            catch (Exception e) { i.Error = e.GetType().Name + ": " + e.Message; }
            return i;
        }

        // 付け外し
        public static bool Set(bool on, string exe, out string error)
        {
            error = "";
            try
            {
                // Deleting an absent value doesn't throw because the second argument is false.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (on) k.SetValue(ValueName, CommandFor(exe), RegistryValueKind.String);
                    else k.DeleteValue(ValueName, false);
                }
                // タスクマネージャーの無効を戻す
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, true))
                    if (k != null) k.DeleteValue(ValueName, false);
                return true;
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return false; }
        }

        // 保存での切り替え：同じフォルダの版へ移されていて、登録がまだ前の版のままのときだけ、付け替える。
        public static bool SwitchToThis(string exe, out string from)
        {
            from = "";
            Info i = Read(exe);
            // Gives up if unregistered, already this file, in another folder, disabled, or
            // unreadable.
            if (!i.Registered || i.IsThis || !i.SameFolder || i.Disabled || i.Error.Length > 0) return false;
            string err;
            if (!Set(true, exe, out err)) return false;
            from = Path.GetFileName(i.Path);
            return true;
        }

        // ---------------- 設定ダイアログの表示（日本語の定型句） ----------------

        public static string Describe(Info i)
        {
            // The checks run in order: read error, no registration, another file, disabled, and
            // only then enabled.
            if (i.Error.Length > 0) return "自動起動の登録を読めませんでした（" + i.Error + "）。";
            if (!i.Registered) return "いまは自動で起動しません。";
            if (!i.IsThis)
                return "いまは別のファイル（" + i.Path + "）が自動で起動するよう登録されています"
                    + (i.FileMissing ? "が、そのファイルはありません" : "") + "。チェックを入れて「設定を保存」を押すと、このファイルに切り替わります。";
            if (i.Disabled) return "タスクマネージャーの「スタートアップ アプリ」で無効になっています。チェックを入れて「設定を保存」を押すと、有効に戻ります。";
            return "Windows にサインインすると、この監視エージェントが自動で起動します。";
        }

        public static string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        public class Info
        {
            public bool Registered, IsThis, SameFolder, Disabled, FileMissing;
            public bool On { get { return Registered && IsThis && !Disabled; } }
            public string Path = "", Error = "";
        }
    }
}
