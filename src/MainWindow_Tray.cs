/*
 * Keeps the tray icon, its tooltip, the window icon and the balloon notifications in step with the
 * monitor's overall level, and runs pausing, confirmed quitting and shutdown. UpdateTray rebuilds
 * the icon only when the level changes. It raises a balloon only when the level rises into warn or
 * critical, trying a silent balloon through Shell_NotifyIcon first and falling back to
 * NotifyIcon.ShowBalloonTip. Closing the window is turned into Quit. QuitCore runs once: it
 * removes the tray and its native icon handle, stops the monitor on a background thread, then
 * shuts the application down when the stop finishes or a wait limit passes, with a shorter wait
 * when the Windows session is ending. The file also holds shared brushes, a naming dialog and the
 * row classes bound to the window's tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // トレイのアイコン・文言と、注意／異常になったときの通知を今の状態に合わせる
        private void UpdateTray(string level, string summary)
        {
            // Before the tray exists, or after QuitCore has disposed it and set _tray to null,
            // there is nothing to update.
            if (_tray == null) return;
            // Repeated calls with the same level skip the icon rebuild and go straight to the
            // notification check.
            if (level != _trayLevel)
            {
                _trayLevel = level;
                // "paused" has no icon colour of its own and is drawn like "unknown", while the
                // tooltip still shows the paused text from LevelText.
                using (System.Drawing.Bitmap bmp = MakeIcon(level == "paused" ? "unknown" : level))
                {
                    // GetHicon creates a native handle that disposing the Bitmap does not free, so
                    // it is kept in _trayHicon and released later with DestroyIcon.
                    IntPtr hicon = bmp.GetHicon();
                    // The old Icon and handle are captured first and released only after the tray
                    // already shows the new one, so the tray never points at a destroyed icon.
                    System.Drawing.Icon oldIcon = _tray.Icon;
                    IntPtr oldHicon = _trayHicon;
                    _tray.Icon = System.Drawing.Icon.FromHandle(hicon);
                    _trayHicon = hicon;
                    _tray.Text = AppTitle + " - " + LevelText(level);
                    Icon = ToImageSource(bmp);
                    if (oldIcon != null) oldIcon.Dispose();
                    if (oldHicon != IntPtr.Zero) DestroyIcon(oldHicon);
                }
            }

            // Only warn and critical can raise a notification.
            bool alert = level == "warn" || level == "critical";
            // Resetting _lastBalloonLevel on any non-alert level means the next warn or critical
            // after a recovery notifies again.
            if (!alert) { _lastBalloonLevel = ""; return; }
            if (level == _lastBalloonLevel) return;
            // 異常から注意へ下がっただけのときは知らせない
            if (_lastBalloonLevel == "critical" && level == "warn") { _lastBalloonLevel = level; return; }
            // Trace: warn to critical notifies; critical to warn is silent but records warn; a
            // later warn to critical notifies again.
            _lastBalloonLevel = level;

            // "off" suppresses notifications and "sound" forces the normal balloon; any other
            // value tries the silent balloon first.
            string mode = _mon.Config.tray_notify;
            if (mode == "off") return;
            string title = AppTitle + "：" + LevelText(level);
            // With an empty summary the body is just the fixed instruction sentence.
            string body = (summary.Length > 0 ? summary + "\n" : "") + "画面を開いて「どうすれば」を確認してください。";
            // Failures are swallowed so a balloon that cannot be shown does not propagate out of
            // UpdateTray.
            try
            {
                // The || short-circuits: with "sound" the silent balloon is never attempted;
                // otherwise ShowBalloonTip runs only when ShowSilentBalloon returns false.
                if (mode == "sound" || !ShowSilentBalloon(title, body, level == "critical"))
                    _tray.ShowBalloonTip(8000, title, body,
                        level == "critical" ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Warning);
            }
            catch (Exception) { }
        }

        // 音を鳴らさない通知を出す。出せなかったときは false（呼び出し側が通常の通知に切り替える）
        private bool ShowSilentBalloon(string title, string body, bool error)
        {
            // Shell_NotifyIcon values: NIM_MODIFY updates an icon that already exists, NIF_INFO
            // marks the balloon fields as valid, and NIIF_NOSOUND is combined with the warning or
            // error icon to suppress the sound.
            const int NIM_MODIFY = 1;
            const int NIF_INFO = 0x10;
            const int NIIF_WARNING = 2;
            const int NIIF_ERROR = 3;
            const int NIIF_NOSOUND = 0x10;
            try
            {
                // NotifyIcon does not expose its message window or icon id publicly, so its
                // non-public fields "window" and "id" are read by reflection; if either is absent
                // the method returns false and the caller falls back.
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                System.Reflection.FieldInfo windowField = typeof(System.Windows.Forms.NotifyIcon).GetField("window", flags);
                System.Reflection.FieldInfo idField = typeof(System.Windows.Forms.NotifyIcon).GetField("id", flags);
                if (windowField == null || idField == null) return false;
                var nw = windowField.GetValue(_tray) as System.Windows.Forms.NativeWindow;
                // The shell matches icons by window handle, so without a created handle there is
                // nothing to modify.
                if (nw == null || nw.Handle == IntPtr.Zero) return false;

                // default zeroes every field not set below; cbSize tells the shell which struct
                // layout it is receiving.
                var data = default(NOTIFYICONDATA);
                data.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                data.hWnd = nw.Handle;
                // hWnd and uID together identify the icon NotifyIcon registered, so NIM_MODIFY
                // attaches the balloon to that icon instead of adding another.
                data.uID = (int)idField.GetValue(_tray);
                data.uFlags = NIF_INFO;
                // Titles are cut to 63 characters and bodies to 255 so each fits its 64- and
                // 256-character buffer with room for the terminating null.
                data.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
                data.szInfo = body.Length > 255 ? body.Substring(0, 255) : body;
                // Same 8000 ms timeout as the ShowBalloonTip fallback.
                data.uTimeoutOrVersion = 8000;
                // Example: error true gives 3 | 0x10 = 0x13.
                data.dwInfoFlags = (error ? NIIF_ERROR : NIIF_WARNING) | NIIF_NOSOUND;
                // A false return from the shell reaches UpdateTray, which then shows the normal
                // balloon.
                return Shell_NotifyIcon(NIM_MODIFY, ref data);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Brings the window back from the tray: shows it, restores it if minimized and activates
        /// it.
        /// </summary>
        public void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Setting Topmost and immediately clearing it raises the window above others without
            // leaving it pinned on top.
            Topmost = true;
            Topmost = false;
        }

        /// <summary>
        /// Any close request before quitting is cancelled and turned into Quit; once _quitting is
        /// set, the close made by application shutdown passes through to the base class.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_quitting)
            {
                e.Cancel = true;
                Quit();
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Any level not listed, including "unknown", falls to the default text.
        /// </summary>
        private static string LevelText(string level)
        {
            switch (level)
            {
                case "ok": return "すべて正常";
                case "warn": return "注意あり";
                case "critical": return "異常あり";
                case "paused": return "監視停止中";
                default: return "マスター未検出";
            }
        }

        /// <summary>
        /// Flips the monitor between paused and running, then calls Refresh.
        /// </summary>
        private void ToggleMonitor()
        {
            if (_mon.Paused) _mon.Resume();
            else _mon.Pause();
            Refresh();
        }

        /// <summary>
        /// _modal stops a second confirmation from opening while one is shown; finally clears it
        /// even if MessageBox.Show throws.
        /// </summary>
        private void ConfirmQuit()
        {
            if (_modal) return;
            _modal = true;
            bool ok;
            try
            {
                ok = MessageBox.Show(this, "監視を終了します。終了中は異常を検知できません。よろしいですか？", AppTitle,
                                     MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
            }
            finally { _modal = false; }
            if (ok) Quit();
        }

        /// <summary>
        /// The normal quit path: no session-ending shortcut and no session value passed to the
        /// monitor's Stop.
        /// </summary>
        public void Quit()
        {
            QuitCore(false, null);
        }

        // 終了処理。Windows の終了・ログオフ時は待ち時間を短くして記録を先に書き出す
        private void QuitCore(bool sessionEnding, string session)
        {
            // _quitting makes the teardown run once; later calls, including the one that follows
            // from OnClosing, return at once.
            if (_quitting) return;
            _quitting = true;
            _timer.Stop();
            SaveWindowPrefs();
            if (_tray != null)
            {
                // Hiding before Dispose removes the icon from the notification area.
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
            // The handle from GetHicon is freed separately because the tray's Icon does not own
            // it.
            if (_trayHicon != IntPtr.Zero)
            {
                DestroyIcon(_trayHicon);
                _trayHicon = IntPtr.Zero;
            }
            // Hide may fail while the window is already being torn down, and that failure is
            // ignored so teardown continues.
            try { Hide(); } catch (Exception) { }
            if (sessionEnding)
            {
                // When the session is ending, records are written out before the monitor stop
                // begins, in case the stop does not finish in time; they are flushed again after
                // the wait.
                try { RecordWriter.Flush(); } catch (Exception) { }
            }

            // done is set by the stopper thread when _mon.Stop returns or throws.
            var done = new ManualResetEvent(false);
            var stopper = new Thread(delegate()
            {
                try { _mon.Stop(session); } catch (Exception) { }
                done.Set();
            });
            // A background thread cannot keep the process alive once the application shuts down.
            stopper.IsBackground = true;
            stopper.Name = "quit";
            stopper.Start();

            if (sessionEnding)
            {
                // For session end the UI thread blocks at most 2000 ms, then flushes again to keep
                // anything Stop wrote in that time.
                done.WaitOne(2000);
                try { RecordWriter.Flush(); } catch (Exception) { }
                ShutdownApp();
                return;
            }

            // 画面のスレッドを止めずに、監視の停止を最大 6.5 秒まで待つ
            DateTime t0 = DateTime.Now;
            // Otherwise a 100 ms DispatcherTimer checks for completion so the UI thread keeps
            // running while Stop works.
            var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            poll.Tick += delegate(object s, EventArgs e)
            {
                // Example: if Stop finishes at 1.2 s, the tick near 1.3 s shuts down; if it never
                // finishes, shutdown happens at the first tick past QuitWaitMs.
                if (!done.WaitOne(0) && (DateTime.Now - t0).TotalMilliseconds < QuitWaitMs) return;
                // Stopping the timer first keeps the tick from firing again during shutdown.
                poll.Stop();
                ShutdownApp();
            };
            poll.Start();
        }

        /// <summary>
        /// Falls back to shutting down the calling thread's dispatcher when there is no WPF
        /// Application object.
        /// </summary>
        private static void ShutdownApp()
        {
            Application app = Application.Current;
            if (app != null)
            {
                app.Shutdown();
                return;
            }
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Shared fixed brushes used by the window and its dialogs.
        /// </summary>
        private static readonly Brush BgBrush = Br("#F3F5F8");
        private static readonly Brush CardBrush = Brushes.White;
        private static readonly Brush InkBrush = Br("#1F2937");
        private static readonly Brush MutedBrush = Br("#6B7280");
        private static readonly Brush LineBrush = Br("#E5E7EB");
        private static readonly Brush HeaderBrush = Br("#111827");

        /// <summary>
        /// Both maps are keyed by the level strings; LevelBg gives info and unknown a transparent
        /// background, so those rows are not tinted.
        /// </summary>
        private static readonly Dictionary<string, Brush> LevelBrush = new Dictionary<string, Brush>
        {
            {"ok", Br("#16A34A")}, {"warn", Br("#F59E0B")}, {"critical", Br("#DC2626")},
            {"unknown", Br("#9CA3AF")}, {"info", Br("#2563EB")},
        };
        private static readonly Dictionary<string, Brush> LevelBg = new Dictionary<string, Brush>
        {
            {"ok", Br("#ECFDF5")}, {"warn", Br("#FFFBEB")}, {"critical", Br("#FEF2F2")},
            {"info", Brushes.Transparent}, {"unknown", Brushes.Transparent},
        };

        private static readonly int[] ComparePeriods = new[] { 1, 3, 7, 30 };
        /// <summary>
        /// DelayEdges is kept in ascending order.
        /// </summary>
        private static readonly double[] DelayEdges =
            { 0, 50, 100, 150, 200, 250, 300, 400, 500, 750, 1000, 2000, 5000 };

        // 見やすさのため、通信測定を使う画面の1件分カードは枠と背景を淡く色分けする（v2.41）
        private static readonly Brush WarnTextBrush = Br("#B45309");       // 注意色の文字（黄は白地で読みにくい）
        /// <summary>
        /// Card background and border brushes paired by level: Ok, Warn, Crit.
        /// </summary>
        private static readonly Brush CardBgOk = Br("#F0FDF4");
        private static readonly Brush CardBgWarn = Br("#FFFBEB");
        private static readonly Brush CardBgCrit = Br("#FEF2F2");
        private static readonly Brush CardLineOk = Br("#86EFAC");
        private static readonly Brush CardLineWarn = Br("#FCD34D");
        private static readonly Brush CardLineCrit = Br("#FCA5A5");

        // ----- 設定ダイアログ -----

        // 口座の別名を付ける小さなダイアログ
        private class NickDialog : Window
        {
            /// <summary>
            /// Result stays empty unless OK is pressed; the text is trimmed, so whitespace-only
            /// input also yields an empty name.
            /// </summary>
            public string Result = "";
            private readonly TextBox _tb;
            public NickDialog(Window owner, string account, string current)
            {
                Owner = owner;
                Title = "口座 " + account + " に名前を付ける";
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ResizeMode = ResizeMode.NoResize;
                SizeToContent = SizeToContent.WidthAndHeight;
                Background = BgBrush;
                FontFamily = owner.FontFamily;
                FontSize = 13;
                ShowInTaskbar = false;
                var sp = new StackPanel { Margin = new Thickness(18, 14, 18, 14), Width = 360 };
                sp.Children.Add(new TextBlock
                {
                    Text = "画面に出す名前（例：XM デモ、本番 Titan）。空にすると口座番号だけに戻ります。",
                    Foreground = MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                _tb = new TextBox { Text = current, Padding = new Thickness(6, 5, 6, 5),
                                    BorderBrush = Br("#D1D5DB"), MaxLength = 40 };
                sp.Children.Add(_tb);
                var btns = new StackPanel { Orientation = Orientation.Horizontal,
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Margin = new Thickness(0, 12, 0, 0) };
                // IsDefault lets Enter press OK; IsCancel lets Esc close with DialogResult false
                // without touching Result.
                var ok = new Button { Content = "決定", IsDefault = true, Padding = new Thickness(16, 5, 16, 5),
                                      Background = HeaderBrush, Foreground = Brushes.White, BorderBrush = HeaderBrush };
                // Setting DialogResult closes a window opened with ShowDialog and returns true to
                // the caller.
                ok.Click += (s, e) => { Result = _tb.Text.Trim(); DialogResult = true; };
                var ng = new Button { Content = "やめる", IsCancel = true, Padding = new Thickness(16, 5, 16, 5),
                                      Margin = new Thickness(8, 0, 0, 0), Background = Brushes.White,
                                      BorderBrush = Br("#D1D5DB") };
                btns.Children.Add(ok); btns.Children.Add(ng);
                sp.Children.Add(btns);
                Content = sp;
                // Focus is set once the dialog has loaded, and SelectAll lets typing replace the
                // current name.
                Loaded += (s, e) => { _tb.Focus(); _tb.SelectAll(); };
            }
        }

        /// <summary>
        /// Display-only row for the history table; every value is preformatted text, with a brush
        /// beside each value that needs colouring.
        /// </summary>
        public class HistoryRow
        {
            public string OpenText { get; set; }
            public string CloseText { get; set; }
            public string HoldText { get; set; }
            public string Symbol { get; set; }
            public string Side { get; set; }
            public string Master { get; set; }
            public string Slave { get; set; }
            public string Lots { get; set; }
            public string Prices { get; set; }
            public string ClosePrices { get; set; }
            public string OpenDiff { get; set; }
            public Brush OpenDiffBrush { get; set; }
            public string CloseDiff { get; set; }
            public Brush CloseDiffBrush { get; set; }
            public string ProfitText { get; set; }
            public Brush ProfitBrush { get; set; }
            public string MProfitText { get; set; }
            public Brush MProfitBrush { get; set; }
            public string State { get; set; }
            public Brush StateBrush { get; set; }
            public string Note { get; set; }
        }

        // 通貨別に分けて集計するためのごく小さな集計役
        private class MoneySum
        {
            /// <summary>
            /// _order keeps the order in which currencies first appear so Text output is stable; a
            /// null currency is summed under "".
            /// </summary>
            private readonly List<string> _order = new List<string>();
            private readonly Dictionary<string, double> _sum = new Dictionary<string, double>();
            public void Add(double v, string currency)
            {
                string c = currency ?? "";
                if (!_sum.ContainsKey(c)) { _sum[c] = 0; _order.Add(c); }
                _sum[c] = _sum[c] + v;
            }
            public string Text()
            {
                // With nothing added the result is "0". Example: Add(10,"USD"), Add(5,"JPY"),
                // Add(-3,"USD") gives the USD total 7 then JPY 5, each through MoneyText, joined
                // by a full-width slash.
                if (_order.Count == 0) return "0";
                var parts = new List<string>();
                foreach (string c in _order) parts.Add(MoneyText(_sum[c], c));
                return string.Join("／", parts.ToArray());
            }
        }

        // ---- 表に出す行（1取引＝1行。マスターとスレーブを横につなげる） ----
        public class CompareViewRow
        {
            public string OpenText { get; set; }
            public string Symbol { get; set; }
            public string Side { get; set; }
            public string Accounts { get; set; }
            public string Lots { get; set; }
            public string OpenPrices { get; set; }       // マスター → スレーブの建値
            public string OpenAdv { get; set; }
            public Brush OpenAdvBrush { get; set; }
            public string OpenDelay { get; set; }
            public string CloseText { get; set; }
            public string ClosePrices { get; set; }
            public string CloseAdv { get; set; }
            public Brush CloseAdvBrush { get; set; }
            public string CloseDelay { get; set; }
            public string Moves { get; set; }            // 値幅（マスター → スレーブ）
            public string MoveDiff { get; set; }
            public Brush MoveDiffBrush { get; set; }
            public string State { get; set; }
            public Brush StateBrush { get; set; }
        }

        /// <summary>
        /// Maps a Level value to a brush for bindings: non-Level values get the muted brush and
        /// unlisted Level values get a fixed grey; one-way only, so ConvertBack throws.
        /// </summary>
        private class LevelBrushConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!(value is Level)) return MutedBrush;
                switch ((Level)value)
                {
                    case Level.Critical: return LevelBrush["critical"];
                    case Level.Warn: return LevelBrush["warn"];
                    case Level.Ok: return LevelBrush["ok"];
                    default: return Br("#94A3B8");
                }
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Display-only row for the table that pairs each master position with its slave position.
        /// </summary>
        public class PairRow
        {
            public string No { get; set; }
            public string MAccount { get; set; }
            public string MSymbol { get; set; }
            public string MSide { get; set; }
            public string MLots { get; set; }
            public string MPrice { get; set; }
            public string Arrow { get; set; }
            public string SAccount { get; set; }
            public string SMagic { get; set; }
            public string SSymbol { get; set; }
            public string SSide { get; set; }
            public string SLots { get; set; }
            public string SPrice { get; set; }
            public string State { get; set; }
            public Brush StateBrush { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// Implements INotifyPropertyChanged so an existing row object can be refreshed in place
        /// instead of being replaced.
        /// </summary>
        public class AccountRow : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Collected once per type: every public property that can be both read and written, so
            /// the read-only RowKey is skipped and new settable properties are copied
            /// automatically.
            /// </summary>
            private static readonly System.Reflection.PropertyInfo[] CopyProps =
                Array.FindAll(typeof(AccountRow).GetProperties(),
                              delegate(System.Reflection.PropertyInfo p) { return p.CanRead && p.CanWrite; });
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void CopyFrom(AccountRow o)
            {
                // 同じ行の中身だけを差し替える
                foreach (System.Reflection.PropertyInfo p in CopyProps)
                    p.SetValue(this, p.GetValue(o, null), null);
                // An empty property name tells bindings that all properties changed, so one event
                // refreshes the whole row.
                var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
            }
            public string RowKey
            {
                // Example: a master row with Master "1001" and null Slave and Magic gives
                // "M:1001||"; the prefix keeps master and slave rows with equal values apart.
                get { return (IsMaster ? "M:" : "S:") + (Master ?? "") + "|" + (Slave ?? "") + "|" + (Magic ?? ""); }
            }
            public string No { get; set; }
            public string Master { get; set; }
            public string Slave { get; set; }
            public string Magic { get; set; }
            public string Platform { get; set; }
            public string StateJp { get; set; }
            public string PosText { get; set; }
            public string PlText { get; set; }
            public Brush PlBrush { get; set; }
            public string RealizedText { get; set; }
            public string FloatingText { get; set; }
            public string CntOpen { get; set; }
            public string CntClose { get; set; }
            public string CntSkip { get; set; }
            public string CntError { get; set; }
            public string LagText { get; set; }
            public string Version { get; set; }
            public string Note { get; set; }
            public string Level { get; set; }
            public string Nick { get; set; }       // 口座の別名（設定で付ける）
            public Brush StateBrush { get; set; }
            public string Account { get; set; }   // ラベルを付ける窓と合わせる印（いま見えている口座）
            public bool IsMaster { get; set; }
            public bool CanRemove { get; set; }
            public string Hint { get; set; }         // いま止まっている理由／次の手（状態の下に小さく出す・v2.43）
            public string Screen { get; set; }       // 動作確認の表示（v2.44）
            public Brush ScreenBrush { get; set; }
            public bool ScreenShown { get; set; }
            public string CpuText { get; set; }      // PCの使い過ぎ見張り（v2.44）
            public string MemText { get; set; }
        }

        /// <summary>
        /// Sequential Unicode layout matching the shell's wide-character NOTIFYICONDATA; each
        /// SizeConst is a character count including the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            /// <summary>
            /// These trailing fields complete the layout, and Marshal.SizeOf includes them in
            /// cbSize.
            /// </summary>
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }
    }
}
