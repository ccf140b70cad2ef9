/*
 * Builds the main window's whole visual tree in code, with no markup: a header bar docked at the
 * top and a tab control filling the rest. Build creates the header's status pill, monitoring
 * toggle, title, manual button and font-size controls, and stores the controls it later updates in
 * the window's fields. It wires each button to a window method (ToggleMonitor, OpenManual,
 * SetFontScale) or to the monitor object _mon. Each tab's content comes from its own Build…Tab
 * method, and the tab control's selection handler refreshes the view and saves the chosen tab
 * index through _mon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the root element for the window's content. It also assigns fields such as
        /// _overallText, _toggle, _since and _tabs, so code that reads those fields needs Build to
        /// have run first.
        /// </summary>
        private UIElement Build()
        {
            var root = new DockPanel();

            var header = new Border { Background = HeaderBrush, Padding = new Thickness(20, 10, 20, 10) };
            // The header grid has five columns. Columns 0 to 2 size to their content, column 3
            // takes the leftover width, and column 4 holds the right-hand controls.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _overallText = new TextBlock { Text = "接続中…", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 13 };
            // A corner radius of 999 is far larger than half the element's height, so the border
            // draws as a full pill. It starts with the "unknown" level colour while the first
            // status is pending.
            _overallBox = new Border { Background = LevelBrush["unknown"], CornerRadius = new CornerRadius(999), Padding = new Thickness(14, 5, 14, 5), Child = _overallText, VerticalAlignment = VerticalAlignment.Center };
            _toggle = new Button { Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(10, 3, 6, 3), Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand, ToolTip = "監視のオン・オフ。クリックで切り替えます。\nオフの間は異常を見つけず、通知も送りません（画面は開いたままです）。" };
            var togInner = new StackPanel { Orientation = Orientation.Horizontal };
            togInner.Children.Add(new TextBlock { Text = "監視", VerticalAlignment = VerticalAlignment.Center, Foreground = InkBrush, Margin = new Thickness(0, 0, 8, 0) });
            _toggleText = new TextBlock { Text = "ON", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12 };
            // The toggle pill starts green with ON. ToggleMonitor is what changes it after a
            // click.
            _togglePill = new Border { Background = LevelBrush["ok"], CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 2, 10, 2), Child = _toggleText, VerticalAlignment = VerticalAlignment.Center };
            togInner.Children.Add(_togglePill);
            _toggle.Content = togInner;
            _toggle.Click += (s, e) => ToggleMonitor();
            _clear = new Button { Content = "確認しました ✓", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0), Background = Br("#FEF3C7"), BorderBrush = Br("#FCD34D"), Foreground = Br("#92400E"), Cursor = Cursors.Hand, ToolTip = "今出ている異常・注意を確認済みにして、左上の表示を「すべて正常」に戻します。\n状態が変わるか、新しい異常が起きればまた表示・通知します。" };
            // Alerts are cleared on the monitor first so that the Refresh which follows draws the
            // cleared state.
            _clear.Click += (s, e) => { _mon.ClearAlerts(); Refresh(); };
            var topBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
            topBar.Children.Add(new TextBlock { Text = AppTitle, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            topBar.Children.Add(new TextBlock { Text = "Ver. 2.45", Foreground = Br("#9CA3AF"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 2, 0, 0) });
            var manual = new Button { Content = "Webマニュアル", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(12, 1, 0, 0), FontSize = 12, Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "ブラウザでマニュアルを開きます（https://manual.example/agent/）" };
            manual.Click += (s, e) => OpenManual();
            topBar.Children.Add(manual);
            _since = new TextBlock { Foreground = Br("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            var fontBox = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            var fontDown = new Button { Content = "A−", Padding = new Thickness(8, 2, 8, 2), Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand, ToolTip = "文字を小さくします" };
            var fontUp = new Button { Content = "A+", Padding = new Thickness(8, 2, 8, 2), Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand, ToolTip = "文字を大きくします" };
            _fontLabel = new TextBlock { Foreground = Br("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), MinWidth = 36, TextAlignment = TextAlignment.Center };
            // Each click moves the scale by 0.10, so 1.00 becomes 1.10 after A+ or 0.90 after A−.
            // The new value is passed to SetFontScale as it is.
            fontDown.Click += (s, e) => SetFontScale(_fontScale - 0.10);
            fontUp.Click += (s, e) => SetFontScale(_fontScale + 0.10);
            fontBox.Children.Add(fontDown); fontBox.Children.Add(_fontLabel); fontBox.Children.Add(fontUp);
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(fontBox);
            right.Children.Add(_since);
            // No element goes into column 3. That empty star-width column pushes the font controls
            // and _since to the right edge.
            Grid.SetColumn(_overallBox, 0);
            Grid.SetColumn(_toggle, 1);
            Grid.SetColumn(topBar, 2);
            Grid.SetColumn(right, 4);
            g.Children.Add(_overallBox); g.Children.Add(_toggle); g.Children.Add(topBar); g.Children.Add(right);
            header.Child = g;
            // Docked to the top. The tab control is added last, and a DockPanel fills its
            // remaining space with its last child by default.
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            _tabs = new TabControl { Margin = new Thickness(16, 10, 16, 16), Background = BgBrush, BorderBrush = LineBrush };
            _tabStatus = new TabItem { Header = Pad("状態"), Content = BuildStatusTab() };
            _tabCopyHistory = new TabItem { Header = Pad("コピー履歴"), Content = BuildCopyHistoryTab() };
            _tabEvents = new TabItem { Header = Pad("通知"), Content = BuildEventsTab() };
            // Tabs are added in a different order from their creation, so their index positions
            // follow the Items.Add calls and not the declarations above.
            _tabs.Items.Add(_tabStatus);
            _tabPairs = new TabItem { Header = Pad("保有ポジション"), Content = BuildPairsTab() };
            _tabs.Items.Add(_tabPairs);
            _tabs.Items.Add(_tabCopyHistory);
            _tabCompare = new TabItem { Header = Pad("コピー履歴解析"), Content = BuildCompareTab() };
            _tabs.Items.Add(_tabCompare);
            _tabs.Items.Add(_tabEvents);
            _tabDiscord = new TabItem { Header = Pad("Discord通知設定"), Content = BuildDiscordSettingsTab() };
            _tabs.Items.Add(_tabDiscord);
            _tabMail = new TabItem { Header = Pad("メール通知設定"), Content = BuildMailSettingsTab() };
            _tabs.Items.Add(new TabItem { Header = Pad("その他の設定"), Content = BuildOtherSettingsTab() });
            _tabs.SelectionChanged += (s, e) =>
            {
                // SelectionChanged bubbles up from selectors inside the tabs, such as lists and
                // combo boxes, so only the tab control's own changes are handled. Changes made
                // before the window has loaded are also ignored.
                if (!ReferenceEquals(e.OriginalSource, _tabs) || !IsLoaded) return;
                // Hidden tabs are released before Refresh so that the refresh only rebuilds what
                // the newly selected tab shows.
                ReleaseHiddenTabs();
                Refresh();
                int idx = _tabs.SelectedIndex;
                // The index saved here is the tab's position in Items, so reordering the Add calls
                // changes what a stored index points to.
                _mon.UpdateConfig(c => c.ui_tab = idx, false);
            };
            root.Children.Add(_tabs);

            return root;
        }

        /// <summary>
        /// Makes a padded 14-point text block used as a tab header.
        /// </summary>
        private static TextBlock Pad(string s)
        {
            return new TextBlock { Text = s, Padding = new Thickness(10, 4, 10, 4), FontSize = 14 };
        }

        /// <summary>
        /// Makes a muted, semibold section heading. Its top margin of 18 is larger than the bottom
        /// margin of 6, which sets it apart from the content above and keeps it close to the
        /// content below.
        /// </summary>
        private static TextBlock H2(string s)
        {
            return new TextBlock { Text = s, Foreground = MutedBrush, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 18, 0, 6) };
        }
    }
}
