/*
 * Builds and fills parts of the monitor window: a one-line PC usage readout, auto-minimizing after
 * idle time, nicknames for account numbers, the master/slave pairs tab and the copy-trade history
 * tab. FillPcLine compares a signature of everything it would show with the last one and rebuilds
 * its inlines only when that differs. Every history combo box sets _histPeriodShown to -1 and
 * calls Refresh when its selection changes, which is how a changed filter forces the table to be
 * rebuilt. The slave and symbol boxes skip that while _histFilling is true, and FillFilter swaps
 * their items only when the list actually differs. ToHistoryRow turns one TradeRecord into the
 * strings and brushes of one grid row, converting price gaps to pips through a PipCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
   public partial class MainWindow : Window
    {
        // ==================== この PC の使用状況（MT4/MT5 と FX コピートレードツール）====================
        private void FillPcLine(PcView pc, List<DiskView> disks)
        {
            // Each value goes into the signature formatted exactly as it is displayed, so a change
            // below display precision does not trigger a rebuild, such as CPU moving from 41.2 to
            // 41.4 (both "41"). A null pc gives an empty signature.
            var sig = pc == null ? "" : (pc.CpuReady ? pc.Cpu.ToString("0") : "-") + "|" + pc.MtCount.ToString() + "|" + pc.MtCpu.ToString("0.0")
                + "|" + pc.SelfCpu.ToString("0.0") + "|" + pc.CpuHigh.ToString()
                + "|" + pc.Mem.ToString("0") + "|" + (pc.MemUsedMB / 1024d).ToString("0.0") + "|" + (pc.MemTotalMB / 1024d).ToString("0.0")
                + "|" + SizeText(pc.MtMB) + "|" + SizeText(pc.SelfMB) + "|" + pc.MemHigh.ToString();
            // Disk name, formatted free space and level are all appended, so a change in the
            // warning level alone also forces a rebuild.
            if (disks != null) foreach (var d in disks) sig += "|" + d.Name + DiskWatch.Gb(d.FreeGb) + d.Level;
            // The Inlines.Count check forces the first build even when the signature happens to
            // match the stored one. For a null pc the inlines stay empty, so that path clears and
            // collapses the line again on every call.
            if (sig == _pcLineSig && _pcLine.Inlines.Count > 0) return;
            _pcLineSig = sig;
            _pcLine.Inlines.Clear();
            if (pc == null) { _pcLine.Visibility = Visibility.Collapsed; return; }
            _pcLine.Visibility = Visibility.Visible;
            _pcLine.Inlines.Add(new Run("この PC　") { FontWeight = FontWeights.Bold });
            // CPU shows "－" until CpuReady is set, and turns to the warning colour while CpuHigh
            // is true.
            _pcLine.Inlines.Add(new Run("CPU " + (pc.CpuReady ? pc.Cpu.ToString("0") + "%" : "－")) { FontWeight = FontWeights.Bold, Foreground = pc.CpuHigh ? WarnTextBrush : InkBrush });
            // The breakdown appears only once CPU figures are ready. The MT4/5 part is left out
            // when MtCount is 0.
            if (pc.CpuReady)
                _pcLine.Inlines.Add(new Run("（" + (pc.MtCount > 0 ? "MT4/5 合計 " + pc.MtCpu.ToString("0.0") + "%・" : "") + "このツール " + pc.SelfCpu.ToString("0.0") + "%）")
                { Foreground = MutedBrush });
            if (pc.CpuHigh) _pcLine.Inlines.Add(new Run(" 高い状態が続いています") { Foreground = WarnTextBrush, FontWeight = FontWeights.SemiBold });
            _pcLine.Inlines.Add(new Run("　　メモリ " + pc.Mem.ToString("0") + "%") { FontWeight = FontWeights.Bold, Foreground = pc.MemHigh ? WarnTextBrush : InkBrush });
            // MB values are divided by 1024 and shown with one decimal, e.g. 8192 of 16384 MB
            // becomes "8.0 / 16.0 GB".
            _pcLine.Inlines.Add(new Run("（" + (pc.MemUsedMB / 1024d).ToString("0.0") + " / " + (pc.MemTotalMB / 1024d).ToString("0.0") + " GB"
                + (pc.MtCount > 0 ? "・MT4/5 合計 " + SizeText(pc.MtMB) : "") + "・このツール " + SizeText(pc.SelfMB) + "）") { Foreground = MutedBrush });
            if (pc.MemHigh) _pcLine.Inlines.Add(new Run(" 高い状態が続いています") { Foreground = WarnTextBrush, FontWeight = FontWeights.SemiBold });
            if (disks != null && disks.Count > 0)
            {
                _pcLine.Inlines.Add(new Run("　　ディスク") { FontWeight = FontWeights.Bold });
                // Level 2 gets the critical brush and the "almost none" note, level 1 the warning
                // brush and the "getting low" note. Any other level is shown muted in normal
                // weight.
                foreach (var d in disks)
                    _pcLine.Inlines.Add(new Run(" " + d.Name + " 空き " + DiskWatch.Gb(d.FreeGb)
                        + (d.Level == 2 ? "（ほとんどありません）" : d.Level == 1 ? "（少なくなっています）" : ""))
                    { FontWeight = d.Level > 0 ? FontWeights.SemiBold : FontWeights.Normal,
                      Foreground = d.Level == 2 ? LevelBrush["critical"] : d.Level == 1 ? WarnTextBrush : MutedBrush });
            }
        }
        // MBのきざみで出ると読みにくいので、1024MB以上はGBにする
        private static string SizeText(long mb) { return mb < 1024 ? mb.ToString("#,0") + " MB" : (mb / 1024d).ToString("0.0") + " GB"; }

        // 最小化しておく設定のとき、入力がないまま設定の時間をすぎたら自分＝この監視画面を最小化する
        private void AutoMinimizeSelf()
        {
            var cfg = _mon.Config;
            // Nothing happens when the setting is off, the window is hidden or it is already
            // minimized. That last check also stops the log line from repeating on later ticks.
            if (!cfg.auto_minimize_self || !IsVisible || WindowState == WindowState.Minimized) return;
            // The window is not minimized while it owns open windows or while _modal is set.
            // Minimizing the owner would also take its owned windows off screen.
            if (OwnedWindows.Count > 0 || _modal) return;
            // Idle time counts from _lastInput. With a setting of 10, the window minimizes on the
            // first call made 10 or more minutes after the last input.
            if ((DateTime.Now - _lastInput).TotalMinutes < cfg.auto_minimize_self_minutes) return;
            WindowState = WindowState.Minimized;
            _mon.Log("画面を自動で最小化しました（" + cfg.auto_minimize_self_minutes + " 分 操作がなかったため）");
        }

        // ====================
        // 「口座の名前」の、読むため・直すための窓
        // ====================
        private void EditNickname(AccountRow v)
        {
            // Rows with no account, or with the "-" placeholder, cannot be named.
            if (v == null || string.IsNullOrEmpty(v.Account) || v.Account == "-") return;
            var dlg = new NickDialog(this, v.Account, v.Nick ?? "");
            // Cancelling or closing the dialog leaves the config unchanged.
            if (dlg.ShowDialog() != true) return;
            var name = dlg.Result;
            // The name and account are copied into locals so the config-update lambda captures
            // fixed values.
            var acc = v.Account;
            _mon.UpdateConfig(c =>
            {
                // An empty name removes the entry rather than storing an empty string. NickOf then
                // returns "" for that account.
                if (name.Length == 0) c.nicknames.Remove(acc);
                else c.nicknames[acc] = name;
            }, false);
            // Refresh so every place that shows the account picks up the new name.
            Refresh();
        }

        // 口座番号に付けた覚えやすい名前を返す（名前がなければ空）
        private string NickOf(string account)
        {
            string nick;
            var map = _mon.Config.nicknames;
            // A null account or a null nickname map both give "", the same as no nickname.
            return account != null && map != null && map.TryGetValue(account, out nick) ? nick : "";
        }

        // 口座を、覚えやすい名前つきに直す
        private static string Who(string account, string nick)
        {
            // For example, nick "Main" and account "123" give "Main（123）". With no nick, only the
            // account is returned.
            return string.IsNullOrEmpty(nick) ? account : nick + "（" + account + "）";
        }

        // ==================== タブ: マスター／スレーブ1対1 ====================
        // 左にマスターのポジション、右に対応するスレーブのポジション。
        private UIElement BuildPairsTab()
        {
            // The summary is docked at the top and the grid, added last, fills the remaining
            // space.
            var panel = new DockPanel { Margin = new Thickness(4, 8, 4, 8) };
            _pairTabSummary = new TextBlock
            {
                Foreground = InkBrush,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 8),
                Text = "左にマスターのポジション、右にそれをコピーしたスレーブのポジションを並べます。"
            };
            DockPanel.SetDock(_pairTabSummary, Dock.Top);
            panel.Children.Add(_pairTabSummary);

            _pairGrid = MakeGrid();
            // Column sorting is turned off, so rows stay in the order they are supplied.
            _pairGrid.CanUserSortColumns = false;
            AddCol(_pairGrid, "No.", "No");
            AddCol(_pairGrid, "マスター", "MAccount");
            AddCol(_pairGrid, "銘柄", "MSymbol");
            AddCol(_pairGrid, "売買", "MSide");
            AddCol(_pairGrid, "ロット", "MLots");
            AddCol(_pairGrid, "価格", "MPrice");
            // An unlabeled column bound to Arrow sits between the master and slave halves.
            AddCol(_pairGrid, "", "Arrow");
            AddCol(_pairGrid, "スレーブ", "SAccount");
            AddCol(_pairGrid, "magic", "SMagic");
            AddCol(_pairGrid, "銘柄", "SSymbol");
            AddCol(_pairGrid, "売買", "SSide");
            AddCol(_pairGrid, "ロット", "SLots");
            AddCol(_pairGrid, "価格", "SPrice");
            // AddColBrush binds both the State text and its colour from StateBrush.
            AddColBrush(_pairGrid, "状態", "State", "StateBrush");
            AddCol(_pairGrid, "備考", "Note", 1);
            _pairGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Row virtualization with recycling reuses row containers while scrolling instead of
            // creating one per row.
            _pairGrid.EnableRowVirtualization = true;
            VirtualizingPanel.SetVirtualizationMode(_pairGrid, VirtualizationMode.Recycling);
            panel.Children.Add(_pairGrid);
            return panel;
        }

        private static string PairSummary(List<PairRow> rows)
        {
            // An empty list gives a fixed message. The list itself must not be null.
            if (rows.Count == 0) return "マスターのポジションはありません。";
            int mastered = 0;
            var by = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var r in rows)
            {
                if (!string.IsNullOrEmpty(r.MAccount)) mastered++;
                var k = string.IsNullOrEmpty(r.State) ? "-" : r.State;
                if (!by.ContainsKey(k)) { by[k] = 0; order.Add(k); }
                by[k]++;
            }
            var parts = new List<string>();
            foreach (var k in order) parts.Add(k + " " + by[k]);
            return "マスターのポジション " + mastered + " 件"
                + "　／　" + string.Join("・", parts.ToArray());
        }

        // 損益を符号つきで書く（通貨があれば添える）
        private static string MoneyText(double v, string currency)
        {
            // The format has three sections: positive values get "+", negative values "-", zero is
            // shown as plain "0", with at most two decimals. For example, 1234.567 gives
            // "+1,234.57".
            return v.ToString("+#,0.##;-#,0.##;0") + (string.IsNullOrEmpty(currency) ? "" : " " + currency);
        }

        // ==================== タブ: コピートレードの記録 ====================
        private UIElement BuildCopyHistoryTab()
        {
            _histPeriod = new ComboBox { Width = 110, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            foreach (var p in new[] { "本日", "直近7日", "直近30日", "すべて" }) _histPeriod.Items.Add(p);
            _histPeriod.SelectedIndex = 0;
            // SelectionChanged is a routed event, so it is marked handled to keep it from reaching
            // an enclosing Selector such as a TabControl.
            _histPeriod.SelectionChanged += (s, e) =>
            {
                e.Handled = true;
                // Resetting _histPeriodShown to -1 makes the next Refresh rebuild the history
                // table. The IsLoaded check skips the refresh before the window has loaded.
                _histPeriodShown = -1;
                if (IsLoaded) Refresh();
            };
            _histSummary = new TextBlock
            {
                Foreground = InkBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            var export = new Button
            {
                Content = "CSVに書き出す",
                Padding = new Thickness(12, 4, 12, 4),
                Background = Brushes.White,
                Foreground = InkBrush,
                BorderBrush = Br("#D1D5DB"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "選んだ期間の履歴を（表に並べきれない分も含めて）、Excelで開けるCSVにして「記録」フォルダへ保存します。"
            };
            export.Click += (s, e) => ExportHistoryCsv();
            var reload = new Button
            {
                Content = "最新にする",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
                Background = Brushes.White,
                Foreground = InkBrush,
                BorderBrush = Br("#D1D5DB"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "表をいますぐ最新の状態にします。\nふだんは新しい取引や決済が入ると自動で最新になるので、押さなくて大丈夫です。\n記録が5,000件を超える日だけは、パソコンの負担を減らすため自動の更新を60秒に1回にしています。すぐに最新を見たいときに押してください。"
            };
            reload.Click += (s, e) =>
            {
                // Resets the shown period the same way a filter change does, so Refresh rebuilds
                // the table at once.
                _histPeriodShown = -1;
                Refresh();
            };
            _histBuiltNote = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Right-docked children stack from the right edge in the order added: export
            // outermost, then reload, then the build note. The filters, added last, fill the rest.
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            DockPanel.SetDock(export, Dock.Right);
            DockPanel.SetDock(reload, Dock.Right);
            DockPanel.SetDock(_histBuiltNote, Dock.Right);
            top.Children.Add(export);
            top.Children.Add(reload);
            top.Children.Add(_histBuiltNote);

            var filters = new StackPanel { Orientation = Orientation.Horizontal };
            filters.Children.Add(new TextBlock { Text = "期間", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center });
            filters.Children.Add(_histPeriod);
            _histSlave = HistFilterBox(130);
            _histSymbol = HistFilterBox(110);
            _histState = HistFilterBox(100);
            // The state filter has a fixed list, while the slave and symbol boxes start empty and
            // are filled by FillFilter.
            foreach (var st in new[] { "すべて", "保有中", "決済済み", "未コピー" }) _histState.Items.Add(st);
            _histState.SelectedIndex = 0;
            filters.Children.Add(new TextBlock { Text = "スレーブ", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
            filters.Children.Add(_histSlave);
            filters.Children.Add(new TextBlock { Text = "銘柄", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
            filters.Children.Add(_histSymbol);
            filters.Children.Add(new TextBlock { Text = "状態", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
            filters.Children.Add(_histState);
            top.Children.Add(filters);

            _histToday = new TextBlock
            {
                Foreground = InkBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The summary block is restyled here, and this margin replaces the 16-pixel left
            // margin set when it was created.
            _histSummary.Margin = new Thickness(0, 0, 0, 6);
            _histSummary.FontSize = 12.5;
            _histSummary.Foreground = MutedBrush;
            _histMsg = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            _histWarn = new TextBlock
            {
                Foreground = WarnTextBrush,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            _histGrid = MakeGrid();
            AddCol(_histGrid, "エントリー", "OpenText");
            AddCol(_histGrid, "決済", "CloseText");
            AddCol(_histGrid, "保有", "HoldText");
            AddCol(_histGrid, "銘柄", "Symbol");
            AddCol(_histGrid, "売買", "Side");
            AddCol(_histGrid, "マスター口座", "Master");
            AddCol(_histGrid, "スレーブ口座/magic", "Slave");
            AddCol(_histGrid, "ロット (マ→ス)", "Lots");
            AddCol(_histGrid, "エントリー価格 (マ→ス)", "Prices");
            AddColBrush(_histGrid, "建値差", "OpenDiff", "OpenDiffBrush");
            AddCol(_histGrid, "決済価格 (マ→ス)", "ClosePrices");
            AddColBrush(_histGrid, "決済差", "CloseDiff", "CloseDiffBrush");
            AddColBrush(_histGrid, "マスター損益", "MProfitText", "MProfitBrush");
            AddColBrush(_histGrid, "スレーブ損益", "ProfitText", "ProfitBrush");
            AddColBrush(_histGrid, "状態", "State", "StateBrush");
            AddCol(_histGrid, "備考", "Note", 1);

            var root = new Grid { Margin = new Thickness(4, 8, 4, 8) };
            // Five auto-height rows, then one star row. Row 4 is left empty, and the grid in row 5
            // takes all remaining height.
            for (int i = 0; i < 5; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var head = new StackPanel();
            head.Children.Add(_histToday);
            head.Children.Add(_histSummary);
            Grid.SetRow(top, 0);
            Grid.SetRow(head, 1);
            Grid.SetRow(_histMsg, 2);
            Grid.SetRow(_histWarn, 3);
            Grid.SetRow(_histGrid, 5);
            root.Children.Add(top);
            root.Children.Add(head);
            root.Children.Add(_histMsg);
            root.Children.Add(_histWarn);
            root.Children.Add(_histGrid);
            return root;
        }

        // 履歴の絞り込み欄。選びなおしたら表を作り直す（中身を入れ替えている最中は何もしない）
        private ComboBox HistFilterBox(double width)
        {
            var cb = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            cb.SelectionChanged += (s, e) =>
            {
                e.Handled = true;
                // While _histFilling is set, selection changes caused by repopulating the items
                // are ignored and do not rebuild the table.
                if (_histFilling) return;
                _histPeriodShown = -1;
                if (IsLoaded) Refresh();
            };
            return cb;
        }

        // 絞り込み欄の中身を入れ替える。中身が同じなら触らず、選んでいたものは残す
        private static void FillFilter(ComboBox cb, List<string> values)
        {
            // Sorts the caller's list in place, using ordinal order.
            values.Sort(StringComparer.Ordinal);
            var selected = cb.SelectedItem as string;
            var items = new List<string> { "すべて" };
            items.AddRange(values);
            // Compares item by item with the current contents. When nothing changed, Items is left
            // alone, which avoids the selection changes that clearing the items would cause.
            bool same = cb.Items.Count == items.Count;
            if (same)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if ((string)cb.Items[i] != items[i]) { same = false; break; }
                }
            }
            if (!same)
            {
                cb.Items.Clear();
                foreach (var v in items) cb.Items.Add(v);
            }
            // Keeps the previous choice if it is still in the new list, otherwise falls back to
            // "すべて".
            cb.SelectedItem = selected != null && items.Contains(selected) ? selected : "すべて";
        }

        private static string SideJp(string type)
        {
            // Values other than BUY and SELL pass through unchanged.
            return type == "BUY" ? "買い" : type == "SELL" ? "売り" : type;
        }

        // マスターとスレーブが同じなら1つだけ書く
        private static string Pair(string m, string s)
        {
            // Both arguments must be non-null. For example, "USDJPY" and "USDJPY" give "USDJPY",
            // "USDJPY" and "USDJPY.m" give "USDJPY → USDJPY.m", and an empty master returns the
            // slave value.
            if (m.Length == 0) return s;
            return s.Length == 0 || s == m ? m : m + " → " + s;
        }

        private static string Arrow(string m, string s)
        {
            // Unlike Pair, equal values are still shown on both sides, e.g. lots "0.10 → 0.10".
            if (m.Length == 0) return s;
            return s.Length == 0 ? m : m + " → " + s;
        }

        private static string Dur(TimeSpan t)
        {
            // Seconds are truncated and negative spans clamp to 0. For example, 3725 s gives "1 時間
            // 2 分" and 90061 s gives "1 日 1 時間".
            long sec = (long)t.TotalSeconds;
            if (sec < 0) sec = 0;
            if (sec < 60) return sec + " 秒";
            if (sec < 3600) return (sec / 60) + " 分";
            if (sec < 86400) return (sec / 3600) + " 時間 " + (sec % 3600 / 60) + " 分";
            return (sec / 86400) + " 日 " + (sec % 86400 / 3600) + " 時間";
        }

        private static Brush DiffBrush(double pips)
        {
            // The colour follows the one-decimal value that is displayed. For example, 0.04 rounds
            // to 0 and stays muted, while -0.05 rounds away from zero to -0.1 and turns critical.
            double v = Math.Round(pips, 1, MidpointRounding.AwayFromZero);
            if (v == 0) return MutedBrush;
            return v < 0 ? LevelBrush["critical"] : LevelBrush["ok"];
        }

        private static HistoryRow ToHistoryRow(TradeRecord r, PipCache pips)
        {
            var open = r.OpenTime;
            var close = r.CloseTime;
            // Defaults make any value that is not set below show as blank with a neutral colour.
            var row = new HistoryRow
            {
                ProfitBrush = InkBrush,
                StateBrush = MutedBrush,
                ProfitText = "",
                HoldText = "",
                MProfitText = "",
                MProfitBrush = InkBrush,
                OpenDiff = "",
                CloseDiff = "",
                OpenDiffBrush = MutedBrush,
                CloseDiffBrush = MutedBrush
            };
            row.OpenText = open.HasValue ? open.Value.ToString("MM/dd HH:mm:ss") : "-";
            // Open trades leave the close cell blank. Closed trades without a close time show "－".
            row.CloseText = r.IsOpen ? "" : close.HasValue ? close.Value.ToString("MM/dd HH:mm:ss") : "－";
            // Holding time is shown only for closed trades with both timestamps.
            if (!r.IsOpen && open.HasValue && close.HasValue) row.HoldText = Dur(close.Value - open.Value);
            row.Symbol = Pair(r.MSymbol, r.SSymbol);
            row.Side = Pair(SideJp(r.MSide), SideJp(r.SSide));
            row.Master = r.MAccount.Length > 0 ? r.MAccount : "-";
            // The slave cell shows login/magic, or "-" when there is no slave login.
            row.Slave = r.SLogin.Length > 0 ? r.SLogin + "/" + r.SMagic : "-";
            // A side is left blank when it has no master symbol or no slave, so Arrow shows only
            // the side that exists.
            row.Lots = Arrow(r.MSymbol.Length > 0 ? r.MLots.ToString("0.00") : "", r.HasSlave ? r.SLots.ToString("0.00") : "");
            row.Prices = Arrow(r.MSymbol.Length > 0 ? r.MPrice.ToString("0.#####") : "", r.HasSlave ? r.SPrice.ToString("0.#####") : "");
            var mClose = r.MClosePrice > 0 ? r.MClosePrice.ToString("0.#####") : "";
            var sClose = r.SClosePrice > 0 ? r.SClosePrice.ToString("0.#####") : "";
            // With no close prices the cell is empty. When both sides exist, both are always shown
            // with "－" for a missing one, e.g. "1.2345 → －". Otherwise only the one present is
            // shown.
            row.ClosePrices = mClose.Length + sClose.Length == 0 ? ""
                : r.MSymbol.Length > 0 && r.HasSlave ? (mClose.Length > 0 ? mClose : "－") + " → " + (sClose.Length > 0 ? sClose : "－")
                : Arrow(mClose, sClose);

            var openDiff = PriceDiff.RecordOpen(r);
            var closeDiff = PriceDiff.RecordClose(r);
            if (openDiff.HasValue || closeDiff.HasValue)
            {
                bool known;
                // Pip size is looked up by the slave symbol, falling back to the master symbol. A
                // price gap divided by it gives pips, e.g. 0.0003 / 0.0001 = 3.
                double pip = pips.Get(r.SSymbol.Length > 0 ? r.SSymbol : r.MSymbol, out known);
                if (openDiff.HasValue)
                {
                    row.OpenDiff = PriceDiff.Signed(openDiff.Value / pip);
                    row.OpenDiffBrush = DiffBrush(openDiff.Value / pip);
                }
                if (closeDiff.HasValue)
                {
                    row.CloseDiff = PriceDiff.Signed(closeDiff.Value / pip);
                    row.CloseDiffBrush = DiffBrush(closeDiff.Value / pip);
                }
            }

            if (r.Profit.HasValue)
            {
                // When several trades closed together, this row carries the combined profit and a
                // count, e.g. ProfitGroup 3 appends "（3件の合計）".
                row.ProfitText = MoneyText(r.Profit.Value, r.Currency) + (r.ProfitGroup > 1 ? "（" + r.ProfitGroup + "件の合計）" : "");
                row.ProfitBrush = r.Profit.Value < 0 ? LevelBrush["critical"] : r.Profit.Value > 0 ? LevelBrush["ok"] : InkBrush;
            }
            else if (r.ProfitInGroup)
            {
                // A row whose profit is already counted in another row's group total shows a muted
                // marker instead of an amount.
                row.ProfitText = "（合計に含む）";
                row.ProfitBrush = MutedBrush;
            }
            if (r.MProfit.HasValue)
            {
                row.MProfitText = MoneyText(r.MProfit.Value, r.MCurrency);
                row.MProfitBrush = r.MProfit.Value < 0 ? LevelBrush["critical"] : r.MProfit.Value > 0 ? LevelBrush["ok"] : InkBrush;
            }

            var notes = new List<string>();
            // Kind decides the state text. "uncopied" and "master" have their own wording, and any
            // other kind is treated as a copied trade.
            if (r.Kind == "uncopied")
            {
                row.State = "未コピー";
                row.StateBrush = WarnTextBrush;
                notes.Add("見送り（フィルター・証拠金・銘柄なし）など");
            }
            else if (r.Kind == "master")
            {
                row.State = r.IsOpen ? "スレーブなし・保有中" : "スレーブなし・決済済み";
            }
            else
            {
                row.State = r.IsOpen ? "保有中" : "決済済み";
                // Only open copied trades get the info colour. Closed ones keep the muted default.
                if (r.IsOpen) row.StateBrush = LevelBrush["info"];
            }
            // Flags a slave position still open after its master has closed.
            if (r.HasSlave && r.IsOpen && r.MasterClosed) notes.Add("マスターは決済済み");
            if (r.CloseUnknown) notes.Add("監視していない間に決済（時刻・損益は不明）");
            if (r.ProfitGroup > 1) notes.Add("同時に決済された " + r.ProfitGroup + " 件の損益の合計");
            if (r.Note.Length > 0) notes.Add(r.Note);
            // Notes are joined with "／", and the result is an empty string when there are none.
            row.Note = string.Join("／", notes.ToArray());
            return row;
        }
    }
}
