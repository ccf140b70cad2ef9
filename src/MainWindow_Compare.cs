/*
 * Builds the copy-accuracy comparison view and the events tab of the main window. LoadCompare
 * reads the logs on a thread-pool thread and passes the result back to the UI thread through the
 * Dispatcher. ShowCompare then fills the pair chooser, narrowed to currently connected accounts
 * when any match, and ShowPair turns the selected pair's rows into grid rows, a summary line,
 * footnotes and four charts. _cmpLoading keeps loads from overlapping, and _cmpLoaded records that
 * a load was started; it is cleared again if the result is thrown away. _cmpShown holds the rows
 * that CSV export writes. The rest are shared builders: the events tab with its level buttons, a
 * wheel-driven scroller, a visual-tree search for a ScrollViewer, and DataGrid and column
 * factories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ===================================================================
        // 「コピー履歴」の中の「コピー精度」欄
        // ログを読むのに数秒かかるので、その間は画面を止めない
        // （読み込みは別スレッドで行い、終わったら画面のスレッドに戻す）
        // ===================================================================

        CompareViewRow ToCompareRow(CompareRow r)
        {
            // The master or the slave trade can be missing, so each field checks for null and
            // leaves that side empty. The row's own symbol, account and terminal fill in where the
            // trades give nothing.
            JTrade m = r.Master, s = r.Slave;
            // The three advantage cells start blank and muted, and they only get text and a colour
            // below when the matching pips value exists.
            var v = new CompareViewRow
            {
                OpenAdv = "", CloseAdv = "", MoveDiff = "",
                OpenAdvBrush = MutedBrush, CloseAdvBrush = MutedBrush, MoveDiffBrush = MutedBrush,
            };
            v.OpenText = r.At.ToString("MM/dd HH:mm:ss");
            v.Symbol   = Pair(m != null ? m.Symbol : "", s != null ? s.Symbol : "");
            // When Pair gives an empty string, the row's own symbol is shown instead.
            if (v.Symbol.Length == 0) v.Symbol = r.Symbol;
            v.Side     = Pair(m != null ? SideJp(m.Side.ToUpperInvariant()) : "",
                              s != null ? SideJp(s.Side.ToUpperInvariant()) : "");
            // Without a slave trade, the right side shows the slave terminal in place of an
            // account.
            v.Accounts = Arrow(r.MasterAccount, s != null ? s.Account : r.SlaveTerminal);
            v.Lots     = Arrow(m != null ? m.Lots.ToString("0.00") : "", s != null ? s.Lots.ToString("0.00") : "");
            v.OpenPrices = Arrow(m != null ? Px(m.OpenPrice) : "", s != null ? Px(s.OpenPrice) : "");
            if (r.OpenPips.HasValue) { v.OpenAdv = Pips(r.OpenPips.Value); v.OpenAdvBrush = AdvBrush(r.OpenPips); }
            // The ＊ is added only when there is a delay and it was measured from the send time;
            // ShowPair's open-delay chart note explains this mark.
            v.OpenDelay = Delay(r.OpenDelayMs) + (r.OpenFromSend && r.OpenDelayMs.HasValue ? " ＊" : "");

            // The master's close time wins, then the slave's; if neither trade has one, the close
            // cell stays empty.
            DateTime? closeAt = (m != null && m.CloseAt.HasValue) ? m.CloseAt
                              : (s != null ? s.CloseAt : null);
            v.CloseText  = closeAt.HasValue ? closeAt.Value.ToString("MM/dd HH:mm:ss") : "";
            v.ClosePrices = Arrow(m != null && m.ClosePrice.HasValue ? Px(m.ClosePrice.Value) : "",
                                  s != null && s.ClosePrice.HasValue ? Px(s.ClosePrice.Value) : "");
            if (r.ClosePips.HasValue) { v.CloseAdv = Pips(r.ClosePips.Value); v.CloseAdvBrush = AdvBrush(r.ClosePips); }
            v.CloseDelay = Delay(r.CloseDelayMs);

            v.Moves = Arrow(r.MasterPips.HasValue ? Pips(r.MasterPips.Value) : "",
                            r.SlavePips.HasValue ? Pips(r.SlavePips.Value) : "");
            if (r.DiffPips.HasValue) { v.MoveDiff = Pips(r.DiffPips.Value); v.MoveDiffBrush = AdvBrush(r.DiffPips); }

            v.State      = r.State;
            // "warn" uses the warning text brush, "critical" and "info" use the LevelBrush
            // entries, and any other level falls back to muted.
            v.StateBrush = r.StateLevel == "warn" ? WarnTextBrush
                         : r.StateLevel == "critical" ? (Brush)LevelBrush["critical"]
                         : r.StateLevel == "info" ? (Brush)LevelBrush["info"] : MutedBrush;
            return v;
        }

        /// <summary>
        /// Sorts the caller's list in place, so callers pass a copy. Example: {3,1,2} sorts to
        /// 1,2,3 and returns the middle value 2; {4,1,3,2} sorts to 1,2,3,4 and returns (2+3)/2 =
        /// 2.5. An empty list gives 0.
        /// </summary>
        static double Median(List<double> v)
        {
            if (v.Count == 0) return 0;
            v.Sort();
            return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
        }

        void LoadCompare()
        {
            // Stops a second load while one is running. The flag is cleared only in ShowCompare,
            // which runs after the worker even when Load throws.
            if (_cmpLoading) return;
            _cmpLoading = true;
            // Set at the start so that coming back to the tab does not start another load;
            // ShowCompare clears it if the result is discarded.
            _cmpLoaded = true;
            _cmpReload.IsEnabled = false;
            _cmpSummary.Text = "ログを読み込んでいます…";
            // The selected index is clamped into the array's range, so -1 (nothing selected) takes
            // the first period.
            int days = ComparePeriods[Math.Max(0, Math.Min(ComparePeriods.Length - 1, _cmpPeriod.SelectedIndex))];
            // The data directories are copied into a new list on the UI thread before the worker
            // starts.
            var extra = new List<string>(_mon.Config.data_dirs);

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Any exception is reduced to its message; a null result is what tells ShowCompare
                // that the load failed.
                CompareResult res = null; string err = null;
                try { res = LogCompare.Load(days, _mon.Config.pip_sizes, extra); }
                catch (Exception ex) { err = ex.Message; }
                // Controls may only be touched on the UI thread, so the result is queued back to
                // it rather than shown from the worker.
                Dispatcher.BeginInvoke(new Action(() => ShowCompare(res, err)));
            });
        }

        void ShowCompare(CompareResult res, string err)
        {
            _cmpLoading = false;
            _cmpReload.IsEnabled = true;
            if (res == null) { _cmpSummary.Text = "読み込みに失敗しました: " + err; return; }
            // 読んでいる間にタブの外へ出たら置いておく（戻ってきたときにもう一度読む）
            if (_tabs.SelectedItem != _tabCompare || _hiddenReleased) { _cmpLoaded = false; return; }

            // The result is kept so ShowPair can redraw for another pair without reading the logs
            // again.
            _cmpRes = res;
            // The previous choice is remembered and matched by Key after refilling, so a reload
            // keeps the same pair selected.
            ComparePair keep = _cmpPair.SelectedItem as ComparePair;
            var pairs = LogCompare.Pairs(res.Rows);

            // いまつながっている口座の対だけに絞る（1つも無ければ全部を出す）
            try
            {
                // A pair counts as live when its master is one of the snapshot's accounts and its
                // slave account is either empty or a connected slave login. If the snapshot fails,
                // the empty catch leaves the full list.
                Snapshot s = _mon.GetSnapshot();
                var masterAccounts = new HashSet<string>(s.Accounts);
                var slaveLogins = new HashSet<string>();
                foreach (SlaveView v in s.Slaves)
                    if (v.Info != null && !string.IsNullOrEmpty(v.Info.Login)) slaveLogins.Add(v.Info.Login);
                var live = new List<ComparePair>();
                foreach (ComparePair pr in pairs)
                    if (masterAccounts.Contains(pr.Master) && (pr.SlaveAccount.Length == 0 || slaveLogins.Contains(pr.SlaveAccount)))
                        live.Add(pr);
                if (live.Count > 0) pairs = live;
            }
            catch (Exception) { }

            // The flag stays raised while the items are cleared, refilled and the index is set;
            // ShowPair is then called once directly at the end.
            _cmpPairFilling = true;
            _cmpPair.Items.Clear();
            // Defaults to the first pair, or -1 when there are none; the loop moves it to the
            // remembered pair if that pair is still there.
            int pick = pairs.Count > 0 ? 0 : -1;
            for (int i = 0; i < pairs.Count; i++)
            {
                _cmpPair.Items.Add(pairs[i]);
                if (keep != null && pairs[i].Key == keep.Key) pick = i;
            }
            _cmpPair.SelectedIndex = pick;
            // The chooser is only enabled when there are at least two pairs to pick from.
            _cmpPair.IsEnabled = pairs.Count > 1;
            _cmpPairFilling = false;
            ShowPair();
        }

        // いま選んでいる対の比較を表と図にして出す
        void ShowPair()
        {
            // Does nothing until a load has produced a result.
            CompareResult res = _cmpRes;
            if (res == null) return;
            ComparePair pr = _cmpPair.SelectedItem as ComparePair;
            // With no pair selected the rows are empty, so the summary shows the
            // nothing-to-compare text with the terminal and file counts.
            List<CompareRow> rows = pr != null ? LogCompare.ForPair(res.Rows, pr, res.SlaveLogEnd) : new List<CompareRow>();

            var view = new List<CompareViewRow>();
            var openDelays = new List<double>();
            var closeDelays = new List<double>();
            double sumM = 0, sumS = 0, sumDiff = 0;
            int diffCount = 0, waiting = 0, hanging = 0, pending = 0, baseCount = 0;

            foreach (CompareRow r in rows)
            {
                view.Add(ToCompareRow(r));
                if (r.OpenDelayMs.HasValue)
                {
                    openDelays.Add(r.OpenDelayMs.Value);
                    if (r.OpenFromSend) baseCount++;
                }
                if (r.CloseDelayMs.HasValue) closeDelays.Add(r.CloseDelayMs.Value);
                // A row with DiffPips is read as also having MasterPips and SlavePips. The sums
                // cover only these rows, which is why the per-trade average divides by diffCount.
                if (r.DiffPips.HasValue) { diffCount++; sumM += r.MasterPips.Value; sumS += r.SlavePips.Value; sumDiff += r.DiffPips.Value; }
                // The states are matched by their exact text; the unsettled-slave state is matched
                // by prefix, so longer variants of it are counted too.
                if (r.State == "コピー見送り") waiting++;
                if (r.State == "スレーブのログ待ち") pending++;
                if (r.State.StartsWith("スレーブ未決済", StringComparison.Ordinal)) hanging++;
            }
            // Keeps exactly the displayed rows for CSV export.
            _cmpShown = rows;
            _cmpGrid.ItemsSource = view;

            // Each median gets a copy because Median sorts, which leaves openDelays and
            // closeDelays in row order for the delay charts. The per-trade average prints "0" when
            // no row has a difference, which avoids dividing by zero.
            _cmpSummary.Text = view.Count == 0
                ? "比べられる取引がありません（" + res.Terminals + " 個のターミナル・" + res.Files + " 個のログを読みました）。"
                : DateTime.Now.ToString("HH:mm:ss") + " 時点　" + view.Count + " 件（両方決済 " + diffCount + "・コピー見送り " + waiting
                  + "・スレーブ未決済 " + hanging + (pending > 0 ? "・スレーブのログ待ち " + pending : "") + "）"
                  + "　コピー時間の中央値：建て " + Delay(openDelays.Count > 0 ? (double?)Median(new List<double>(openDelays)) : null)
                  + "／決済 " + Delay(closeDelays.Count > 0 ? (double?)Median(new List<double>(closeDelays)) : null)
                  + "　値幅の合計：" + Pips(sumM) + " → " + Pips(sumS) + " pips（差 " + Pips(sumDiff) + " pips・1取引あたり "
                  + (diffCount > 0 ? Pips(sumDiff / diffCount) : "0") + "）";

            // 脚注（pip幅の自動判定と、読み込みのときの知らせ）
            var notes = new List<string>(res.Notes);
            // The pip-size line goes first among the notes. The text turns to the warning colour
            // only when the loader itself returned notes; a pip-size line alone stays muted.
            if (res.PipSizes.Count > 0)
            {
                var pipTexts = new List<string>();
                foreach (var kv in res.PipSizes) pipTexts.Add(kv.Key + "＝" + kv.Value.ToString("0.#####"));
                notes.Insert(0, "1pip の大きさ（銘柄名から自動）：" + string.Join("、", pipTexts.ToArray())
                              + "　※違う場合は config.json の pip_sizes で指定できます（例 {\"BTCUSD\":10}）");
            }
            _cmpNote.Text = string.Join("\n", notes.ToArray());
            _cmpNote.Foreground = res.Notes.Count > 0 ? WarnTextBrush : MutedBrush;
            _cmpNote.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // ---- 図（古→新の順。グラフは左から読む） ----
            var diffRows = rows.FindAll(delegate(CompareRow r) { return r.DiffPips.HasValue; });
            // Reversed so the charts run in the opposite order to the table, putting the oldest
            // trade on the left, as the heading above says.
            diffRows.Reverse();
            var diffs = new double[diffRows.Count];
            var cumM = new double[diffRows.Count]; var cumS = new double[diffRows.Count];
            var notesD = new string[diffRows.Count];
            double masterTotal = 0, slaveTotal = 0; int worse = 0, better = 0;
            for (int i = 0; i < diffRows.Count; i++)
            {
                CompareRow r = diffRows[i];
                diffs[i] = r.DiffPips.Value;
                masterTotal += r.MasterPips.Value; slaveTotal += r.SlavePips.Value;
                // Only the stored chart points are rounded, not the running totals. Example:
                // master pips 1.234 then 2.0 give points 1.23 and 3.23, and masterTotal ends at
                // 3.234.
                cumM[i] = Math.Round(masterTotal, 2); cumS[i] = Math.Round(slaveTotal, 2);
                // Differences within ±0.05 pips count as the same. Example: -0.04 is same, -0.06
                // is worse for the slave.
                if (diffs[i] < -0.05) worse++; else if (diffs[i] > 0.05) better++;
                // Every row here has a DiffPips value, and the code reads the slave trade and both
                // open and close pips from it without null checks.
                notesD[i] = r.At.ToString("MM/dd HH:mm:ss") + "  " + r.Symbol + " " + SideJp(r.Slave.Side.ToUpperInvariant())
                          + "\n建値差 " + Pips(r.OpenPips.Value) + "／決済差 " + Pips(r.ClosePips.Value) + " pips";
            }
            // The x-axis labels are the times of the first and last points, and both are empty
            // when there is no row.
            string xLeft = diffRows.Count > 0 ? diffRows[0].At.ToString("MM/dd HH:mm") : "";
            string xRight = diffRows.Count > 0 ? diffRows[diffRows.Count - 1].At.ToString("MM/dd HH:mm") : "";

            _chDiff.Series = new List<ChartSeries> { new ChartSeries { Name = "差", Y = diffs } };
            _chDiff.PointLabels = notesD;
            _chDiff.XLeft = xLeft; _chDiff.XRight = xRight;
            // sumDiff comes from the table loop over the same rows that have DiffPips, so dividing
            // by diffRows.Count gives the same average as the summary line.
            _chDiff.Notes = diffRows.Count == 0 ? new List<string>()
                : new List<string> { "合計 " + Pips(sumDiff) + " pips　1取引あたり " + Pips(sumDiff / diffRows.Count) + " pips",
                                     "スレーブ不利 " + worse + " 件・同じ " + (diffRows.Count - worse - better) + " 件・有利 " + better + " 件" };
            // Set is called only after the series, labels, axis text and notes have all been
            // assigned.
            _chDiff.Set();

            _chCum.Series = new List<ChartSeries> {
                new ChartSeries { Name = "マスター", Brush = LevelBrush["info"], Y = cumM },
                new ChartSeries { Name = "スレーブ", Brush = LevelBrush["warn"], Y = cumS }
            };
            // The cumulative chart plots the same rows, so it reuses the difference chart's point
            // labels and x range.
            _chCum.PointLabels = notesD; _chCum.XLeft = xLeft; _chCum.XRight = xRight;
            _chCum.Notes = diffRows.Count == 0 ? new List<string>()
                : new List<string> { "マスター " + Pips(masterTotal) + " → スレーブ " + Pips(slaveTotal) + " pips", "開き " + Pips(slaveTotal - masterTotal) + " pips（" + diffRows.Count + " 取引）" };
            _chCum.Set();

            FillDelayChart(_chOpenDelay, openDelays);
            // The note is added after FillDelayChart has filled the chart, so Set is called a
            // second time.
            if (baseCount > 0) { _chOpenDelay.Notes.Add("うち " + baseCount + " 件は、マスターの記録が遅れていたので、いちばん早く注文を送ったスレーブの時刻から測りました（表の「＊」）"); _chOpenDelay.Set(); }
            FillDelayChart(_chCloseDelay, closeDelays);
        }

        // CSVに書き出す（いま見ている対の比較を）
        void ExportCompareCsv()
        {
            try
            {
                // Exports only what ShowPair last displayed; with nothing shown, it reports that
                // and makes the message visible itself before returning.
                if (_cmpShown == null || _cmpShown.Count == 0) { _cmpMsg.Text = "書き出す比較がありません。"; _cmpMsg.Visibility = Visibility.Visible; return; }
                Directory.CreateDirectory(AppConfig.RecordDir);
                // The file name carries the time to the second, so each export gets its own file
                // in the record folder.
                string path = Path.Combine(AppConfig.RecordDir, "コピー履歴解析_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                LogCompare.ExportCsv(_cmpShown, path);
                _cmpMsg.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + _cmpShown.Count + " 件を書き出しました: " + path;
                // Explorer is asked to open with the new file selected; a failure there is ignored
                // because the file has already been written.
                try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch (Exception) { }
            }
            catch (Exception ex) { _cmpMsg.Text = "書き出しに失敗: " + ex.Message; }
            // Reached after success and after a caught failure, so either message becomes visible.
            _cmpMsg.Visibility = Visibility.Visible;
        }


        // ===================================================================
        // イベント
        // ===================================================================
        UIElement BuildEventsTab()
        {
            var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

            // 表示：ボタンを並べて選ぶ（左に固定する）
            var levelPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            levelPanel.Children.Add(new TextBlock { Text = "表示", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // Each entry is a filter key and its label; only "all" starts checked, and the shared
            // group name makes the buttons exclusive.
            foreach (string[] kv in new[] { new[] { "all", "すべて" }, new[] { "noninfo", "情報以外" }, new[] { "critical", "異常" }, new[] { "warn", "注意" }, new[] { "ok", "回復" }, new[] { "info", "情報" } })
            {
                var rb = new RadioButton { Content = kv[1], GroupName = "evlevel", Tag = kv[0],
                                           IsChecked = kv[0] == "all", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                if (kv[0] == "noninfo") rb.ToolTip = "異常・注意・回復をまとめて出します（ポジションの知らせを除く）。";
                // rb is declared inside the loop, so each handler stores its own button's key as
                // the filter before refreshing the table.
                rb.Checked += delegate { _eventLevelFilter = (string)rb.Tag; ShowLatestEvents(); };
                _eventLevelBtns.Add(rb);
                levelPanel.Children.Add(rb);
            }
            DockPanel.SetDock(levelPanel, Dock.Left);
            panel.Children.Add(levelPanel);

            // 表に出ていない新着の知らせ
            _eventPendingText = new TextBlock { Foreground = InkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var jump = new Button { Content = "最新を表示", Padding = new Thickness(12, 1, 12, 1),
                                    Background = Brushes.White, Foreground = InkBrush, BorderBrush = Br("#D1D5DB"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    ToolTip = "選んでいる行を外して一番上に戻り、表を最新にします。" };
            jump.Click += delegate { ShowLatestEvents(); };
            var pendPanel = new StackPanel { Orientation = Orientation.Horizontal };
            pendPanel.Children.Add(_eventPendingText);
            pendPanel.Children.Add(jump);
            // The notice starts collapsed.
            _eventPending = new Border { Child = pendPanel,
                Background = LevelBg["warn"], BorderBrush = Br("#FCD34D"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 2, 3, 2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                ToolTip = "行を選んでいる間や、下へスクロールしている間は、読みやすいように表を止めています。" };
            panel.Children.Add(_eventPending);

            _eventGrid = MakeGrid();
            AddCol(_eventGrid, "時刻", "AtText", 0);
            AddLevelBadgeCol(_eventGrid);
            AddCol(_eventGrid, "内容", "Title", 2);
            AddCol(_eventGrid, "詳細", "Text", 3);
            AddCol(_eventGrid, "どうすれば", "Advice", 3);
            // Each row is coloured by its event's level; LevelKey lower-cases the enum name so it
            // matches the LevelBg keys.
            _eventGrid.LoadingRow += delegate(object sender, DataGridRowEventArgs e)
            {
                var ev = e.Row.Item as MonEvent;
                if (ev != null) e.Row.Background = LevelBg[LevelKey(ev.Level)];
            };

            // Row 0 sizes to the toolbar, and row 1 takes all remaining height, so the grid fills
            // the rest and scrolls on its own.
            var host = new Grid { Margin = new Thickness(4, 8, 4, 8) };
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(panel, 0); Grid.SetRow(_eventGrid, 1);
            host.Children.Add(panel); host.Children.Add(_eventGrid);
            return host;
        }
        // 縦に収まり切らない画面を1つのスクロールに入れる（ホイールで直接動かす）
        static ScrollViewer Scroller(UIElement content)
        {
            var sv = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            sv.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                // PreviewMouseWheel tunnels from the outer viewer first, so handling it here
                // scrolls the whole page even when the pointer is over an inner control. Example:
                // one notch up, Delta 120, moves the offset up by 96.
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta * 0.8);
                e.Handled = true;
            };
            return sv;
        }

        static string LevelKey(Level l) { return l.ToString().ToLowerInvariant(); }

        // 子の中から ScrollViewer を探す（一番外側になったものを使う）
        static ScrollViewer FindScroll(System.Windows.DependencyObject o)
        {
            // A depth-first search that checks the element itself before its children and returns
            // the first match, or null when there is none.
            if (o is ScrollViewer) return (ScrollViewer)o;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++)
            {
                ScrollViewer sv = FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(o, i));
                if (sv != null) return sv;
            }
            return null;
        }

        /// <summary>
        /// Returns a read-only, single-selection grid with no row headers, whose columns the caller
        /// adds through AddCol or AddColBrush.
        /// </summary>
        static DataGrid MakeGrid()
        {
            var g = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserResizeRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = LineBrush,
                VerticalGridLinesBrush = Br("#D1D5DB"),
                BorderBrush = LineBrush,
                Background = Brushes.White,
                RowBackground = Brushes.White,
                SelectionMode = DataGridSelectionMode.Single,
                FontSize = 12.5,
                RowHeaderWidth = 0,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            g.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Br("#F9FAFB")));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, MutedBrush));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Br("#9CA3AF")));
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
            // 見出しをクリックしても見て分からないので、文に書いておく
            g.ColumnHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.ToolTipService.ToolTipProperty,
                "列の境目を左右にドラッグすると幅を変えられます（境目をダブルクリックで内容に合わせます）。見出しをクリックすると並べ替えます。"));
            g.CellStyle = new Style(typeof(System.Windows.Controls.DataGridCell));
            g.CellStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            g.CellStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
            return g;
        }

        /// <summary>
        /// A star above 0 gives a proportional width with a 110 minimum, and 0 gives an auto width.
        /// In the events tab, 内容 at 2 and 詳細 and どうすれば at 3 each split the spare width 2:3:3.
        /// </summary>
        static void AddCol(DataGrid g, string header, string path, double star = 0)
        {
            var c = new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) };
            c.Width = star > 0 ? new DataGridLength(star, DataGridLengthUnitType.Star) : DataGridLength.Auto;
            if (star > 0) c.MinWidth = 110;
            var style = new Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.MarginProperty, new Thickness(8, 4, 8, 4)));
            c.ElementStyle = style;
            g.Columns.Add(c);
        }

        /// <summary>
        /// The text colour is bound to a second property of the row item, such as OpenAdv shown in
        /// OpenAdvBrush. Unlike AddCol, the text does not wrap and the width is always auto.
        /// </summary>
        static void AddColBrush(DataGrid g, string header, string path, string brushPath)
        {
            var c = new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = DataGridLength.Auto };
            var style = new Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.MarginProperty, new Thickness(8, 4, 8, 4)));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding(brushPath)));
            c.ElementStyle = style;
            g.Columns.Add(c);
        }
    }
}
