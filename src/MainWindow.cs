/*
 * Hosts the monitoring window and tracks whether anyone can see it. The constructor builds the UI,
 * restores preferences, sets the window and tray icons, and starts a two-second timer that calls
 * Refresh and AutoMinimizeSelf. Input events record the last-activity time. Visibility, minimize
 * and session lock or disconnect changes feed HiddenBegin and HiddenEnd, which share _hiddenSince
 * and _hiddenReleased to time how long the window has gone unseen. Power suspend and resume go
 * straight to the Monitor, and Windows session ending calls QuitCore.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Forms=System.Windows.Forms;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        const string AppTitle="コピートレードEA監視エージェント";
        const string ManualUrl="https://manual.example/agent/";
        const int HiddenReleaseSec=30;
        const double BandWidth=4.0;
        const int HistBigCount=5000;
        const int HistBigRefreshSec=60;
        const int MaxHistRows=5000;
        const int QuitWaitMs=6500;
        /// <summary>
        /// Supplied by the caller. Power suspend and resume are forwarded to it from the
        /// SystemEvents handler.
        /// </summary>
        readonly Monitor _mon;
        /// <summary>
        /// Drives periodic work on the UI thread, so the tick handler can touch controls directly.
        /// </summary>
        readonly DispatcherTimer _timer;
        Forms.NotifyIcon _tray;
        string _trayLevel="";
        bool _quitting=false;

        TextBlock _since; Border _overallBox; TextBlock _overallText;
        Button _toggle,_clear;
        Border _togglePill; TextBlock _toggleText;
        double _fontScale=1.0; TextBlock _fontLabel;
        string _lastBalloonLevel="";
        // 初期ガイド
        Border _intro; TextBlock _introStep1,_introStep2,_introStep3;
        Button _introToSettings,_introTest;
        bool _introDone=false;            // false の間は初期ガイドを表示
        MonEvent _lastTest;               // 初期ガイドの「テスト通知」最新結果
        TextBlock _testResult;            // 設定画面の「直近テスト結果」表示
        Button _minimizeMt;               // 監視中は「MT4最小化」ボタンを初期ガイドから隠す
        // 通知設定（UI状態）
        CheckBox _notifyMtWin,_autoMinMt,_autoMinSelf;
        TextBox _mtWinMinutes,_autoMinMtMinutes,_autoMinSelfMinutes;
        CheckBox _notifySlaveWait,_notifySlaveSkip,_notifySlaveHours;
        TextBlock _pcLine;
        CheckBox _notifyPcCpu,_notifyPcMem;
        TextBox _pcCpuPct,_pcCpuMinutes,_pcMemPct,_pcMemMinutes;
        // 空きディスク・毎日の死活確認・自動起動・記録の整理
        CheckBox _notifyDisk,_notifyDailyAlive,_autoStart;
        TextBox _diskWarn,_diskCrit,_dailyAliveTime;
        TextBlock _autoStartHint;
        CheckBox _recordCleanup;
        TextBox _recordKeepDays,_recordMaxMb;
        // 自動最小化の制御: 操作中／別ウインドウ前面／無操作の猶予
        DateTime _lastInput=DateTime.Now;
        // 保存の状態表示（各タブ右上の「変更」ボタンに集約）
        readonly List<Button> _saveBtns=new List<Button>();
        bool _settingsDirty=false;
        bool _loadingSettings=false;   // ロード中は設定変更イベントを無視して「変更あり」を防ぐ
        Border _warnBox; TextBlock _warnText;
        DataGrid _masterGrid,_slaveGrid,_pairGrid;
        TextBlock _sysLine;
        Border _card; TextBlock _cardHead,_cardTime,_cardSub;
        StackPanel _cardItems,_cardBtns;
        Button _cardDetail;
        Button _detailToggle; bool _detailView=false;
        readonly List<DataGridColumn> _detailCols=new List<DataGridColumn>();
        // コピー履歴タブ
        DataGrid _histGrid; ComboBox _histPeriod;
        TextBlock _histSummary,_histWarn,_histMsg;
        int _histVersion=0;
        int _histPeriodShown=-1;
        DateTime _histDayShown=DateTime.MinValue;
        List<TradeRecord> _histAll=new List<TradeRecord>();
        List<TradeRecord> _histShown=new List<TradeRecord>();
        List<TradeRecord> _histOld;
        int _histOldPeriod=-1; DateTime _histOldDay;
        bool _histLoading;
        // 期間内の記録が増えた印。開いているときに取り直す。
        bool _histDirty=false;
        DateTime _histBuiltAt=DateTime.MinValue;   // 画面に出している記録の読み込み時刻（集計が何秒前かの表示に使う）
        // 比較タブ
        DataGrid _cmpGrid; ComboBox _cmpPeriod;
        TextBlock _cmpSummary,_cmpNote,_cmpMsg;
        Button _cmpReload;
        bool _cmpLoading,_cmpLoaded;
        List<CompareRow> _cmpShown=new List<CompareRow>();
        ComboBox _cmpPair;
        CompareResult _cmpRes;
        bool _cmpPairFilling;
        SimpleChart _chDiff,_chCum,_chOpenDelay,_chCloseDelay;
        // イベントタブ
        DataGrid _eventGrid;
        int _eventCount=-1;
        MonEvent _eventTop;
        readonly List<RadioButton> _eventLevelBtns=new List<RadioButton>();
        string _eventLevelFilter="all";
        List<MonEvent> _eventShown;
        Border _eventPending; TextBlock _eventPendingText;
        bool _eventForce;
        ComboBox _histSlave,_histSymbol,_histState;
        bool _histFilling;
        TextBlock _histToday;
        Button _clearAccounts;
        // 片側停止
        Border _manualTargets;
        // 10口座の枠
        TextBox[] _accountBoxes=new TextBox[10];
        TextBox[] _slaveBoxes=new TextBox[10];
        CheckBox _autoFind,_autoFindSlaves;
        string _accountsLoaded="",_slavesLoaded="";
        List<AccountRow> _stoppedRows=new List<AccountRow>();   // 再開ボタンで対象の宛先を引くのに使う
        TextBox _discord,_smtpHost,_smtpPort,_smtpTo,_smtpUser,_smtpFrom;
        TextBox _stale,_staleHold,_missingHold,_repeat;
        TextBox _daily,_slaveStale,_slaveMissing,_slaveBehind,_slaveLoss;
        CheckBox _slaveWarnBehind,_slaveWarnHours;
        TextBox _discordInterval;
        CheckBox _discordBatch;
        PasswordBox _smtpPass;
        CheckBox _notifyPos,_notifyInfo,_notifyAbnormal,_mailNotifyPos,_mailNotifyAbnormal;
        readonly List<TextBlock> _saveMsgs=new List<TextBlock>();
        RadioButton _trayOff,_traySilent,_traySound;

        // 大きい画面領域
        TabControl _tabs;
        TabItem _tabStatus,_tabPairs,_tabCopyHistory,_tabCompare,_tabEvents,_tabDiscord,_tabMail;
        int _histSrcCount=0;
        TextBlock _histBuiltNote;
        TextBlock _pairTabSummary;
        string _pairSig=null;
        Button _discordToggle; Border _discordTogglePill;
        TextBlock _discordToggleText,_discordToggleHint;
        PowerModeChangedEventHandler _powerHandler;   // ハンドラをフィールドに保持して Closed で外せるように
        bool _sessionAway;
        int _statusBuilds;
        List<AccountRow> _mrowsShown,_srowsShown;
        string _cardSig,_pcLineSig;
        /// <summary>
        /// Kept in a field for the same reason as the power handler: the Closed handler must pass
        /// the same delegate instance to unsubscribe.
        /// </summary>
        SessionSwitchEventHandler _sessionHandler;
        /// <summary>
        /// DateTime.MaxValue means "not hidden". Any other value is the moment the window was first
        /// seen as hidden.
        /// </summary>
        DateTime _hiddenSince=DateTime.MaxValue;
        bool _hiddenReleased;
        bool _mirroring;
        string _autoStartErr="";
        string _saveExtra="";
        string _cardKey;
        IntPtr _trayHicon;
        bool _modal;

        /// <summary>
        /// Native release calls for GDI objects and icon handles, which the garbage collector does
        /// not free on its own.
        /// </summary>
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
        [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern bool Shell_NotifyIcon(int dwMessage,ref NOTIFYICONDATA data);

        /// <summary>
        /// Content is built and UI preferences restored before the icons and tray are set up. The
        /// timer starts only after the initial session state is known.
        /// </summary>
        public MainWindow(Monitor mon)
        {
            _mon=mon;
            Title="コピートレードEA監視エージェント Ver. 2.45";
            Width=1120; Height=780; MinWidth=760; MinHeight=520;
            Background=BgBrush;
            FontFamily=new FontFamily("Segoe UI, Meiryo UI, Meiryo");
            FontSize=13;
            Content=Build();
            RestoreUiPrefs();
            // The bitmap is disposed as soon as it has been turned into an ImageSource. The window
            // starts with the "unknown" icon until a real state is known.
            using(System.Drawing.Bitmap bmp=MakeIcon("unknown")) Icon=ToImageSource(bmp);
            SetupTray();
            _sessionAway=MtWindows.SessionDisconnected();   // 起動時にリモート切断中なら最初から温存モード
            // Starts the hidden clock immediately when the app is launched into a disconnected
            // session.
            if(_sessionAway) HiddenBegin();

            // The first tick comes two seconds after Start, not immediately.
            _timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
            _timer.Tick+=(s,e)=>{ Refresh(); AutoMinimizeSelf(); };
            _timer.Start();

            // 自動最小化（通知設定の「自動最小化」）の猶予用に、最後の操作時刻を記録する
            PreviewMouseMove+=delegate{_lastInput=DateTime.Now;};
            PreviewMouseDown+=delegate{_lastInput=DateTime.Now;};
            PreviewMouseWheel+=delegate{_lastInput=DateTime.Now;};
            PreviewKeyDown+=delegate{_lastInput=DateTime.Now;};
            // Bringing the window to the front counts as input, so the auto-minimize grace period
            // restarts on activation.
            Activated+=delegate{_lastInput=DateTime.Now;};

            // 非表示中は温存モードに入る
            IsVisibleChanged+=delegate
            {
                // Refresh waits for IsLoaded because the Loaded handler performs the first Refresh
                // itself.
                if(IsVisible){ HiddenEnd(); if(IsLoaded) Refresh(); }
                else HiddenBegin();
            };
            // Refresh runs before LoadSettings, both only once the window has loaded.
            Loaded+=delegate{Refresh(); LoadSettings();};
            StateChanged+=delegate
            {
                // Restoring the window resets _lastInput so that auto-minimize does not fire
                // straight away on stale idle time.
                if(WindowState==WindowState.Minimized){ HiddenBegin(); }
                else{ HiddenEnd(); _lastInput=DateTime.Now; if(IsLoaded) Refresh(); }
            };

            // Windows のログオフ／シャットダウンは Closing が来ない（強制終了される）。
            // 終了承認の直前にここへ来る。
            if(Application.Current!=null)
                Application.Current.SessionEnding+=delegate(object s,SessionEndingCancelEventArgs e)
                {
                    // Only Logoff is labeled "logoff"; every other reason is passed as "shutdown".
                    // The true argument is passed for both.
                    QuitCore(true,e.ReasonSessionEnding==ReasonSessionEnding.Logoff?"logoff":"shutdown");
                };

            // セッション切替と電源の変化は SystemEvents で受ける
            _sessionHandler=delegate(object s,SessionSwitchEventArgs e)
            {
                // The reason is copied to a local before queuing. BeginInvoke moves the handling
                // onto the window's dispatcher without blocking the thread raising the event.
                SessionSwitchReason r=e.Reason;
                Dispatcher.BeginInvoke(new Action(delegate{ OnSessionSwitch(r); }));
            };
            Microsoft.Win32.SystemEvents.SessionSwitch+=_sessionHandler;
            _powerHandler=delegate(object s,PowerModeChangedEventArgs e)
            {
                try
                {
                    // Other power modes, such as StatusChange, are ignored. Exceptions from the
                    // Monitor are swallowed so they do not escape into the SystemEvents callback.
                    if(e.Mode==PowerModes.Suspend) _mon.OnSuspend();
                    else if(e.Mode==PowerModes.Resume) _mon.OnResume();
                }
                catch(Exception){}
            };
            Microsoft.Win32.SystemEvents.PowerModeChanged+=_powerHandler;

            // SystemEvents はプロセス全体で共有される静的イベントなので、Closed で外す。
            Closed+=delegate
            {
                Microsoft.Win32.SystemEvents.SessionSwitch-=_sessionHandler;
                Microsoft.Win32.SystemEvents.PowerModeChanged-=_powerHandler;
            };
        }

        // ロック／切断でセッションがデスクトップを離れたら、観測しない。
        void OnSessionSwitch(SessionSwitchReason r)
        {
            // Reasons not listed here, such as SessionLogoff or SessionRemoteControl, leave the
            // hidden state unchanged.
            switch(r)
            {
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                    // Sets _sessionAway before HiddenBegin, so IsHiddenNow already reports hidden.
                    _sessionAway=true; HiddenBegin(); break;
                case SessionSwitchReason.SessionLogon:
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                    // Clears _sessionAway first; otherwise HiddenEnd would still see the session
                    // as away and keep the hidden clock running.
                    _sessionAway=false; HiddenEnd(); if(IsLoaded) Refresh(); break;
            }
        }

        // 「見えていない」＝この画面を見ていない状態
        bool IsHiddenNow()
        {
            // Any one of the three conditions is enough. For example, an unminimized, visible
            // window in a locked session still counts as hidden.
            return !IsVisible || WindowState==WindowState.Minimized || _sessionAway;
        }
        void HiddenBegin()
        {
            // Only the first call records a time. If the window is minimized at 10:00 and the
            // session then locks at 10:05, _hiddenSince stays at 10:00. Each new hidden period
            // resets _hiddenReleased to false.
            if(_hiddenSince==DateTime.MaxValue){ _hiddenSince=DateTime.Now; _hiddenReleased=false; }
        }
        void HiddenEnd()
        {
            // Clears only when no hidden condition remains. Restoring a minimized window while the
            // session is still locked keeps the original start time.
            if(!IsHiddenNow()){ _hiddenSince=DateTime.MaxValue; _hiddenReleased=false; }
        }

        /// <summary>
        /// Freeze makes the brush immutable, so it can be shared freely, including across threads.
        /// A string ColorConverter cannot parse throws instead of returning a brush.
        /// </summary>
        static Brush Br(string hex)
        {
            SolidColorBrush b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
