/*
 * Finds the top-level windows of running trading terminals, reads each one's account number and
 * platform from its title and window class, and times how long each stays on screen so the caller
 * can notify about it or minimize it. The caller passes process names to MtWindows.List, which
 * maps them to process ids and enumerates windows. Each cycle the resulting MtWindow objects go to
 * MtWindowWatch.Update, which keeps per-window timers in its dictionaries between calls, fills
 * ShownSince, and returns the windows to report and the windows to hand to MtWindows.Minimize.
 * IdleMinutes can supply Update's idleMinutes argument, and SessionDisconnected is a separate
 * read-only check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace CopyTradeMonitor
{
    /// <summary>MT4/MT5 の取引端末ウィンドウ 1 つ分。</summary>
    public class MtWindow
    {
        /// <summary>
        /// Handle as reported by EnumWindows; together with Pid it forms Key.
        /// </summary>
        public nint   Hwnd;
        public int    Pid;
        /// <summary>
        /// Raw window text, cut to at most 511 characters by the 512-character buffer in List.
        /// </summary>
        public string Title = "";
        public string Login = "";      // 口座番号（取れなければ空）
        public string Platform = "";   // MT4 / MT5
        /// <summary>
        /// True for iconic and for hidden windows, so a hidden terminal counts as not shown and its
        /// timers reset.
        /// </summary>
        public bool   Minimized;
        public bool   Foreground;      // いま前面にある（触っている）か
        /// <summary>最小化されずに出ている時刻（最小化中は null）。</summary>
        public DateTime? ShownSince;

        /// <summary>出しっぱなしタイマーの管理キー。終了して開き直したら別物にする。</summary>
        public string Key { get { return Pid + ":" + (long)Hwnd; } }

        /// <summary>見やすい名前。登録済みの口座は通称を足す（「MT5 通称（123456）」のように）。</summary>
        public string NameWith(Func<string, string> nickOf)
        {
            // With Platform "MT5" and Login "123456", a nick of "Main" gives "MT5 Main（123456）"
            // and a null or empty nick gives "MT5 123456". Without a login the account-less label
            // is returned and nickOf is never called.
            if (Login.Length == 0) return Platform + "（口座なし）";
            var nick = nickOf != null ? nickOf(Login) : "";
            return Platform + " " + (string.IsNullOrEmpty(nick) ? Login : nick + "（" + Login + "）");
        }
    }

    /// <summary>
    /// MT4/MT5 の取引端末（terminal64.exe / terminal.exe）のウィンドウを見る。
    /// GUIは入れない。最小化にするだけで、接続やEA稼働には触れない。
    /// </summary>
    public static class MtWindows
    {
        /// <summary>
        /// Callback for EnumWindows; returning true lets the enumeration continue to the next
        /// window.
        /// </summary>
        private delegate bool EnumProc(nint h, nint l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, nint l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
        [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
        /// <summary>
        /// ShowWindowAsync posts the request to the window's own thread and returns without
        /// waiting, so a hung terminal does not block this thread.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint h, int cmd);
        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, StringBuilder s, int n);

        private const int SW_SHOWMINNOACTIVE = 7; // 最小化（前面にしない）

        // 入力があったか（キーボード・マウスの最終入力からの経過）と、画面のロック。
        // どちらも読むだけで、こちらから操作は送らない。
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        /// <summary>
        /// Fills dwTime with the tick count of the last keyboard or mouse input; cbSize must be set
        /// before the call.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        // そのセッションが今どうなっているか。切断（＝画面の操作をやめた状態）を調べる。
        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int infoClass, out nint buffer, out int bytes);
        /// <summary>
        /// Releases the buffer allocated by WTSQuerySessionInformation; SessionDisconnected calls
        /// it from its finally block.
        /// </summary>
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint p);
        /// <summary>
        /// Asks about the session this process runs in.
        /// </summary>
        private const int WTS_CURRENT_SESSION = -1;
        private const int WTSConnectState = 8;    // WTS_INFO_CLASS
        private const int WTSDisconnected = 4;    // WTS_CONNECTSTATE_CLASS

        /// <summary>最後にキーボード・マウスで触ってから何分（読めなければ 0）。</summary>
        public static double IdleMinutes()
        {
            try
            {
                // cbSize must hold the struct size or the call fails.
                var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                if (!GetLastInputInfo(ref li)) return 0;
                uint now = (uint)Environment.TickCount;   // 絶対値ではなく差を取る
                // Both ticks are 32-bit and wrap, so the unsigned difference stays right across a
                // wrap: now 5 and dwTime 4294967291 give 10 ms. Any failure reads as 0 minutes, as
                // if the machine had just been touched.
                return unchecked(now - li.dwTime) / 60000.0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>画面が切断（ロックで外れた状態を含む）になっているか。読めなければ false。</summary>
        public static bool SessionDisconnected()
        {
            // Starts at zero so the finally block frees only a buffer the query actually
            // allocated.
            nint buf = IntPtr.Zero;
            try
            {
                int len;
                // A zero server handle queries the local machine.
                if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSConnectState, out buf, out len)) return false;
                // The buffer holds one int with the connect state; a missing or short buffer is
                // treated as still connected.
                if (buf == IntPtr.Zero || len < sizeof(int)) return false;
                return Marshal.ReadInt32(buf) == WTSDisconnected;
            }
            catch (Exception) { return false; }
            finally { if (buf != IntPtr.Zero) { try { WTSFreeMemory(buf); } catch (Exception) { } } }
        }

        // タイトルの先頭は口座番号: が GUI 端末 → 例 "12345678:USER, Broker-Real 1 - Hedge: - MetaTrader 5"
        private static readonly Regex LoginRe = new Regex(@"^\s*(\d{3,12})\s*[:\-]");
        // サーバー名: MT5. "口座番号 - サーバー名: - ..."
        private static readonly Regex ServerMt5Re = new Regex(@"^\s*\d{3,12}\s+-\s+([^:]+):");
        // サーバー名: MT4. "口座番号: 名前 - サーバー名 - ..."
        private static readonly Regex ServerMt4Re = new Regex(@"^\s*\d{3,12}:\s+(.+?)\s+-\s");

        // サーバー名から業者名だけ取る。該当なしは空。
        // 例: "IC Markets-Live 202" → "IC Markets" / "AXIORY-Live06" → "AXIORY" / "Vantage-Server" → "Vantage"
        public static string BrokerOf(string title)
        {
            var t = title ?? "";
            // The first pattern needs "digits - text:", so a title with a colon right after the
            // digits falls through to the second, which captures the text between "digits: " and
            // the first " - ".
            var m = ServerMt5Re.Match(t);
            if (!m.Success) m = ServerMt4Re.Match(t);
            if (!m.Success) return "";
            var s = m.Groups[1].Value.Trim();
            int i = s.IndexOf('-');
            // "Foo-Live 202" is cut at the dash to "Foo", and "Foo Bar-Live" becomes "Foo Bar"
            // with its space kept. A dash at position 0 counts as no dash.
            if (i > 0) s = s.Substring(0, i);
            int j = s.IndexOf(' ');
            // Without a usable dash only the first word survives: "Foo Bar" becomes "Foo".
            if (i <= 0 && j > 0) s = s.Substring(0, j); // 「-」で区切れないときだけ最初の語
            return s.Trim();
        }

        public static string LoginOf(string title)
        {
            // Captures the leading 3–12 digits when they are followed, after optional spaces, by
            // ':' or '-'. A null title or no match gives an empty string.
            var m = LoginRe.Match(title ?? "");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>指定した取引端末のプロセス名（拡張子なし）に当てはまるウィンドウの一覧。</summary>
        public static List<MtWindow> List(IEnumerable<string> processNames)
        {
            var pids = new Dictionary<uint, string>();
            foreach (var nm in processNames)
            {
                // "terminal64.exe" becomes "terminal64", because GetProcessesByName takes names
                // without the extension.
                var n = nm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? nm.Substring(0, nm.Length - 4) : nm;
                try
                {
                    // Each Process is disposed right after its id is read. A failed lookup skips
                    // only that name, and a repeated id keeps the last name.
                    foreach (var p in Process.GetProcessesByName(n)) { pids[(uint)p.Id] = n; p.Dispose(); }
                }
                catch (Exception) { }
            }
            return List(pids);
        }

        /// <summary>pid→プロセス名（拡張子なし）の対応表を渡す。ウィンドウはクラス名（MetaQuotes::MetaTrader::4/5.xx）からMT4/MT5を判断する。</summary>
        public static List<MtWindow> List(Dictionary<uint, string> pids)
        {
            var r = new List<MtWindow>();
            if (pids == null || pids.Count == 0) return r;
            // Read once before enumerating, so every window is compared against the same
            // foreground snapshot.
            nint fg = GetForegroundWindow();

            EnumProc proc = (h, l) =>
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                string nm;
                // Windows of unrelated processes are skipped before any class or title text is
                // read.
                if (!pids.TryGetValue(pid, out nm)) return true;

                var cls = new StringBuilder(256);
                GetClassName(h, cls, 256);
                var c = cls.ToString();
                // MT4/MT5 の取引画面のクラス名は MetaQuotes::MetaTrader::4.xx / ::5.xx
                if (!c.StartsWith("MetaQuotes::MetaTrader::", StringComparison.Ordinal)) return true;

                var sb = new StringBuilder(512);
                GetWindowText(h, sb, 512);
                var t = sb.ToString();

                r.Add(new MtWindow
                {
                    Hwnd = h,
                    Pid = (int)pid,
                    Title = t,
                    Login = LoginOf(t),
                    // プロセス名で決めると 64bit 版の MT4（terminal64.exe）が MT5 扱いになる。クラス名で見る
                    Platform = c.Contains("::4.") ? "MT4" : c.Contains("::5.") ? "MT5"
                        : (nm.EndsWith("64") || nm.EndsWith("64.exe", StringComparison.OrdinalIgnoreCase)) ? "MT5" : "MT4",
                    Minimized = IsIconic(h) || !IsWindowVisible(h),
                    Foreground = h == fg
                });
                return true;
            };
            EnumWindows(proc, IntPtr.Zero);
            // Native code calls proc during EnumWindows; KeepAlive keeps the delegate reachable
            // until that call has returned.
            GC.KeepAlive(proc);
            return r;
        }

        /// <summary>最小化する（画面から消すだけ。閉じたりはしない）。</summary>
        public static bool Minimize(nint hwnd)
        {
            // IsWindow rejects a handle that closed after List ran. The result only says whether
            // the show request was accepted, not that the window is now minimized.
            try { return IsWindow(hwnd) && ShowWindowAsync(hwnd, SW_SHOWMINNOACTIVE); } catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// 端末のウィンドウごとに「最初に出てきた時刻」を覚えておき、指定の時間が経っても最小化されていなければ知らせに出す。
    /// 端末が消えたら（口座を外した等）・本人が最小化したら、その時点の記録は捨てる。
    /// </summary>
    public class MtWindowWatch
    {
        // key（pid+Hwnd）→ 最初に出てきた時刻
        private readonly Dictionary<string, DateTime> _shownSince = new Dictionary<string, DateTime>();
        // 自動で最小化を試した時刻。同じ画面を続けて試さないため。
        private readonly Dictionary<string, DateTime> _autoTried = new Dictionary<string, DateTime>();
        // 最後に知らせた時刻（同じウィンドウを何度も知らせない）
        private readonly Dictionary<string, DateTime> _lastNotify = new Dictionary<string, DateTime>();

        /// <summary>前面にある画面でも、これだけ無操作になっていたら最小化する（誰か手を動かしている時に触らない）。</summary>
        public const double ForegroundIdleMinutes = 5.0;

        public void Update(List<MtWindow> now, DateTime at, bool notifyOn, int notifyMinutes, bool autoOn, int autoMinutes,
                           out List<MtWindow> notify, out List<MtWindow> minimize)
        {
            // Passes an idle time of 0, which is below ForegroundIdleMinutes, so this overload
            // never auto-minimizes the foreground window.
            Update(now, at, notifyOn, notifyMinutes, autoOn, autoMinutes, 0, out notify, out minimize);
        }

        public void Update(List<MtWindow> now, DateTime at, bool notifyOn, int notifyMinutes, bool autoOn, int autoMinutes,
                           double idleMinutes, out List<MtWindow> notify, out List<MtWindow> minimize)
        {
            // Both lists are always new and may be empty. The same MtWindow objects from now are
            // placed in them.
            notify = new List<MtWindow>();
            minimize = new List<MtWindow>();

            var alive = new HashSet<string>();
            foreach (var w in now)
            {
                alive.Add(w.Key);
                // Dropping both marks means the next time the window appears, its shown time and
                // retry throttle start again from zero.
                if (w.Minimized) { _shownSince.Remove(w.Key); _autoTried.Remove(w.Key); w.ShownSince = null; continue; } // 最小化したらその時点から数え直す

                DateTime since;
                // The first sighting is stamped with at, and later calls keep that start. Because
                // Key includes the pid, a reopened terminal starts fresh.
                if (!_shownSince.TryGetValue(w.Key, out since)) { since = at; _shownSince[w.Key] = since; }
                w.ShownSince = since;

                // 前面にある画面は、本人が手を離している時だけ最小化する。
                if (autoOn && (!w.Foreground || idleMinutes >= ForegroundIdleMinutes))
                {
                    var elapsed = at - since;
                    // With autoMinutes 30, a window first shown at 10:00 that is not in front, or
                    // whose user has been idle long enough, is picked at 10:30.
                    if (elapsed.TotalMinutes >= autoMinutes)
                    {
                        // 直近で試していたら、最小化できなかった画面を毎回試さない。
                        DateTime tried;
                        // A window already tried within autoMinutes is skipped. If the 10:30
                        // attempt leaves it shown, it is not tried again at 10:45, but it is tried
                        // at 11:00.
                        if (_autoTried.TryGetValue(w.Key, out tried) && (at - tried).TotalMinutes < autoMinutes) continue;
                        minimize.Add(w); _autoTried[w.Key] = at;
                    }
                }
            }
            // Keys absent from now, such as closed terminals or old pids, are pruned from all
            // three maps, so the maps stay bounded by the live windows.
            foreach (var k in new List<string>(_shownSince.Keys)) if (!alive.Contains(k)) _shownSince.Remove(k);
            foreach (var k in new List<string>(_autoTried.Keys)) if (!alive.Contains(k)) _autoTried.Remove(k);
            foreach (var k in new List<string>(_lastNotify.Keys)) if (!alive.Contains(k)) _lastNotify.Remove(k);

            if (notifyOn)
            {
                foreach (var w in now)
                {
                    // Windows minimized in this call have a null ShownSince and are never
                    // reported.
                    if (w.ShownSince == null) continue;
                    var elapsed = at - w.ShownSince.Value;
                    if (elapsed.TotalMinutes < notifyMinutes) continue;
                    // 同じウィンドウを毎周期知らせない
                    if (minimize.Contains(w)) continue; // いま最小化するものは次の周期で判定する
                    DateTime last;
                    // With notifyMinutes 20, a window shown since 10:00 is reported at 10:20 and
                    // then no sooner than 10:40.
                    if (_lastNotify.TryGetValue(w.Key, out last) && (at - last).TotalMinutes < notifyMinutes) continue;
                    notify.Add(w); _lastNotify[w.Key] = at;
                }
            }
        }
    }
}
