/*
 * Reads the settings and destination inputs from the window, writes them into the monitor's
 * configuration, and redraws the window from a snapshot taken from the monitor. SaveSettings
 * checks and de-duplicates the master and slave account boxes, then writes every setting inside
 * one UpdateConfig callback, and reloads the form only once the write succeeds. Refresh always
 * updates the header, status pill and tray from the snapshot; the grids are built only while the
 * window is showing, and only for the selected tab. The events tab and the pairs tab keep a record
 * of what they last showed so they can skip a redraw and keep the scroll position. ShowEvents and
 * EventUpdate can hold back new events while the user is reading the list and show a banner
 * counting them instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // 設定タブ・通知先タブの入力を Monitor（UpdateConfig）を通して保存します。
        private bool SaveSettings()
        {
            // Any exception while reading the boxes or saving ends in a toast and a false result,
            // so the caller never sees an exception.
            try
            {
                // Master boxes are trimmed, blanks are skipped, and exact duplicates are dropped
                // while first-seen order is kept.
                List<string> boxedMasters = new List<string>();
                foreach (TextBox box in _accountBoxes)
                {
                    string text = box.Text.Trim();
                    if (text.Length > 0 && !boxedMasters.Contains(text))
                        boxedMasters.Add(text);
                }

                // Slave entries are normalised before the duplicate check, so two spellings that
                // normalise to the same entry are stored once.
                List<string> boxedSlaves = new List<string>();
                foreach (TextBox box in _slaveBoxes)
                {
                    string text = box.Text.Trim();
                    if (text.Length == 0)
                        continue;
                    string entry = AppConfig.NormalizeSlaveEntry(text);
                    // A null from NormalizeSlaveEntry means the text is not a valid slave entry;
                    // the whole save stops here before the configuration is touched.
                    if (entry == null)
                    {
                        Toast("保存できません：スレーブ口座「" + text + "」は「口座番号」か「口座番号_マジック番号」（数字）で入力してください");
                        return false;
                    }
                    if (!boxedSlaves.Contains(entry))
                        boxedSlaves.Add(entry);
                }

                // Copies are taken before the callback so that it uses the account lists as they
                // stood when this save began.
                string loadedMasters = _accountsLoaded;
                string loadedSlaves = _slavesLoaded;
                // All fields are assigned inside this one callback. MergeAccounts gets the stored
                // list, the list as loaded into the form, and the current box list.
                bool saved = _mon.UpdateConfig((AppConfig c) =>
                {
                    c.auto_discover_masters = _autoFind.IsChecked == true;
                    c.accounts = MergeAccounts(c.accounts, loadedMasters, boxedMasters);
                    c.auto_discover_slaves = _autoFindSlaves.IsChecked == true;
                    c.slave_accounts = MergeAccounts(c.slave_accounts, loadedSlaves, boxedSlaves);
                    // The same box feeds both the slave and the master stale seconds below, so the
                    // two values are always saved equal; the missing-hold box works the same way.
                    c.slave_stale_seconds = ParseInt(_stale.Text, 3);
                    c.slave_missing_hold_seconds = ParseInt(_missingHold.Text, 10);
                    c.slave_behind_seconds = ParseInt(_slaveBehind.Text, 30);
                    c.slave_loss_alert = 0d;
                    c.slave_warn_behind = _slaveWarnBehind.IsChecked == true;
                    c.slave_warn_out_of_hours = _slaveWarnHours.IsChecked == true;
                    c.discord_webhook = _discord.Text.Trim();
                    // The Discord interval and the disk thresholds go through ParseAmount, not
                    // ParseInt, so they are not limited to whole numbers.
                    c.discord_min_interval_seconds = ParseAmount(_discordInterval.Text);
                    c.discord_batch_info = _discordBatch.IsChecked == true;
                    c.smtp.host = _smtpHost.Text.Trim();
                    c.smtp.port = ParseInt(_smtpPort.Text, 587);
                    c.smtp.to = _smtpTo.Text.Trim();
                    c.smtp.user = _smtpUser.Text.Trim();
                    c.smtp.password = _smtpPass.Password;
                    c.smtp.from = _smtpFrom.Text.Trim();
                    c.stale_seconds = ParseInt(_stale.Text, 3);
                    c.stale_hold_seconds = ParseInt(_staleHold.Text, 5);
                    c.missing_hold_seconds = ParseInt(_missingHold.Text, 10);
                    c.repeat_minutes = ParseInt(_repeat.Text, 10);
                    c.daily_summary_time = _daily.Text.Trim();
                    c.notify_position_change = _notifyPos.IsChecked == true;
                    c.notify_info = _notifyInfo.IsChecked == true;
                    c.notify_abnormal = _notifyAbnormal.IsChecked == true;
                    c.mail_notify_position_change = _mailNotifyPos.IsChecked == true;
                    c.mail_notify_abnormal = _mailNotifyAbnormal.IsChecked == true;
                    // The tray setting comes from two check boxes: silent wins if it is checked,
                    // then sound, and "off" if neither is checked.
                    c.tray_notify = _traySilent.IsChecked == true ? "silent"
                        : _traySound.IsChecked == true ? "sound" : "off";
                    c.notify_mt_window = _notifyMtWin.IsChecked == true;
                    c.mt_window_notify_minutes = ParseInt(_mtWinMinutes.Text, 60);
                    c.notify_slave_wait = _notifySlaveWait.IsChecked == true;
                    c.notify_slave_skip = _notifySlaveSkip.IsChecked == true;
                    c.notify_slave_hours = _notifySlaveHours.IsChecked == true;
                    c.auto_minimize_mt = _autoMinMt.IsChecked == true;
                    c.auto_minimize_mt_minutes = ParseInt(_autoMinMtMinutes.Text, 30);
                    c.auto_minimize_self = _autoMinSelf.IsChecked == true;
                    c.auto_minimize_self_minutes = ParseInt(_autoMinSelfMinutes.Text, 10);
                    c.notify_pc_cpu = _notifyPcCpu.IsChecked == true;
                    c.pc_cpu_pct = ParseInt(_pcCpuPct.Text, 90);
                    c.pc_cpu_minutes = ParseInt(_pcCpuMinutes.Text, 5);
                    c.notify_pc_mem = _notifyPcMem.IsChecked == true;
                    c.pc_mem_pct = ParseInt(_pcMemPct.Text, 90);
                    c.pc_mem_minutes = ParseInt(_pcMemMinutes.Text, 5);
                    c.notify_disk = _notifyDisk.IsChecked == true;
                    c.disk_warn_gb = ParseAmount(_diskWarn.Text);
                    c.disk_crit_gb = ParseAmount(_diskCrit.Text);
                    c.notify_daily_alive = _notifyDailyAlive.IsChecked == true;
                    c.daily_alive_time = _dailyAliveTime.Text.Trim();
                    c.record_cleanup = _recordCleanup.IsChecked == true;
                    c.record_keep_days = ParseInt(_recordKeepDays.Text, 60);
                    // The record size limit goes through ParseInt0, not ParseInt like the fields
                    // above.
                    c.record_max_mb = ParseInt0(_recordMaxMb.Text, 500);
                }, true);

                // A false result means the configuration was not written; the toast points the
                // user to the monitor log.
                if (!saved)
                {
                    Toast("保存に失敗: 設定ファイル（config.json）に書けませんでした。記録フォルダの monitor_*.log を確認してください");
                    return false;
                }

                // The saved event is added, the log is written and auto-start is applied only
                // after a successful write.
                _mon.AddEvent(MonEvent.Make(Level.Info, "config", "設定を保存しました", "監視対象と通知先を更新しました。"), true);
                _mon.Log("設定を保存");
                ApplyAutoStart();
                // LoadSettings runs again so the form shows the values as they were stored.
                LoadSettings();
                return true;
            }
            catch (Exception ex)
            {
                Toast("保存に失敗: " + ex.Message);
                return false;
            }
        }

        // 画面の描き直し：上部の全体表示はいつも、表の中身は選んでいるタブの分だけ作ります。
        private void Refresh()
        {
            // If the snapshot cannot be taken, Refresh returns at once and the whole window keeps
            // its last drawing.
            Snapshot snap;
            try
            {
                snap = _mon.GetSnapshot();
            }
            catch (Exception)
            {
                return;
            }

            // The header, toggle and overall box below are updated even while the window is
            // hidden, because the tray also reflects the overall level.
            _since.Text = snap.Paused ? "監視停止中" : "監視中\u3000" + snap.RunSince.ToString("MM/dd HH:mm") + " から";
            _toggleText.Text = snap.Paused ? "OFF" : "ON";
            _togglePill.Background = snap.Paused ? Br("#9CA3AF") : LevelBrush["ok"];

            string overall = snap.Overall;
            _overallText.Text = LevelText(overall);
            // Dark text is used on the warn, unknown and paused backgrounds and white on the
            // others. Paused has no brush of its own and borrows the unknown one.
            _overallText.Foreground = overall == "warn" || overall == "unknown" || overall == "paused" ? InkBrush : Brushes.White;
            _overallBox.Background = LevelBrush[overall == "paused" ? "unknown" : overall];
            // The clear button is shown only for warn or critical.
            bool abnormal = overall == "warn" || overall == "critical";
            _clear.Visibility = abnormal ? Visibility.Visible : Visibility.Collapsed;
            UpdateTray(overall, AbnormalSummary(snap));

            // While the window is hidden, nothing below runs, so tables, warnings and buttons are
            // not rebuilt until it is shown again.
            if (IsHiddenNow())
            {
                ReleaseWhileHidden();
                return;
            }

            // This counts each refresh that gets past the hidden check.
            _statusBuilds++;
            SyncAccountBoxes(snap);
            UpdateIntro(snap);
            ShowTestResult();

            // Warnings are gathered from the snapshot, joined one per line, and shown in a box
            // that collapses when the list is empty.
            List<string> warnings = new List<string>();
            // The warning about no master is added only while the intro panel is not visible.
            if (snap.Accounts.Count == 0 && _intro.Visibility != Visibility.Visible)
                warnings.Add("動いているマスターEAが見つかりません。同じWindowsログオンでマスターEAが動いていれば数秒で自動的に見つかります。");
            // CPU, memory and disk warnings appear only while the condition is active and has not
            // been acknowledged.
            if (snap.Pc != null && snap.Pc.CpuHigh && !snap.Pc.CpuAcked)
                warnings.Add(string.Format("PC の CPU 使用率が高い状態が続いています（直近 {0} 分の平均 {1:0}%）。{2}", snap.Pc.CpuMinutes, snap.Pc.CpuAvg, Advice.ForKey("pc-cpu-high")));
            if (snap.Pc != null && snap.Pc.MemHigh && !snap.Pc.MemAcked)
                warnings.Add(string.Format("PC のメモリ使用率が高い状態が続いています（直近 {0} 分の平均 {1:0}%）。{2}", snap.Pc.MemMinutes, snap.Pc.MemAvg, Advice.ForKey("pc-mem-high")));
            if (snap.Disks != null)
            {
                foreach (DiskView disk in snap.Disks)
                {
                    // A disk level of 2 gets the stronger "almost no space" wording; any other
                    // level above zero gets the "running low" wording.
                    if (disk.Level > 0 && !disk.Acked)
                        warnings.Add((disk.Level == 2 ? "ディスクの空きがほとんどありません（" : "ディスクの空きが少なくなっています（")
                            + disk.Name + " 残り " + DiskWatch.Gb(disk.FreeGb) + "）。" + Advice.ForKey("pc-disk-low"));
                }
            }
            if (snap.SlaveDiscoveryError.Length > 0)
                warnings.Add("スレーブを自動で見つけられませんでした（" + snap.SlaveDiscoveryError + "）。監視ツールを、MT4/5 と同じ Windows のユーザーで起動し直してください。");
            foreach (SlaveView slave in snap.Slaves)
            {
                // A slave that is not deinitialised, holds positions and is not linkable triggers
                // the update-EA warning. Slaves with no info yet are skipped.
                if (slave.Info != null && !slave.Info.Deinit && slave.Info.SlavePos > 0 && !Linkable(slave.Info))
                    warnings.Add("スレーブ " + slave.Info.Login + "/" + slave.Info.Magic + " はコピー元（マスターのチケット）を送らない版のEAです。v6.39 以降のスレーブEAに更新すると「保有ポジション」タブに対応が出ます。");
            }
            _warnBox.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _warnText.Text = string.Join("\n", warnings);

            // Only the selected tab's table is built on each refresh. Tabs that are not selected
            // keep whatever they showed last.
            object tab = _tabs.SelectedItem;
            if (tab == _tabStatus)
            {
                // The number column runs on from the masters into the slaves, so with two masters
                // the first slave is numbered 3.
                int no = 0;
                List<AccountRow> masterRows = new List<AccountRow>();
                foreach (ShmView shm in snap.Shm)
                {
                    AccountRow row = new AccountRow();
                    row.No = (++no).ToString();
                    row.Master = shm.Account;
                    row.Platform = shm.Platform.Length > 0 ? shm.Platform : "-";
                    row.PlBrush = InkBrush;
                    // Master states map to levels as follows: ok to ok, stale to warn, missing or
                    // dead to critical, and anything else to unknown.
                    row.Level = shm.State == "ok" ? "ok"
                        : shm.State == "stale" ? "warn"
                        : shm.State == "missing" || shm.State == "dead" ? "critical"
                        : "unknown";
                    row.StateJp = shm.State == "ok" ? "正常"
                        : shm.State == "stale" ? "応答なし"
                        : shm.State == "missing" ? "マスター停止（共有メモリなし）"
                        : shm.State == "dead" ? "マスター停止（EA終了信号）"
                        : "確認中";
                    // An acknowledged master is shown at the unknown level, whatever its state,
                    // with a marker added to the state text.
                    if (shm.Acked)
                    {
                        row.Level = "unknown";
                        row.StateJp += "（確認済み）";
                    }
                    row.PosText = shm.Positions.ToString();
                    // A negative lag means no time is known and shows as "-".
                    row.LagText = shm.Lag < 0L ? "-" : shm.Lag + " 秒前";
                    row.IsMaster = true;
                    row.Account = shm.Account;
                    row.Nick = NickOf(shm.Account);
                    // Only masters that are missing or dead can be removed, and this flag feeds
                    // the stopped-accounts button below.
                    row.CanRemove = shm.State == "missing" || shm.State == "dead";
                    row.Hint = shm.State == "stale" ? Advice.ForKey("shm-stale-")
                        : shm.State == "missing" ? Advice.ForKey("shm-missing-")
                        : shm.State == "dead" ? Advice.ForKey("shm-dead-")
                        : "";
                    FillScreen(row, snap.MtWins, shm.Account, snap.Pc);
                    FinishRow(row);
                    masterRows.Add(row);
                }
                // The list that ApplyRows returns becomes the shown list, and the card and the
                // stopped-account count below use that list.
                _mrowsShown = ApplyRows(_masterGrid, _mrowsShown, masterRows);
                masterRows = _mrowsShown;

                List<AccountRow> slaveRows = new List<AccountRow>();
                foreach (SlaveView slave in snap.Slaves)
                {
                    SlaveInfo info = slave.Info;
                    AccountRow row = new AccountRow();
                    row.No = (++no).ToString();
                    // An acknowledged slave is likewise greyed to unknown.
                    row.Level = slave.Acked ? "unknown" : slave.Level;
                    row.StateJp = slave.StateJp + (slave.Acked ? "（確認済み）" : "");
                    row.PlBrush = InkBrush;

                    if (slave.State == "missing" || slave.State == "waiting")
                    {
                        // The slave name is split on underscores: "12345_678" gives slave 12345
                        // and magic 678, and a name with no underscore gets "-" for magic.
                        string[] parts = slave.Name.Split('_');
                        row.Slave = parts[0];
                        row.Magic = parts.Length > 1 ? parts[1] : "-";
                        row.Note = slave.State == "missing" ? "MT4/5終了かEA未起動" : "探しています…";
                        row.Account = row.Slave;
                        row.Nick = NickOf(row.Slave);
                        row.CanRemove = slave.State == "missing";
                        row.Hint = slave.State == "missing" ? Advice.ForKey("slave-missing-") : "";
                        FillScreen(row, snap.MtWins, row.Slave, snap.Pc);
                        FinishRow(row);
                        slaveRows.Add(row);
                    }
                    else if (info == null)
                    {
                        row.Slave = slave.Name;
                        row.Note = "読み取り中…";
                        row.Account = slave.Name.Split('_')[0];
                        row.Nick = NickOf(row.Account);
                        FillScreen(row, snap.MtWins, row.Account, snap.Pc);
                        FinishRow(row);
                        slaveRows.Add(row);
                    }
                    else
                    {
                        row.Slave = info.Login;
                        row.Magic = info.Magic;
                        row.Platform = info.Platform;
                        row.Version = info.Version + (info.Demo ? " (デモ)" : "");
                        row.Account = info.Login;
                        row.Nick = NickOf(info.Login);
                        // A slave with info can be removed only when its EA has been
                        // deinitialised.
                        row.CanRemove = info.Deinit;
                        FillScreen(row, snap.MtWins, info.Login, snap.Pc);
                        // The hint is chosen in this order: stale first, then deinit, then
                        // per-slave advice only for warn or critical levels.
                        row.Hint = slave.State == "stale" ? Advice.ForKey("slave-stale-")
                            : info.Deinit ? Advice.ForKey("slave-deinit-")
                            : slave.Level == "warn" || slave.Level == "critical" ? Advice.ForSlave(info)
                            : "";
                        if (info.Deinit)
                        {
                            row.Note = "EAが外された\u3000最終更新 "
                                + (slave.LastSeen.HasValue ? slave.LastSeen.Value.ToString("MM/dd HH:mm:ss") : "-");
                        }
                        else
                        {
                            // A marker is added to the master account when the slave reports that
                            // its master is not responding.
                            row.Master = info.MasterAccount + (info.MasterAlive ? "" : "（応答なし）");
                            row.PosText = info.SlavePos + " / " + info.MasterPos;
                            // Profit is realised plus floating. The format signs it and groups
                            // thousands: 1234.4 shows as "+1,234", -50 as "-50", and 0 as "0".
                            double pl = info.Realized + info.Floating;
                            row.PlText = pl.ToString("+#,0;-#,0;0") + (info.Currency.Length > 0 ? " " + info.Currency : "");
                            // The profit is coloured red-level when negative and ok-level when
                            // positive; exactly zero keeps the ink colour.
                            row.PlBrush = pl < 0d ? LevelBrush["critical"] : pl > 0d ? LevelBrush["ok"] : InkBrush;
                            row.RealizedText = info.Realized.ToString("+#,0;-#,0;0");
                            row.FloatingText = info.Floating.ToString("+#,0;-#,0;0");
                            row.CntOpen = info.CntOpen.ToString();
                            row.CntClose = info.CntClose.ToString();
                            row.CntSkip = info.CntSkip.ToString();
                            row.CntError = info.CntError.ToString();
                            row.LagText = slave.Lag < 0L ? "-" : slave.Lag + " 秒前";
                            List<string> notes = new List<string>();
                            // Loss and profit limits are listed only when they are above zero, and
                            // the notes are joined with ideographic spaces.
                            if (info.LossLimit > 0d)
                                notes.Add("許容損失 -" + info.LossLimit.ToString("#,0"));
                            if (info.ProfitLimit > 0d)
                                notes.Add("目標利益 +" + info.ProfitLimit.ToString("#,0"));
                            if (info.LastError.Length > 0)
                                notes.Add("最後のエラー: " + info.LastError);
                            row.Note = string.Join("\u3000", notes);
                        }
                        FinishRow(row);
                        slaveRows.Add(row);
                    }
                }
                _srowsShown = ApplyRows(_slaveGrid, _srowsShown, slaveRows);
                slaveRows = _srowsShown;

                FillPcLine(snap.Pc, snap.Disks);
                UpdateCard(snap, overall, abnormal, masterRows, slaveRows);

                // The stopped-account list is rebuilt on every status refresh from both shown
                // lists. The button is disabled, dimmed to 0.45 opacity and left without a count
                // when the list is empty.
                _stoppedRows = new List<AccountRow>();
                foreach (AccountRow row in masterRows)
                {
                    if (row.CanRemove)
                        _stoppedRows.Add(row);
                }
                foreach (AccountRow row in slaveRows)
                {
                    if (row.CanRemove)
                        _stoppedRows.Add(row);
                }
                _clearAccounts.IsEnabled = _stoppedRows.Count > 0;
                _clearAccounts.Opacity = _stoppedRows.Count > 0 ? 1d : 0.45;
                _clearAccounts.Content = _stoppedRows.Count > 0
                    ? "止まっている口座（" + _stoppedRows.Count + "件）を監視から外す"
                    : "止まっている口座を監視から外す";

                // Only MT windows that are not minimised are counted, and that count drives the
                // minimise button in the same way.
                int shownWindows = 0;
                foreach (MtWindow win in snap.MtWins)
                {
                    if (!win.Minimized)
                        shownWindows++;
                }
                _minimizeMt.IsEnabled = shownWindows > 0;
                _minimizeMt.Opacity = shownWindows > 0 ? 1d : 0.45;
                _minimizeMt.Content = shownWindows > 0
                    ? "表示中の MT4/5（" + shownWindows + "個）をすべて最小化"
                    : "表示中の MT4/5 をすべて最小化";

                // Discord counts as failing only when it is set up, not paused and a failure
                // message is present; only in that case is the line drawn in the critical colour.
                bool discordFailing = snap.HasDiscord && !snap.DiscordPaused && snap.DiscordFail.Length > 0;
                // The destination text is picked in this order: not set up gives an empty string,
                // then paused, then failing, then configured.
                string destination = !snap.HasDiscord ? ""
                    : snap.DiscordPaused ? "通知先: Discord（通知を止めています。Discord通知設定タブの一番上で再開）\u3000\u3000"
                    : discordFailing ? "通知先: Discord に送れていません（" + snap.DiscordFail + "）\u3000\u3000"
                    : "通知先: Discord 設定済\u3000\u3000";
                _sysLine.Text = destination
                    + "通知済み " + snap.Notifications.Count + " 件"
                    + (_mon.Notifier.PendingDiscord > 0 ? "\u3000\u3000Discord 送信待ち " + _mon.Notifier.PendingDiscord + " 件（間隔をあけて順に送ります）" : "")
                    + (snap.PrevRun.Length > 0 ? "\u3000\u3000" + snap.PrevRun : "");
                _sysLine.Foreground = discordFailing ? LevelBrush["critical"] : InkBrush;
            }
            else if (tab == _tabPairs)
            {
                // The pair rows are rebuilt on every refresh, but the grid receives them only when
                // their content signature changes.
                List<PairRow> pairs = BuildPairRows(snap);
                _pairTabSummary.Text = PairSummary(pairs) + "\u3000\u3000左：マスターのポジション\u3000右：それをコピーしたスレーブのポジション";

                // 中身が変わった時だけ表を差し替え、スクロール位置は元に戻します。
                StringBuilder sig = new StringBuilder();
                foreach (PairRow pair in pairs)
                {
                    // Each row adds its number, the master account, symbol, lots and price, the
                    // slave account, magic, symbol, lots and price, and the state to the
                    // signature.
                    sig.Append(pair.No).Append('|')
                       .Append(pair.MAccount).Append(pair.MSymbol).Append(pair.MLots).Append(pair.MPrice).Append('|')
                       .Append(pair.SAccount).Append(pair.SMagic).Append(pair.SSymbol).Append(pair.SLots).Append(pair.SPrice).Append('|')
                       .Append(pair.State).Append(';');
                }
                string newSig = sig.ToString();
                if (newSig != _pairSig)
                {
                    _pairSig = newSig;
                    ScrollViewer sv = FindScroll(_pairGrid);
                    // The offset is read before the new items are assigned, because replacing
                    // ItemsSource resets the scroll.
                    double off = sv == null ? 0d : sv.VerticalOffset;
                    _pairGrid.ItemsSource = pairs;
                    // The scroll is restored at Loaded priority so it runs after the grid has laid
                    // out the new rows. An offset of zero needs no restoring.
                    if (sv != null && off > 0d)
                        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => sv.ScrollToVerticalOffset(off)));
                }
            }
            else if (tab == _tabCopyHistory)
            {
                ShowCopyHistory();
            }
            else if (tab == _tabCompare)
            {
                // The compare tab loads once; while _cmpLoaded stays true, refreshes leave it
                // alone.
                if (!_cmpLoaded)
                    LoadCompare();
            }
            else if (tab == _tabEvents)
            {
                ShowEvents(snap);
            }
        }

        // 一覧を読んでいる最中（選択中・スクロール済み）は差し替えず、新しい件数だけ知らせます。
        private void ShowEvents(Snapshot s)
        {
            // Events are compared by the reference of the first item and by the count, not by
            // content.
            MonEvent top = s.Events.Count > 0 ? s.Events[0] : null;
            bool pendingShown = _eventPending.Visibility == Visibility.Visible;
            // A quick exit happens only when no forced redraw is pending, no pending banner is
            // visible, and both count and first event are unchanged. While the banner is up, every
            // refresh counts the new events again.
            if (!_eventForce && !pendingShown && s.Events.Count == _eventCount && ReferenceEquals(top, _eventTop))
                return;

            _eventCount = s.Events.Count;
            _eventTop = top;
            List<MonEvent> filtered = FilterEvents(s.Events, _eventLevelFilter);
            // A forced redraw always counts as not reading, so it replaces the list straight away.
            int update = EventUpdate(_eventShown, filtered, !_eventForce && EventsReading());
            // A negative result replaces the grid, clears the force flag and hides the banner.
            if (update < 0)
            {
                _eventGrid.ItemsSource = filtered;
                _eventShown = filtered;
                _eventForce = false;
                _eventPending.Visibility = Visibility.Hidden;
                return;
            }
            // A positive result only shows the banner with the count and leaves the grid as it
            // was. A zero result changes nothing.
            if (update > 0)
            {
                _eventPendingText.Text = "新しい知らせが " + update + " 件あります";
                _eventPending.Visibility = Visibility.Visible;
            }
        }

        private static List<MonEvent> FilterEvents(List<MonEvent> all, string filter)
        {
            // "all" returns the snapshot's own list object, and "noninfo" drops only Info-level
            // events.
            if (filter == "all")
                return all;
            if (filter == "noninfo")
                return all.FindAll(x => x.Level != Level.Info);
            // Any other filter keeps the events whose LevelKey equals the filter string.
            return all.FindAll(x => LevelKey(x.Level) == filter);
        }

        // 戻り値：0＝変化なし、負＝すぐ差し替える、正＝読んでいる間に増えた件数。
        private static int EventUpdate(List<MonEvent> shown, List<MonEvent> next, bool reading)
        {
            // For example, if shown is [A,B,C] and next is [X,Y,A,B,C] while reading, A is found
            // at index 2, so two new events are reported.
            MonEvent first = shown != null && shown.Count > 0 ? shown[0] : null;
            MonEvent nextFirst = next.Count > 0 ? next[0] : null;
            // Equal counts with the same first item count as unchanged, even if items further down
            // differ.
            if (shown != null && shown.Count == next.Count && ReferenceEquals(first, nextFirst))
                return 0;
            // If the user is not reading, or nothing has been shown yet, the grid is replaced at
            // once.
            if (!reading || shown == null)
                return -1;
            // If the shown list was empty, every item in next counts as new.
            if (first == null)
                return next.Count;
            // An index of 0 means the first item did not change, so a change further down the list
            // reports nothing while the user is reading.
            int index = next.FindIndex(x => ReferenceEquals(x, first));
            if (index >= 0)
                return index;
            // If the old first item is gone from the list, every item is counted as new.
            return next.Count;
        }

        private bool EventsReading()
        {
            // The user counts as reading while a row is selected or the list is scrolled down by
            // more than half a unit.
            if (_eventGrid.SelectedItem != null)
                return true;
            ScrollViewer sv = FindScroll(_eventGrid);
            return sv != null && sv.VerticalOffset > 0.5;
        }

        private void ShowLatestEvents()
        {
            // The grid may not exist yet when this is called, so the call then does nothing.
            if (_eventGrid == null)
                return;
            _eventGrid.SelectedItem = null;
            // The force flag makes the next ShowEvents bypass both the quick exit and the reading
            // check. Refresh is called here only after the window has loaded, otherwise the flag
            // waits for a later refresh.
            _eventForce = true;
            if (IsLoaded)
                Refresh();
            ScrollViewer sv = FindScroll(_eventGrid);
            if (sv != null)
                sv.ScrollToTop();
        }

        private static bool Linkable(SlaveInfo info)
        {
            return info.Linkable;
        }

        private static void FillMaster(PairRow row, ShmView shm, ShmPosition pos)
        {
            row.MAccount = shm.Account;
            row.MSymbol = pos.Symbol;
            row.MSide = pos.SideJp;
            // Lots always show two decimals, so 0.1 shows as "0.10". Prices show up to five
            // decimals with trailing zeros dropped, so 1.234500 shows as "1.2345".
            row.MLots = pos.Volume.ToString("0.00");
            row.MPrice = pos.Price.ToString("0.#####");
        }

        private static void FillSlave(PairRow row, SlaveInfo info, ShmPosition pos)
        {
            row.SAccount = info.Login;
            row.SMagic = info.Magic;
            // With no matching position, only the slave account and magic are filled, and the
            // slave symbol, side, lots and price are left untouched.
            if (pos == null)
                return;
            row.SSymbol = pos.Symbol;
            row.SSide = pos.SideJp;
            row.SLots = pos.Volume.ToString("0.00");
            row.SPrice = pos.Price.ToString("0.#####");
        }
    }
}
