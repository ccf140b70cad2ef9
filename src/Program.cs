/*
 * Starts the monitor as a single running copy per instance name, shows its window, and runs the
 * WPF application until it is shut down explicitly. A named mutex decides which process is first.
 * A later launch only sets a named auto-reset event and exits, and a background thread in the
 * first process waits on that event and brings the window forward through the UI dispatcher. The
 * Monitor is built before any window exists, so a failure there is written to a crash file and
 * shown in a message box. After that, dispatcher exceptions are logged and swallowed, and
 * exceptions on other threads are recorded by OnUnhandled.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public static class Program
    {
        /// <summary>
        /// Set only after the Monitor constructor succeeds, so OnUnhandled can log through it;
        /// before that only the crash file is written.
        /// </summary>
        private static Monitor _mon;

        [STAThread]
        public static int Main(string[] args)
        {
            // The instance name goes into both the mutex name and the event name, so processes
            // with different names run side by side without seeing each other.
            string inst = Environment.GetEnvironmentVariable("MONITOR_INSTANCE");
            if (string.IsNullOrEmpty(inst)) inst = "CopyTradeMonitor";
            bool createdNew;
            // initiallyOwned is true. createdNew comes back false when another process in the same
            // logon session ("Local\\") already holds this name.
            var mutex = new Mutex(true, "Local\\" + inst, out createdNew);
            // Both the first and later processes open the same named event. Auto-reset means one
            // Set releases one wait of the listener thread.
            var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + inst + "_Show");
            if (!createdNew)
            {
                showSignal.Set();   // すでに起動中の窓に「前に出て」と伝えてすぐ終わる
                // Exit code 1 means a copy was already running, 2 means the Monitor could not be
                // built, and otherwise the code is the one Application.Run returns.
                return 1;
            }
            // ここより後は「監視エージェント起動中」の名前を掴んでいる（多重起動を防ぐ）。
            // 未処理の例外でプロセスが消える前に、理由を「記録」フォルダへ書き残しておく（v2.41）。
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandled);
            // Windows と一緒に起動する（タスクスケジューラ）場合は --autostart が付けて渡す。起動回数の記録に使う
            foreach (string a in args ?? new string[0])
                if (string.Equals(a, AutoStart.Arg, StringComparison.OrdinalIgnoreCase)) Monitor.AutoStarted = true;
            Monitor mon;
            try { mon = new Monitor(); }
            catch (Exception e)
            {
                WriteCrashFile(e);                // ウィンドウを作る前に落ちた場合もファイルに残す
                // The message box has its own try, so a failure to show it still ends in return 2.
                try { MessageBox.Show("監視エージェントを起動できませんでした。\n\n" + e.GetType().Name + ": " + e.Message +
                        "\n\n詳しくは「記録」フォルダの crash_日時.txt を見てください。",
                        "コピートレードEA監視エージェント", MessageBoxButton.OK, MessageBoxImage.Error); } catch (Exception) { }
                return 2;
            }
            _mon = mon;

            // With OnExplicitShutdown, hiding or closing the main window does not end Run; the
            // process keeps running in the tray until Shutdown is called.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var win = new MainWindow(mon);
            app.MainWindow = win;
            // This only catches exceptions raised on the dispatcher thread; exceptions on other
            // threads still reach OnUnhandled and end the process.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                mon.Log("未処理の例外: " + e.Exception);
                e.Handled = true;                  // 例外で監視を止めない
            };

            // 2つ目の起動から「前に出て」と知らせてくる信号を受け取る。
            // 受け取りは別のスレッドで待つので、UIへの反映は Dispatcher に任せて画面に触るスレッドを守る。
            var listener = new Thread(delegate()
            {
                // The loop never ends. Because the thread is a background thread, it does not keep
                // the process alive once Run returns.
                while (true)
                {
                    showSignal.WaitOne();
                    // BeginInvoke queues ShowFromTray onto the window's own thread, because WPF
                    // objects may only be touched from the thread that created them.
                    win.Dispatcher.BeginInvoke((Action)win.ShowFromTray);
                }
            });
            listener.IsBackground = true;
            listener.Name = "show-signal";
            listener.Start();

            // Monitoring begins before the window is shown or hidden, so the hidden tray start
            // runs the same checks as a normal start.
            mon.Start();
            // 開発者の動作確認用：GUIプロセスだけ隠して起動し、トレイ常駐の経路を再現する（未設定なら通常どおり表示）
            if (Environment.GetEnvironmentVariable("MONITOR_START_HIDDEN") == "1") win.Hide();
            else win.Show();
            int code = app.Run();
            // Keeps the mutex reachable until Run returns. Without this, an optimized build could
            // collect it early and release the name, letting a second launch start fully.
            GC.KeepAlive(mutex);
            return code;
        }

        // 画面を作る前・操作のスレッド（Main＝STAThread）で拾い漏らした致命的な例外でも、
        // プロセスは落ちるが理由がファイルに残るようにする（記録ログへは書けないときもあるので直接ファイルにも書く）。
        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so the text falls back to its ToString,
            // and to "(不明)" when it is null.
            Exception ex = e.ExceptionObject as Exception;
            string text = ex != null ? ex.ToString() : (e.ExceptionObject != null ? e.ExceptionObject.ToString() : "(不明)");
            Monitor m = _mon;
            // Line breaks in the stack trace become " / " so the whole trace stays on one log
            // line. A logging failure is swallowed so the crash file is still written.
            try { if (m != null) m.Log("致命的な例外（監視エージェントは終了します）: " + text.Replace("\r\n", " / ").Replace("\n", " / ")); }
            catch (Exception) { }
            WriteCrashFile(ex, text);
            // Flushing comes last, after the crash file exists, and a failure here is ignored
            // because the process is ending anyway.
            try { RecordWriter.Flush(); } catch (Exception) { }
        }

        private static void WriteCrashFile(Exception e)
        {
            // A null exception gives the text "(不明)".
            WriteCrashFile(e, e != null ? e.ToString() : "(不明)");
        }

        /// <summary>
        /// 例外の詳細を 記録フォルダの crash_日時.txt に書き出す（画面の出来事ログが読めない場合の備え・v2.41）。
        /// 書けたときはそのファイルのパスを返す。書けなかったとき（置き場がない等）は null。
        /// </summary>
        public static string WriteCrashFile(Exception e, string text)
        {
            // Every failure, from creating the folder to writing the file, is turned into a null
            // return, because this is called from inside exception handlers where a new throw
            // would hide the first one.
            try
            {
                string dir = AppConfig.RecordDir;
                Directory.CreateDirectory(dir);
                // The name has one-second resolution. Two crashes in the same second, for example
                // at 12:00:00.1 and 12:00:00.9, share one name, and the second WriteAllText
                // overwrites the first.
                string path = Path.Combine(dir, "crash_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                string body = "コピートレードEA監視エージェント v2.45 が例外で終了しました\r\n"
                            + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n"
                            + "スレッド: " + (Thread.CurrentThread.Name ?? "(名前なし)") + "\r\n\r\n"
                            + text + "\r\n";
                // The file is written as UTF-8 without a BOM.
                File.WriteAllText(path, body, new UTF8Encoding(false));
                return path;
            }
            catch (Exception) { return null; }
        }
    }
}
