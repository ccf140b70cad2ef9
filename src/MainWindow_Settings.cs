/*
 * Builds the main window's settings tabs and tracks whether the user has unsaved edits.
 * WithSaveBar wraps each tab's panel in a bar holding a save button and a message line. It also
 * catches text, check and password changes bubbling up from any control inside, and those changes
 * call MarkDirty. Code that fills controls sets _loadingSettings first, so values written by
 * LoadSettings or Fill do not count as edits. The account boxes remember the comma-joined list
 * they were filled with, which SyncAccountBoxes and MergeAccounts compare against. Toast shows a
 * short notice at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created on the first Toast call and reused afterwards; the timer below is created at the
        /// same moment.
        /// </summary>
        Border _toast;
        DispatcherTimer _toastTimer;

        // 画面の下に1行だけ出し、数秒で消える知らせ
        private void Toast(string text)
        {
            if (_toast == null)
            {
                // Content must already be a DockPanel with at least one child, or the cast or
                // Insert(1, …) throws. DockPanel lays children out in order, so the toast docks
                // right after the first child.
                _toast = new Border { Background = HeaderBrush, Padding = new Thickness(16, 8, 16, 8),
                    Child = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap } };
                DockPanel.SetDock(_toast, Dock.Bottom);
                ((DockPanel)Content).Children.Insert(1, _toast);
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                // The timer fires once, stops itself and hides the toast until the next call makes
                // it visible again.
                _toastTimer.Tick += delegate { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };
            }
            ((TextBlock)_toast.Child).Text = text;
            _toast.Visibility = Visibility.Visible;
            // Stopping before starting restarts the countdown, so a second message gets its full
            // six seconds instead of vanishing at the first message's deadline.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // 手順の見出し（丸の中の番号＋文）
        private static UIElement Step(string no, string text)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 2) };
            // A corner radius far larger than half of 22 px is clamped, which turns the square
            // border into a circle.
            sp.Children.Add(new Border { Background = HeaderBrush, CornerRadius = new CornerRadius(999), Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = no, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            sp.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Foreground = InkBrush, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        // 閉じておく欄（開くと中身が出る）
        private static UIElement Fold(string title, UIElement body)
        {
            return new Expander { Header = title, Content = body, IsExpanded = false, Foreground = InkBrush, Margin = new Thickness(0, 10, 0, 0) };
        }

        // 設定タブの上に「設定を保存」のバーを付ける。入力を変えると「変更あり」を出す
        private UIElement WithSaveBar(StackPanel panel)
        {
            var btn = Btn("設定を保存", true);
            btn.Margin = new Thickness(8, 0, 0, 0);
            var msg = new TextBlock { Foreground = MutedBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            // The success message appears only when SaveSettings returns true. _saveExtra carries
            // any auto-start failure text from ApplyAutoStart onto the end of it.
            btn.Click += (s, e) => { if (SaveSettings()) SaveMessage("保存しました（" + DateTime.Now.ToString("HH:mm:ss") + "）" + _saveExtra, MutedBrush); };
            // Every tab's button and message go into shared lists, so SaveMessage updates all save
            // bars at once whichever tab was edited.
            _saveBtns.Add(btn);
            _saveMsgs.Add(msg);
            var bar = new DockPanel { Margin = new Thickness(4, 4, 4, 8) };
            DockPanel.SetDock(btn, Dock.Right);
            bar.Children.Add(btn);
            bar.Children.Add(msg);
            // A handler registered on the panel receives the bubbling event from any TextBox
            // inside it, so individual fields need no handler of their own.
            panel.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => MarkDirty()));
            // 折りたたみ（Fold）の見出しの開け閉めは入力ではないので「変更あり」にしない
            RoutedEventHandler toggled = (s, e) => { if (e.OriginalSource is CheckBox || e.OriginalSource is RadioButton) MarkDirty(); };
            // A check box raises either Checked or Unchecked, so both are needed. A radio button
            // raises Checked on the one newly selected.
            panel.AddHandler(ToggleButton.CheckedEvent, toggled);
            panel.AddHandler(ToggleButton.UncheckedEvent, toggled);
            // PasswordBox does not raise TextChanged, so it needs its own routed handler.
            panel.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler((s, e) => MarkDirty()));
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            // The bar is docked to the top first; the scroller is the last child and fills the
            // remaining space.
            root.Children.Add(Scroller(panel));
            return root;
        }

        private void MarkDirty()
        {
            // While values are being loaded, changes are not edits. Once the state is dirty, the
            // warning is not rewritten on every keystroke.
            if (_loadingSettings || _settingsDirty) return;
            _settingsDirty = true;
            SaveMessage("変更があります。「設定を保存」を押すと反映します。", WarnTextBrush);
        }

        private void SaveMessage(string text, Brush brush)
        {
            foreach (TextBlock m in _saveMsgs) { m.Text = text; m.Foreground = brush; }
            // The button colour follows _settingsDirty, so that flag must be set before this is
            // called, as MarkDirty and LoadSettings do.
            foreach (Button b in _saveBtns) b.Background = _settingsDirty ? LevelBrush["warn"] : HeaderBrush;
        }

        // 枠に値を入れる（画面からの入力ではないので「変更あり」にしない）
        private void Fill(TextBox[] boxes, List<string> values)
        {
            // The previous flag is restored rather than cleared, so a Fill inside LoadSettings
            // does not end LoadSettings' loading phase early.
            bool loading = _loadingSettings;
            _loadingSettings = true;
            // Boxes beyond the list are emptied, and values beyond the box count are not shown:
            // with 3 boxes and values [A, B], the third box becomes "".
            for (int i = 0; i < boxes.Length; i++) boxes[i].Text = i < values.Count ? values[i] : "";
            _loadingSettings = loading;
        }

        // 手入力の枠に、いま登録されている口座を入れる（入れた内容を覚えておき、保存のときに突き合わせる）
        private void LoadAccountBoxes()
        {
            Fill(_accountBoxes, _mon.Config.accounts);
            Fill(_slaveBoxes, _mon.Config.slave_accounts);
            // These strings are the baseline of what the boxes showed. SyncAccountBoxes uses them
            // to detect changes, and MergeAccounts uses them to tell deleted accounts from newly
            // found ones.
            _accountsLoaded = Boxed(_mon.Config.accounts, _accountBoxes.Length);
            _slavesLoaded = Boxed(_mon.Config.slave_accounts, _slaveBoxes.Length);
        }

        private static string Boxed(List<string> values, int max)
        {
            // Only the first max values count: with 5 accounts and 3 boxes the result is "a,b,c",
            // and an empty list gives "".
            return string.Join(",", values.GetRange(0, Math.Min(max, values.Count)).ToArray());
        }

        // 保存：枠の内容に、枠へ入れたあとで自動発見が足した口座を加える（利用者が消した口座は戻さない）
        private static List<string> MergeAccounts(List<string> current, string loaded, List<string> boxed)
        {
            // shown holds what the boxes held at load time. An account in current that was shown
            // but is gone from the boxes was removed by the user. One never shown was added later
            // or lay beyond the last box. Example: loaded "A,B", boxed [A, C], current [A, B, D]
            // gives [A, C, D].
            var shown = new HashSet<string>((loaded ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            var merged = new List<string>(boxed);
            foreach (string a in current)
                if (!shown.Contains(a) && !merged.Contains(a)) merged.Add(a);
            return merged;
        }

        // 画面の更新ごと：自動発見に失敗しているか自動発見が切れているときは手入力の枠を出し、未編集なら枠を今の登録に合わせる
        private void SyncAccountBoxes(Snapshot s)
        {
            AppConfig c = _mon.Config;
            // The manual boxes appear when slave discovery reports an error or either discovery
            // switch is off.
            bool manual = s.SlaveDiscoveryError.Length > 0 || !c.auto_discover_masters || !c.auto_discover_slaves;
            _manualTargets.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            // Unsaved edits are never overwritten by a refresh.
            if (_settingsDirty) return;
            // The snapshot is only used to detect a change against the loaded baseline. The refill
            // itself reads the monitor's config and resets the baseline.
            if (Boxed(s.Accounts, _accountBoxes.Length) != _accountsLoaded || Boxed(s.SlaveAccounts, _slaveBoxes.Length) != _slavesLoaded)
                LoadAccountBoxes();
        }

        private static int ParseInt(string s, int fallback)
        {
            int v;
            // Only positive integers are accepted. Blank text, 0, negatives, non-numbers and
            // values outside int range give fallback, while " 12 " gives 12.
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0 ? v : fallback;
        }

        // 0 も使える数（record_max_mb の 0 = 上限なし）
        private static int ParseInt0(string s, int fallback)
        {
            int v;
            // Same as ParseInt except that 0 is kept, e.g. "0" gives 0 and "-1" gives fallback.
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0 ? v : fallback;
        }

        // 小数の入力。読めなければ -1（保存のときの Normalize が既定値に直す）
        private static double ParseAmount(string s)
        {
            double v;
            // Invariant-culture parsing accepts "NaN" and "Infinity", so those are rejected
            // explicitly. A typed negative number is still returned unchanged.
            if (!double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) return -1;
            return v;
        }

        /// <summary>
        /// At most two decimals with a '.' separator, matching the invariant parsing: 2.5 gives
        /// "2.5", 1.234 gives "1.23", 3 gives "3".
        /// </summary>
        private static string Num(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private void ShowDiscordToggle()
        {
            bool on = _mon.Config.discord_enabled;
            _discordToggleText.Text = on ? "ON" : "OFF";
            _discordTogglePill.Background = on ? LevelBrush["ok"] : Br("#9CA3AF");
            _discordToggleHint.Text = on
                ? "押すと Discord への通知を止めます（画面の「通知」タブには残ります。テスト送信だけは送ります）。"
                : "いまは Discord に何も送っていません。押すと再開します。";
        }

        // 「Windows と一緒に起動する」を登録に反映する（MONITOR_INSTANCE の試験用の起動では触らない）
        private void ApplyAutoStart()
        {
            // Both texts are cleared on every call, so an earlier failure is not reported again
            // after a later successful save.
            _autoStartErr = "";
            _saveExtra = "";
            // Any non-empty MONITOR_INSTANCE value leaves the Windows registration untouched.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONITOR_INSTANCE"))) return;
            string exe = AutoStart.ExePath;
            bool want = _autoStart.IsChecked == true;
            // Set is called only when the wanted state differs from what Read reports. The method
            // returns if the states already match or Set succeeds; otherwise the error is logged
            // and appended to the save message.
            if (want == AutoStart.Read(exe).On || AutoStart.Set(want, exe, out _autoStartErr)) return;
            _mon.Log("自動起動の切り替えに失敗: " + _autoStartErr);
            _saveExtra = "　自動起動は切り替えられませんでした（" + _autoStartErr + "）";
        }

        // 設定の値を画面の欄に入れる（SaveSettings の逆。画面に出していない欄も入れる）
        private void LoadSettings()
        {
            AppConfig c = _mon.Config;
            // Assigning values below raises change events. The flag keeps them from calling
            // MarkDirty, and finally clears it even if an assignment throws.
            _loadingSettings = true;
            try
            {
                _autoFind.IsChecked = c.auto_discover_masters;
                _autoFindSlaves.IsChecked = c.auto_discover_slaves;
                LoadAccountBoxes();
                _stale.Text = c.stale_seconds.ToString();
                _staleHold.Text = c.stale_hold_seconds.ToString();
                _missingHold.Text = c.missing_hold_seconds.ToString();
                _slaveBehind.Text = c.slave_behind_seconds.ToString();
                _slaveWarnBehind.IsChecked = c.slave_warn_behind;
                _slaveWarnHours.IsChecked = c.slave_warn_out_of_hours;
                _discord.Text = c.discord_webhook;
                _discordInterval.Text = Num(c.discord_min_interval_seconds);
                _discordBatch.IsChecked = c.discord_batch_info;
                _smtpHost.Text = c.smtp.host;
                _smtpPort.Text = c.smtp.port.ToString();
                _smtpTo.Text = c.smtp.to;
                _smtpUser.Text = c.smtp.user;
                _smtpPass.Password = c.smtp.password;
                _smtpFrom.Text = c.smtp.from;
                _repeat.Text = c.repeat_minutes.ToString();
                _daily.Text = c.daily_summary_time;
                _notifyPos.IsChecked = c.notify_position_change;
                _notifyInfo.IsChecked = c.notify_info;
                _notifyAbnormal.IsChecked = c.notify_abnormal;
                _mailNotifyPos.IsChecked = c.mail_notify_position_change;
                _mailNotifyAbnormal.IsChecked = c.mail_notify_abnormal;
                // Exactly one of the three radio buttons is checked for "silent", "sound" or
                // "off"; any other value leaves all three unchecked.
                _traySilent.IsChecked = c.tray_notify == "silent";
                _traySound.IsChecked = c.tray_notify == "sound";
                _trayOff.IsChecked = c.tray_notify == "off";
                _notifyMtWin.IsChecked = c.notify_mt_window;
                _mtWinMinutes.Text = c.mt_window_notify_minutes.ToString();
                _notifySlaveWait.IsChecked = c.notify_slave_wait;
                _notifySlaveSkip.IsChecked = c.notify_slave_skip;
                _notifySlaveHours.IsChecked = c.notify_slave_hours;
                _autoMinMt.IsChecked = c.auto_minimize_mt;
                _autoMinMtMinutes.Text = c.auto_minimize_mt_minutes.ToString();
                _autoMinSelf.IsChecked = c.auto_minimize_self;
                _autoMinSelfMinutes.Text = c.auto_minimize_self_minutes.ToString();
                _notifyPcCpu.IsChecked = c.notify_pc_cpu;
                _pcCpuPct.Text = c.pc_cpu_pct.ToString();
                _pcCpuMinutes.Text = c.pc_cpu_minutes.ToString();
                _notifyPcMem.IsChecked = c.notify_pc_mem;
                _pcMemPct.Text = c.pc_mem_pct.ToString();
                _pcMemMinutes.Text = c.pc_mem_minutes.ToString();
                _notifyDisk.IsChecked = c.notify_disk;
                _diskWarn.Text = Num(c.disk_warn_gb);
                _diskCrit.Text = Num(c.disk_crit_gb);
                _notifyDailyAlive.IsChecked = c.notify_daily_alive;
                _dailyAliveTime.Text = c.daily_alive_time;
                _recordCleanup.IsChecked = c.record_cleanup;
                _recordKeepDays.Text = c.record_keep_days.ToString();
                _recordMaxMb.Text = c.record_max_mb.ToString();
                // The check box reflects the registration Windows actually holds, not a config
                // value.
                AutoStart.Info auto = AutoStart.Read(AutoStart.ExePath);
                _autoStart.IsChecked = auto.On;
                _autoStartHint.Text = AutoStart.Describe(auto) + (_autoStartErr.Length > 0 ? "\n切り替えに失敗しました（" + _autoStartErr + "）。" : "");
                ShowDiscordToggle();
            }
            finally { _loadingSettings = false; }
            // Cleared after loading ends, then SaveMessage empties the message and restores the
            // normal button colour.
            _settingsDirty = false;
            SaveMessage("", MutedBrush);
        }

        private UIElement BuildMailSettingsTab()
        {
            var panel = SettingsPanel();
            var box = new StackPanel();
            // LoadSettings writes into these fields, so this tab must be built before it runs.
            _smtpHost = Tb(); _smtpPort = Tb(); _smtpTo = Tb(); _smtpUser = Tb(); _smtpFrom = Tb();
            _smtpPass = new PasswordBox { Padding = new Thickness(6, 5, 6, 5), BorderBrush = Br("#D1D5DB") };
            box.Children.Add(Cols(Field("SMTP サーバー", _smtpHost), Field("ポート", _smtpPort)));
            box.Children.Add(Cols(Field("ユーザー名", _smtpUser), Field("パスワード", _smtpPass)));
            box.Children.Add(Cols(Field("差出人", _smtpFrom), Field("宛先", _smtpTo)));
            _mailNotifyAbnormal = new CheckBox { Content = "異常", Margin = new Thickness(0, 10, 0, 0) };
            _mailNotifyPos = new CheckBox { Content = "ポジションの取得", Margin = new Thickness(0, 6, 0, 0) };
            box.Children.Add(_mailNotifyAbnormal);
            box.Children.Add(_mailNotifyPos);
            box.Children.Add(Hint("この版ではメールは送りません（Discord をお使いください）。"));
            panel.Children.Add(Group("メール", box));
            return WithSaveBar(panel);
        }

        private UIElement BuildOtherSettingsTab()
        {
            var panel = SettingsPanel();

            var tray = new StackPanel();
            // The shared GroupName makes the three choices mutually exclusive.
            _trayOff = new RadioButton { Content = "知らせない", GroupName = "tray" };
            _traySilent = new RadioButton { Content = "音を鳴らさずに知らせる", GroupName = "tray", Margin = new Thickness(0, 4, 0, 0) };
            _traySound = new RadioButton { Content = "音を鳴らして知らせる", GroupName = "tray", Margin = new Thickness(0, 4, 0, 0) };
            tray.Children.Add(_trayOff); tray.Children.Add(_traySilent); tray.Children.Add(_traySound);
            tray.Children.Add(Hint("画面を閉じて（トレイに入れて）いる間に、注意や異常になったときの Windows の通知です。"));
            panel.Children.Add(Group("トレイの通知", tray));

            var screen = new StackPanel();
            _autoMinMt = new CheckBox { Content = "MT4/5 の画面を自動で最小化する", VerticalAlignment = VerticalAlignment.Center };
            _autoMinMtMinutes = Tb();
            screen.Children.Add(MinutesRow(_autoMinMt, _autoMinMtMinutes, "分 最小化していなければ"));
            screen.Children.Add(Hint("MT4/5 は最小化していないと PC の負担（CPU・メモリ）が大きくなります。いちばん手前の MT4/5 は、PC の操作が 5 分以上ないときだけ最小化します。EA は最小化しても止まりません。"));
            _autoMinSelf = new CheckBox { Content = "この監視画面を自動で最小化する", VerticalAlignment = VerticalAlignment.Center };
            _autoMinSelfMinutes = Tb();
            screen.Children.Add(MinutesRow(_autoMinSelf, _autoMinSelfMinutes, "分 操作がなければ"));
            panel.Children.Add(Group("画面の最小化", screen));

            var start = new StackPanel();
            _autoStart = new CheckBox { Content = "Windows にサインインしたら自動で起動する" };
            _autoStartHint = Hint("");
            start.Children.Add(_autoStart);
            start.Children.Add(_autoStartHint);
            panel.Children.Add(Group("Windows と一緒に起動", start));

            var rec = new StackPanel();
            _recordCleanup = new CheckBox { Content = "古い記録を自動で削除する" };
            _recordKeepDays = Tb(); _recordMaxMb = Tb();
            rec.Children.Add(_recordCleanup);
            rec.Children.Add(Cols(Field("残す日数", _recordKeepDays), Field("記録フォルダの上限（MB・0 は上限なし）", _recordMaxMb), new StackPanel()));
            rec.Children.Add(Hint("「記録」フォルダのログ・履歴のうち、日数より古いものと、上限を超えた分の古いものから消します（6 時間ごと）。"));
            panel.Children.Add(Group("記録の自動削除", rec));

            var accounts = new StackPanel();
            var forget = Btn("覚えている口座をすべて消す", false);
            forget.Click += (s, e) => ClearRegisteredAll();
            accounts.Children.Add(forget);
            accounts.Children.Add(Hint("マスター・スレーブの登録をすべて消します。動いている口座は数秒で自動的に見つかって戻るので、消えるのは止まっている口座だけです。"));
            panel.Children.Add(Group("監視する口座", accounts));

            panel.Children.Add(Fold("異常判定のしきい値（通常変更不要）", BuildThresholds(true)));
            return WithSaveBar(panel);
        }

        private static UIElement MinutesRow(CheckBox cb, TextBox minutes, string after)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // Width and margins are set on the caller's own text box.
            minutes.Width = 56; minutes.Margin = new Thickness(10, 0, 6, 0); minutes.HorizontalAlignment = HorizontalAlignment.Left;
            sp.Children.Add(cb);
            sp.Children.Add(minutes);
            sp.Children.Add(new TextBlock { Text = after, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }
    }
}
