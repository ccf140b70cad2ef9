/*
 * Drives the copy-history tab and the compare tab of the main window. ShowCopyHistory rebuilds the
 * history table, filter choices, today line and summary from the monitor's in-memory history. When
 * the chosen period reaches back further than memory covers, it first pulls older records from
 * file on a background task. ReleaseTabData and ReleaseWhileHidden drop the cached lists and grid
 * sources of tabs not being viewed, or of every tab once the window has stayed hidden long enough,
 * and the history state they reset forces the next ShowCopyHistory to rebuild. ExportHistoryCsv
 * writes the full filtered set, while BuildCompareTab creates the compare controls and wires them
 * to LoadCompare, ShowPair and ExportCompareCsv; the static helpers format prices, pips and delays
 * and fill the delay histograms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ==================== コピー履歴タブ ====================
        private void ShowCopyHistory()
        {
            // The warning block is refreshed on every call, before any of the early returns below,
            // so it stays current even when the table itself is not rebuilt.
            List<string> warnings = _mon.History.Warnings;
            _histWarn.Text = string.Join("\n", warnings.ToArray());
            _histWarn.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // GetIfChanged receives the last seen version by ref; a non-null result replaces the
            // cached list and marks it dirty, while null leaves the cache as it is.
            List<TradeRecord> changed = _mon.History.GetIfChanged(ref _histVersion);
            if (changed != null)
            {
                _histAll = changed;
                _histDirty = true;
            }

            int period = _histPeriod.SelectedIndex;
            // A date rollover counts as a period change because every period is measured from
            // DateTime.Today; the "today" view must start over after midnight.
            bool periodChanged = period != _histPeriodShown || DateTime.Today != _histDayShown;
            if (!periodChanged && !_histDirty) return;
            // 件数が多いときは 60 秒に 1 回だけ作り直す
            if (!periodChanged && _histSrcCount > HistBigCount && (DateTime.Now - _histBuiltAt).TotalSeconds < HistBigRefreshSec) return;

            // Reached only when a rebuild will happen; a throttled return above leaves _histDirty
            // true, so the skipped change is picked up on a later call.
            _histDirty = false;
            _histBuiltAt = DateTime.Now;
            _histPeriodShown = period;
            _histDayShown = DateTime.Today;
            // One timestamp serves the whole build, so open trades get the same "now" in both
            // passes.
            DateTime now = DateTime.Now;

            DateTime from;
            // Index 0 is today only, 1 and 2 are 7 and 30 calendar days counting today (e.g. on
            // the 10th, index 1 starts at the 4th 00:00), and any other index means no lower
            // limit.
            switch (period)
            {
                case 0: from = DateTime.Today; break;
                case 1: from = DateTime.Today.AddDays(-6); break;
                case 2: from = DateTime.Today.AddDays(-29); break;
                default: from = DateTime.MinValue; break;
            }

            List<TradeRecord> source = _histAll;
            // CoveredFrom is the earliest time the in-memory history reaches; only a period
            // starting before it needs the file.
            if (from < _mon.History.CoveredFrom)
            {
                // メモリに無い古い期間は、ファイルから裏で読んでから表示する
                if (_histOld == null || _histOldPeriod != period || _histOldDay != DateTime.Today)
                {
                    // _histLoading stops repeated refreshes from starting a second load while one
                    // is running; those calls still show the loading text and return.
                    if (!_histLoading)
                    {
                        _histLoading = true;
                        // Period, start and history object are copied into locals so the task
                        // works with the values it was started with, not whatever the fields hold
                        // later.
                        int want = period;
                        DateTime loadFrom = from;
                        TradeHistory hist = _mon.History;
                        Task.Factory.StartNew(() =>
                        {
                            List<TradeRecord> old = null;
                            string err = null;
                            // LoadOlder runs off the UI thread; an exception only keeps its
                            // message, leaving old null.
                            try
                            {
                                old = hist.LoadOlder(loadFrom);
                            }
                            catch (Exception ex)
                            {
                                err = ex.Message;
                            }
                            // The result is handed back through the dispatcher because the fields
                            // and controls belong to the UI thread.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _histLoading = false;
                                // If the user has left the tab or hidden data was released, the
                                // loaded list is discarded rather than kept in memory; the next
                                // visit starts a new load.
                                if (_tabs.SelectedItem != _tabCopyHistory || _hiddenReleased) return;
                                _histOld = old ?? new List<TradeRecord>();   // 読めなかったときは無しとして出し、読み直しを繰り返さない
                                _histOldPeriod = want;
                                _histOldDay = DateTime.Today;
                                if (old == null)
                                {
                                    _histMsg.Text = "古い履歴の読み込みに失敗: " + err;
                                    _histMsg.Visibility = Visibility.Visible;
                                }
                                // -1 never matches a real combo index, so the next ShowCopyHistory
                                // sees a period change and rebuilds with the loaded records.
                                _histPeriodShown = -1;
                                if (IsLoaded) Refresh();
                            }));
                        });
                    }
                    _histSummary.Text = "古い履歴をファイルから読み込んでいます…";
                    // Forcing a rebuild on the next call lets the table appear as soon as the
                    // background load has filled _histOld.
                    _histPeriodShown = -1;
                    return;
                }

                // The merged list holds in-memory records first, then file records whose Id is not
                // already in memory, so a trade present in both keeps its in-memory version.
                source = new List<TradeRecord>(_histAll.Count + _histOld.Count);
                source.AddRange(_histAll);
                var ids = new HashSet<string>();
                foreach (TradeRecord rec in _histAll) ids.Add(rec.Id);
                foreach (TradeRecord rec in _histOld)
                {
                    if (!ids.Contains(rec.Id)) source.Add(rec);
                }
            }
            else
            {
                // When memory covers the period, the file records are not needed and are dropped.
                _histOld = null;
            }

            var rows = new List<HistoryRow>();
            _histShown = new List<TradeRecord>();
            int openCount = 0, closedCount = 0, uncopiedCount = 0, profitCount = 0;
            var total = new MoneySum();
            // _histSrcCount is the size before any filtering, and it is what the throttle above
            // compares with HistBigCount.
            _histSrcCount = source.Count;
            _histBuiltNote.Text = source.Count <= HistBigCount
                ? ""
                : DateTime.Now.ToString("HH:mm:ss") + " 時点（件数が多いので60秒ごとに更新）";

            // 絞り込みの候補と「本日」の集計
            var slaves = new HashSet<string>();
            var symbols = new HashSet<string>();
            int todayCopied = 0, todayClosed = 0, todayProfitCount = 0;
            var todayProfit = new MoneySum();
            DateTime today = DateTime.Today;
            // First pass: filter choices come only from records inside the period, while the today
            // figures ignore the period, which in every case starts no later than today.
            foreach (TradeRecord rec in source)
            {
                // A record's time is now when it is open, otherwise its close time, else its open
                // time; an open trade therefore always falls inside the period.
                DateTime at = rec.IsOpen ? now : (rec.CloseTime ?? rec.OpenTime ?? now);
                if (at >= from)
                {
                    // Slave choices are keyed as login/magic, the same string the second pass
                    // compares against.
                    if (rec.SLogin.Length > 0) slaves.Add(rec.SLogin + "/" + rec.SMagic);
                    if (rec.MSymbol.Length > 0) symbols.Add(rec.MSymbol);
                    else if (rec.SSymbol.Length > 0) symbols.Add(rec.SSymbol);
                }
                // Uncopied records still add filter choices above but are never counted as copied
                // or closed today.
                if (rec.Kind == "uncopied") continue;
                if (rec.OpenTime.HasValue && rec.OpenTime.Value >= today) todayCopied++;
                if (!rec.IsOpen && rec.CloseTime.HasValue && rec.CloseTime.Value >= today)
                {
                    todayClosed++;
                    if (rec.Profit.HasValue)
                    {
                        todayProfit.Add(rec.Profit.Value, rec.Currency);
                        // A record with ProfitGroup above 1 stands for that many trades in the
                        // count of known profits, e.g. ProfitGroup 3 adds 3, while 0 or 1 adds 1.
                        todayProfitCount += rec.ProfitGroup > 1 ? rec.ProfitGroup : 1;
                    }
                }
            }

            // The flag is raised only while the two combos are refilled and is cleared in finally
            // even if filling throws.
            _histFilling = true;
            try
            {
                FillFilter(_histSlave, new List<string>(slaves));
                FillFilter(_histSymbol, new List<string>(symbols));
            }
            finally
            {
                _histFilling = false;
            }
            // No selection is read as "すべて" (all), which skips that filter.
            string slaveSel = _histSlave.SelectedItem as string ?? "すべて";
            string symbolSel = _histSymbol.SelectedItem as string ?? "すべて";
            string stateSel = _histState.SelectedItem as string ?? "すべて";

            // The bracketed note appears only when the closed count exceeds the known-profit
            // count, e.g. 5 closed with 3 known adds "（損益が分かる 3 件）".
            _histToday.Text = "本日：コピー " + todayCopied + " 件・決済 " + todayClosed + " 件・確定損益 " + todayProfit.Text()
                + (todayClosed > todayProfitCount ? "（損益が分かる " + todayProfitCount + " 件）" : "");

            var pips = new PipCache(_mon.Config.pip_sizes);
            var diffs = new DiffStats();
            foreach (TradeRecord rec in source)
            {
                // Second pass repeats the period test, then applies the slave, symbol and state
                // filters; a symbol matches if it equals either the master or the slave symbol.
                DateTime at = rec.IsOpen ? now : (rec.CloseTime ?? rec.OpenTime ?? now);
                if (at < from) continue;
                if (slaveSel != "すべて" && rec.SLogin + "/" + rec.SMagic != slaveSel) continue;
                if (symbolSel != "すべて" && rec.MSymbol != symbolSel && rec.SSymbol != symbolSel) continue;
                // Uncopied records are excluded from both the open and closed states and appear
                // only under 未コピー.
                if (stateSel == "保有中" && (rec.Kind == "uncopied" || !rec.IsOpen)) continue;
                if (stateSel == "決済済み" && (rec.Kind == "uncopied" || rec.IsOpen)) continue;
                if (stateSel == "未コピー" && rec.Kind != "uncopied") continue;

                _histShown.Add(rec);
                // _histShown keeps every match for CSV export, while grid rows stop at
                // MaxHistRows, taken in source order.
                if (rows.Count < MaxHistRows) rows.Add(ToHistoryRow(rec, pips));

                double? openDiff = PriceDiff.RecordOpen(rec);
                double? closeDiff = PriceDiff.RecordClose(rec);
                if (openDiff.HasValue || closeDiff.HasValue)
                {
                    // For the pip size the slave symbol is preferred here, the reverse of the
                    // filter choices above.
                    string symbol = rec.SSymbol.Length > 0 ? rec.SSymbol : rec.MSymbol;
                    bool known;
                    // Price differences become pips by dividing by the pip size, and the known
                    // flag travels with each value into DiffStats.
                    double pip = pips.Get(symbol, out known);
                    if (openDiff.HasValue) diffs.AddOpen(symbol, openDiff.Value / pip, known);
                    if (closeDiff.HasValue) diffs.AddClose(symbol, closeDiff.Value / pip, known);
                }

                if (rec.Kind == "uncopied") uncopiedCount++;
                else if (rec.IsOpen) openCount++;
                else closedCount++;

                if (rec.Profit.HasValue)
                {
                    total.Add(rec.Profit.Value, rec.Currency);
                    profitCount += rec.ProfitGroup > 1 ? rec.ProfitGroup : 1;
                }
            }

            _histGrid.ItemsSource = rows;
            bool filtered = slaveSel != "すべて" || symbolSel != "すべて" || stateSel != "すべて";
            // When matches exceed the row cap, the summary reports both counts so the user can see
            // that the table is cut while the CSV is not.
            if (rows.Count != 0)
            {
                _histSummary.Text = (_histShown.Count > rows.Count
                        ? "期間内 " + _histShown.Count + " 件（表は新しい " + rows.Count + " 件まで。CSV は全件）（保有中 "
                        : "表示 " + rows.Count + " 件（保有中 ")
                    + openCount + "・決済済み " + closedCount + "・未コピー " + uncopiedCount
                    + "）\u3000\u3000決済損益の合計 " + total.Text() + "（損益が分かる " + profitCount + " 件）";
            }
            else
            {
                // An empty table gets a different message depending on whether any filter is set.
                _histSummary.Text = filtered
                    ? "この絞り込みに当てはまる履歴はありません。"
                    : "この期間の履歴はありません。コピーが行われると、ここに自動で記録されます。";
            }

            string diffText = diffs.Text();
            // Diff statistics are appended only when rows are shown and DiffStats produced text.
            if (rows.Count > 0 && diffText.Length > 0)
            {
                _histSummary.Text += "\n" + diffText
                    + "（pips の付かない銘柄は価格の差。マスターと別の業者のスレーブは、スプレッドの違いの分がいつも同じ向きに出ます）";
            }
        }

        private void ReleaseHiddenTabs()
        {
            // Keeps the data of whichever tab is being viewed.
            ReleaseTabData(false);
        }

        /// <summary>見ていないタブの表データを捨ててメモリを返す</summary>
        private void ReleaseTabData(bool includeCurrent)
        {
            object current = _tabs.SelectedItem;
            // History data is dropped when that tab is not current, or regardless of the current
            // tab when includeCurrent is set.
            if (includeCurrent || current != _tabCopyHistory)
            {
                // Skipped when nothing is held.
                if (_histGrid.ItemsSource != null || _histOld != null || _histAll.Count > 0)
                {
                    _histGrid.ItemsSource = null;
                    _histOld = null;
                    _histOldPeriod = -1;
                    _histShown = new List<TradeRecord>();
                    _histAll = new List<TradeRecord>();
                    // Setting _histPeriodShown to -1 guarantees the next ShowCopyHistory rebuilds;
                    // the version restarts at 0 for the next GetIfChanged comparison.
                    _histVersion = 0;
                    _histPeriodShown = -1;
                }
            }
            if (includeCurrent || current != _tabCompare)
            {
                // Compare data is left alone while a compare load is running.
                if (!_cmpLoading && (_cmpRes != null || _cmpGrid.ItemsSource != null))
                {
                    _cmpGrid.ItemsSource = null;
                    _cmpRes = null;
                    _cmpShown = new List<CompareRow>();
                    _cmpLoaded = false;
                }
            }
        }

        /// <summary>最小化などで隠れて 30 秒たったら、表示中のタブも含めて手放す</summary>
        private void ReleaseWhileHidden()
        {
            // DateTime.MaxValue marks "not hidden yet"; the first call while hidden starts the
            // timer through HiddenBegin.
            if (_hiddenSince == DateTime.MaxValue) HiddenBegin();
            // _hiddenReleased makes the release happen once per hidden spell, and the history
            // background load also checks it before keeping its result.
            if (_hiddenReleased || (DateTime.Now - _hiddenSince).TotalSeconds < HiddenReleaseSec) return;
            _hiddenReleased = true;
            ReleaseTabData(true);
        }

        private void ExportHistoryCsv()
        {
            try
            {
                // Exports _histShown, the full filtered set from the last build, not just the
                // capped grid rows.
                if (_histShown.Count == 0)
                {
                    _histMsg.Text = "書き出す履歴がありません。";
                    _histMsg.Visibility = Visibility.Visible;
                    return;
                }
                Directory.CreateDirectory(AppConfig.RecordDir);
                // A timestamp down to the second in the name gives each export its own file.
                string path = Path.Combine(AppConfig.RecordDir, "コピー履歴_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                TradeHistory.ExportCsv(_histShown, path, _mon.Config.pip_sizes);
                _histMsg.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + _histShown.Count + " 件を書き出しました: " + path;
                try
                {
                    // Opening Explorer with the file selected is optional; any failure there is
                    // ignored and the success message stands.
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                _histMsg.Text = "書き出しに失敗: " + ex.Message;
            }
            // Reached after success or failure so either message is shown; the empty case sets its
            // own visibility before returning.
            _histMsg.Visibility = Visibility.Visible;
        }

        // ==================== 比較タブ ====================
        private UIElement BuildCompareTab()
        {
            _cmpPeriod = new ComboBox { Width = 110, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            foreach (string label in new[] { "本日", "直近3日", "直近7日", "直近30日" })
                _cmpPeriod.Items.Add(label);
            _cmpPeriod.SelectedIndex = 0;
            // SelectionChanged is a routed event, so it is marked handled to keep it from reaching
            // the outer tab control; IsLoaded keeps it from loading before the window is shown.
            _cmpPeriod.SelectionChanged += (s, e) =>
            {
                e.Handled = true;
                if (IsLoaded) LoadCompare();
            };

            _cmpReload = new Button
            {
                Content = "再読み込み",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
                Background = Brushes.White,
                Foreground = InkBrush,
                BorderBrush = Br("#D1D5DB"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "MT4/5 のログを読み直します（自動では更新しません）。\nMT4/5 はログをまとめて書き出すので、直近の取引は少し遅れて載ります。"
            };
            _cmpReload.Click += (s, e) => LoadCompare();

            var export = new Button
            {
                Content = "CSVに書き出す",
                Padding = new Thickness(12, 4, 12, 4),
                Background = Brushes.White,
                Foreground = InkBrush,
                BorderBrush = Br("#D1D5DB"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "いま表に出ている比較を、Excelで開けるCSVにして「記録」フォルダへ保存します（時刻はミリ秒まで）。"
            };
            export.Click += (s, e) => ExportCompareCsv();

            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            DockPanel.SetDock(export, Dock.Right);
            bar.Children.Add(export);

            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(new TextBlock { Text = "期間", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(_cmpPeriod);
            left.Children.Add(_cmpReload);

            _cmpPair = new ComboBox
            {
                MinWidth = 300,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                IsEnabled = false,
                ToolTip = "マスター口座 → スレーブ口座（ターミナル名）。いま「状態」タブに出ている組み合わせだけを載せます（過去に動かしただけの口座は出ません）。取引の多い順に並びます。\nグラフ・集計・表・CSV は、ここで選んだ組み合わせだけを対象にします。"
            };
            // _cmpPairFilling suppresses ShowPair while the pair list is being refilled in code.
            _cmpPair.SelectionChanged += (s, e) =>
            {
                e.Handled = true;
                if (!_cmpPairFilling) ShowPair();
            };
            left.Children.Add(new TextBlock { Text = "組み合わせ", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) });
            left.Children.Add(_cmpPair);
            bar.Children.Add(left);

            _cmpSummary = new TextBlock { Foreground = InkBrush, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
            var help = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap,
                Text = "MT4/5 のログフォルダ（操作ログとエキスパートログ）から読みます。表記は「マスター → スレーブ」。差は pips で、スレーブから見た 有利(+)・不利(−)。値幅＝(決済値−建値)×売買方向（ログに金額の損益は無いため pips で比べます）。コピー時間＝スレーブの約定時刻−マスターの約定時刻。建てで、マスターの記録より前にスレーブが注文を送っていたとき（マスターの MT4 が記録を遅れて書いたとき）は、いちばん早く注文を送ったスレーブの時刻から測ります（表の「＊」）。"
            };
            _cmpMsg = new TextBlock { Foreground = MutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            _cmpNote = new TextBlock { Foreground = WarnTextBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

            _cmpGrid = MakeGrid();
            AddCol(_cmpGrid, "建て", "OpenText", 0);
            AddCol(_cmpGrid, "銘柄", "Symbol", 0);
            AddCol(_cmpGrid, "売買", "Side", 0);
            AddColBrush(_cmpGrid, "状態", "State", "StateBrush");
            AddColBrush(_cmpGrid, "値幅差", "MoveDiff", "MoveDiffBrush");
            AddCol(_cmpGrid, "値幅", "Moves", 0);
            AddCol(_cmpGrid, "建値", "OpenPrices", 0);
            AddColBrush(_cmpGrid, "建値差", "OpenAdv", "OpenAdvBrush");
            AddCol(_cmpGrid, "建ての遅れ", "OpenDelay", 0);
            AddCol(_cmpGrid, "決済", "CloseText", 0);
            AddCol(_cmpGrid, "決済値", "ClosePrices", 0);
            AddColBrush(_cmpGrid, "決済差", "CloseAdv", "CloseAdvBrush");
            AddCol(_cmpGrid, "決済の遅れ", "CloseDelay", 0);
            AddCol(_cmpGrid, "口座", "Accounts", 0);
            AddCol(_cmpGrid, "ロット", "Lots", 0);

            _chDiff = new SimpleChart { Kind = SimpleChart.Kinds.Bars, Title = "取引ごとの差（スレーブの値幅 − マスターの値幅）", Unit = "pips", Margin = new Thickness(0, 0, 6, 6) };
            _chCum = new SimpleChart { Kind = SimpleChart.Kinds.Lines, Title = "累積の値幅（マスターとスレーブの開き）", Unit = "pips", Margin = new Thickness(6, 0, 0, 6) };
            _chOpenDelay = new SimpleChart { Kind = SimpleChart.Kinds.Histogram, Title = "コピー時間（建て）：マスター約定 → スレーブ約定", Unit = "件", Margin = new Thickness(0, 6, 6, 0) };
            _chCloseDelay = new SimpleChart { Kind = SimpleChart.Kinds.Histogram, Title = "コピー時間（決済）：マスター約定 → スレーブ約定", Unit = "件", Margin = new Thickness(6, 6, 0, 0) };

            var charts = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            charts.RowDefinitions.Add(new RowDefinition());
            charts.RowDefinitions.Add(new RowDefinition());
            charts.ColumnDefinitions.Add(new ColumnDefinition());
            charts.ColumnDefinitions.Add(new ColumnDefinition());
            // Charts fill the 2×2 grid in order, with k/2 as row and k%2 as column, so the
            // difference and cumulative charts sit on top and the two delay histograms below.
            SimpleChart[] all = { _chDiff, _chCum, _chOpenDelay, _chCloseDelay };
            for (int k = 0; k < all.Length; k++)
            {
                Grid.SetRow(all[k], k / 2);
                Grid.SetColumn(all[k], k % 2);
                charts.Children.Add(all[k]);
            }

            var inner = new TabControl { Background = BgBrush, BorderBrush = LineBrush };
            inner.Items.Add(new TabItem
            {
                Header = new TextBlock { Text = "グラフ", Padding = new Thickness(8, 2, 8, 2) },
                Content = charts
            });
            inner.Items.Add(new TabItem
            {
                Header = new TextBlock { Text = "明細（表）", Padding = new Thickness(8, 2, 8, 2) },
                Content = new Border { Margin = new Thickness(0, 6, 0, 0), Child = _cmpGrid }
            });
            // 内側のタブ切り替えを外側のタブへ伝えない
            inner.SelectionChanged += (s, e) => { e.Handled = true; };

            var root = new Grid { Margin = new Thickness(4, 8, 4, 8) };
            // Five auto-height rows hold bar, summary, help, message and note, and the sixth,
            // star-sized row gives the inner tabs the remaining height; parts must keep that
            // order.
            for (int k = 0; k < 5; k++)
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            UIElement[] parts = { bar, _cmpSummary, help, _cmpMsg, _cmpNote, inner };
            for (int k = 0; k < parts.Length; k++)
            {
                Grid.SetRow(parts[k], k);
                root.Children.Add(parts[k]);
            }
            return root;
        }

        private static string Px(double v)
        {
            // Up to five decimals with trailing zeros dropped, e.g. 1.23400 prints "1.234".
            return v.ToString("0.#####");
        }

        private static string Signed(double v)
        {
            // Rounding first turns tiny residues such as -0.000001 into zero, which then hits the
            // third format section and prints "0" with no sign.
            v = Math.Round(v, 5);
            return v.ToString("+0.#####;-0.#####;0");
        }

        private static string Pips(double v)
        {
            // One decimal with thousands separators and an explicit sign, e.g. 1234.56 prints
            // "+1,234.6".
            return Math.Round(v, 1).ToString("+#,0.#;-#,0.#;0");
        }

        /// <summary>遅れ（ms）の分布。先頭の棒はスレーブが先に約定したもの</summary>
        private static void FillDelayChart(SimpleChart ch, List<double> ms)
        {
            // Bin 0 holds negative delays, one bin per DelayEdges interval follows, and a final
            // bin takes everything at or beyond the last edge.
            var labels = new List<string> { "先行" };
            for (int k = 0; k < DelayEdges.Length - 1; k++)
            {
                // Bins whose upper edge is at most 1000 are labelled by their lower edge in ms;
                // wider bins switch to seconds.
                labels.Add(DelayEdges[k + 1] <= 1000
                    ? DelayEdges[k].ToString("0")
                    : (DelayEdges[k] / 1000).ToString("0.#") + "s");
            }
            labels.Add("5s〜");

            double[] counts = new double[labels.Count];
            foreach (double d in ms)
            {
                int bin = 0;
                // Nonnegative values take the first interval whose upper edge is strictly greater,
                // so a delay equal to DelayEdges[1] goes to bin 2, a value below DelayEdges[0]
                // still lands in bin 1, and values past the last edge keep the last bin.
                if (d >= 0)
                {
                    bin = labels.Count - 1;
                    for (int k = 0; k < DelayEdges.Length - 1; k++)
                    {
                        if (d < DelayEdges[k + 1])
                        {
                            bin = k + 1;
                            break;
                        }
                    }
                }
                counts[bin]++;
            }

            string[] tips = new string[labels.Count];
            tips[0] = "スレーブのほうが先に約定（決済：スレーブの SL/TP・手動決済など）";
            tips[labels.Count - 1] = "5 秒以上";
            for (int k = 0; k < DelayEdges.Length - 1; k++)
                tips[k + 1] = DelayEdges[k].ToString("0") + "〜" + DelayEdges[k + 1].ToString("0") + " ms";

            ch.Series = new List<ChartSeries> { new ChartSeries { Name = "件数", Brush = LevelBrush["info"], Y = counts } };
            ch.PointLabels = labels.ToArray();
            ch.Notes = new List<string>();
            if (ms.Count > 0)
            {
                // Statistics use only nonnegative delays, sorted so the minimum, maximum, median
                // and 95% value can be read by index.
                List<double> valid = ms.FindAll(v => v >= 0);
                valid.Sort();
                if (valid.Count > 0)
                {
                    ch.Notes.Add("中央値 " + Delay(Median(valid)) + "\u3000平均 " + Delay(Sum(valid) / valid.Count));
                    // The 95% index is ceil(n×0.95)−1 capped at n−1, e.g. 20 values give index 18,
                    // the 19th smallest, and a single value gives index 0.
                    ch.Notes.Add("最短 " + Delay(valid[0])
                        + "\u300095% が " + Delay(valid[Math.Min(valid.Count - 1, (int)Math.Ceiling(valid.Count * 0.95) - 1)])
                        + " 以内\u3000最長 " + Delay(valid[valid.Count - 1]));
                }
                int ahead = ms.Count - valid.Count;
                // The total includes the negative delays, which are named here as left out of the
                // statistics.
                ch.Notes.Add(ms.Count + " 件" + (ahead > 0 ? "（うちスレーブ先行 " + ahead + " 件は統計から除外）" : ""));
            }
            ch.TipLabels = tips;
            // Set is called last, after series, labels, notes and tips are all assigned.
            ch.Set();
        }

        private static double Sum(List<double> v)
        {
            double total = 0;
            foreach (double d in v) total += d;
            return total;
        }

        /// <summary>有利(+)は緑、不利(−)は赤、差なし・不明は灰色</summary>
        private Brush AdvBrush(double? v)
        {
            // Values within 1e-9 of zero count as no difference, so rounding noise shows grey
            // rather than red or green.
            if (!v.HasValue || Math.Abs(v.Value) < 1e-9) return MutedBrush;
            return v.Value < 0 ? LevelBrush["critical"] : LevelBrush["ok"];
        }

        private static string Delay(double? ms)
        {
            if (!ms.HasValue) return "";
            // Below 10 s in either direction the value prints in whole ms, beyond that in seconds
            // with one decimal, e.g. 12345 gives "12.3 秒".
            if (Math.Abs(ms.Value) < 10000) return ms.Value.ToString("0") + " ms";
            return (ms.Value / 1000).ToString("0.0") + " 秒";
        }
    }
}
