/*
 * Builds the status tab as one vertical stack: a summary card, a first-time setup panel, a warning
 * box, a PC usage line, and two DataGrids with one row per master or slave account. It then wraps
 * the stack in a scroller. The row styling colours each AccountRow by its Level string, and the
 * column header is shifted right by the same band width so headers line up with the cells.
 * Double-click and right-click handlers walk up from the clicked element to find the row, then
 * rename it, unregister it or minimize its MT4/5 window. FillScreen fills each row's screen, CPU
 * and memory text from the window list and per-process usage.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>状態一覧：結論のカード、マスター→スレーブ（口座ごとに1行）を縦に並べる。</summary>
        private UIElement BuildStatusTab()
        {
            // Children are added in display order: card, intro, warning box, PC line, master
            // heading and grid, detail toggle bar, slave grid, account tools, and finally the
            // system line.
            StackPanel stack = new StackPanel { Margin = new Thickness(4, 8, 4, 8) };

            // ① 結論の文章（大きく1つだけ）
            Grid cardGrid = new Grid();
            // The card uses two columns: the star column holds the headline, and the auto column
            // keeps the time right-aligned beside it.
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Four auto-height rows hold, in order, headline and time, sub text, the item list,
            // and the button row.
            for (int i = 0; i < 4; i++) cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The headline starts as the muted "connecting" text; nothing in this method replaces
            // it.
            _cardHead = new TextBlock { Text = "接続中…", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = MutedBrush };
            _cardTime = new TextBlock { Foreground = MutedBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            _cardSub = new TextBlock { FontSize = 13, Foreground = InkBrush, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            _cardItems = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The button row starts collapsed, so neither the detail button nor _clear shows until
            // something makes the row visible.
            _cardBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            _cardDetail = new Button
            {
                Content = "詳しく見る", Padding = new Thickness(14, 5, 14, 5), Background = Brushes.White,
                BorderBrush = Br("#D1D5DB"), Foreground = InkBrush, Cursor = Cursors.Hand,
                ToolTip = "「通知」タブを開いて、起きたことの一覧を見ます。",
            };
            // The handler reads _tabs and _tabEvents only when clicked, so both must be assigned
            // before the user can press the button.
            _cardDetail.Click += delegate { _tabs.SelectedItem = _tabEvents; };
            _cardBtns.Children.Add(_cardDetail);
            // _clear must already exist here, and because a WPF element can have only one parent,
            // it cannot also be placed anywhere else.
            _cardBtns.Children.Add(_clear);

            Grid.SetRow(_cardHead, 0); Grid.SetColumn(_cardHead, 0);
            Grid.SetRow(_cardTime, 0); Grid.SetColumn(_cardTime, 1);
            // The sub text, item list and buttons span both columns so they can use the full card
            // width under the headline and time.
            Grid.SetRow(_cardSub, 1); Grid.SetColumnSpan(_cardSub, 2);
            Grid.SetRow(_cardItems, 2); Grid.SetColumnSpan(_cardItems, 2);
            Grid.SetRow(_cardBtns, 3); Grid.SetColumnSpan(_cardBtns, 2);
            cardGrid.Children.Add(_cardHead); cardGrid.Children.Add(_cardTime); cardGrid.Children.Add(_cardSub);
            cardGrid.Children.Add(_cardItems); cardGrid.Children.Add(_cardBtns);

            _card = new Border
            {
                Background = Brushes.White, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10), Child = cardGrid
            };
            stack.Children.Add(_card);

            // ①' 最初の案内（3つの作業）
            {
                Grid introGrid = new Grid();
                introGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                introGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The intro grid repeats the card's layout: text in a star column, buttons in an
                // auto column on the right, and four auto rows.
                for (int i = 0; i < 4; i++) introGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                TextBlock head = new TextBlock { Text = "はじめに（3つで準備完了）", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Br("#1E40AF") };

                Button closeIntro = new Button
                {
                    Content = "閉じる", Padding = new Thickness(10, 2, 10, 2), Background = Brushes.Transparent,
                    BorderBrush = Br("#93C5FD"), Foreground = Br("#1E40AF"), Cursor = Cursors.Hand,
                    ToolTip = "このパネルを消します（準備が済んでいなくても消せます）。",
                };
                // Closing the panel stores the dismissal flag through UpdateConfig, hides the
                // panel at once without waiting for any later update, and then calls Refresh.
                closeIntro.Click += delegate
                {
                    _mon.UpdateConfig(delegate(AppConfig c) { c.ui_intro_dismissed = true; }, false);
                    _intro.Visibility = Visibility.Collapsed;
                    Refresh();
                };

                // The three step texts are created empty; their wording is not set in this method.
                _introStep1 = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                _introStep2 = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
                _introStep3 = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

                _introToSettings = new Button
                {
                    Content = "Discord通知設定へ", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(12, 4, 0, 0),
                    Background = Brushes.White, BorderBrush = Br("#93C5FD"), Foreground = Br("#1E40AF"),
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top
                };
                _introToSettings.Click += delegate { _tabs.SelectedItem = _tabDiscord; };

                _introTest = new Button
                {
                    Content = "Discord にテスト送信", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(12, 4, 0, 0),
                    Background = Brushes.White, BorderBrush = Br("#93C5FD"), Foreground = Br("#1E40AF"),
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top
                };
                // The result of the Discord test send is kept in _lastTest before Refresh is
                // called.
                _introTest.Click += delegate
                {
                    _lastTest = _mon.TestNotify("discord");
                    Refresh();
                };

                Grid.SetRow(head, 0);
                Grid.SetRow(closeIntro, 0); Grid.SetColumn(closeIntro, 1);
                Grid.SetRow(_introStep1, 1); Grid.SetColumnSpan(_introStep1, 2);
                // Steps 2 and 3 share their row with a button in column 1, so each button sits
                // beside the step it belongs to.
                Grid.SetRow(_introStep2, 2); Grid.SetRow(_introToSettings, 2); Grid.SetColumn(_introToSettings, 1);
                Grid.SetRow(_introStep3, 3); Grid.SetRow(_introTest, 3); Grid.SetColumn(_introTest, 1);
                introGrid.Children.Add(head); introGrid.Children.Add(closeIntro);
                introGrid.Children.Add(_introStep1); introGrid.Children.Add(_introStep2); introGrid.Children.Add(_introToSettings);
                introGrid.Children.Add(_introStep3); introGrid.Children.Add(_introTest);

                // The panel starts collapsed and only the close button changes its visibility
                // here.
                _intro = new Border
                {
                    Background = Br("#EFF6FF"), BorderBrush = Br("#93C5FD"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 12),
                    Margin = new Thickness(0, 0, 0, 10), Child = introGrid, Visibility = Visibility.Collapsed
                };
                stack.Children.Add(_intro);
            }

            // ②' 注意の表示
            _warnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = InkBrush };
            // The warning box takes its background from the same LevelBg table used for warn rows,
            // and starts hidden.
            _warnBox = new Border
            {
                Background = LevelBg["warn"], BorderBrush = Br("#FCD34D"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10),
                Child = _warnText, Visibility = Visibility.Collapsed,
            };
            stack.Children.Add(_warnBox);

            // PC 全体の CPU・メモリ（タスクマネージャーと同じ値）
            _pcLine = new TextBlock
            {
                Foreground = InkBrush, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 2),
                Visibility = Visibility.Collapsed,
                ToolTip = "タスクマネージャーと同じく、すべての CPU（コア）を合わせた割合です。メモリは実メモリの「使用中」の割合です。\n"
                        + "MT4/5 とこのツールの CPU は直近 5 秒、メモリはタスクマネージャーの「プロセス」タブの「メモリ」と同じ値です。",
            };
            stack.Children.Add(_pcLine);

            // ② マスター（口座ごとに1行）
            stack.Children.Add(H2("マスター"));
            // Each AddCol binds a header to an AccountRow property path, so a renamed property
            // would leave its column blank instead of failing to compile.
            _masterGrid = MakeGrid();
            AddCol(_masterGrid, "No.", "No");
            AddCol(_masterGrid, "MT4/5", "Platform");
            AddCol(_masterGrid, "口座", "Master");
            AddCol(_masterGrid, "名前", "Nick");
            AddColBrush(_masterGrid, "状態", "StateJp", "StateBrush");
            AddColBrush(_masterGrid, "画面", "Screen", "ScreenBrush");
            AddCol(_masterGrid, "CPU", "CpuText");
            AddCol(_masterGrid, "メモリ", "MemText");
            AddCol(_masterGrid, "ポジション", "PosText");
            AddCol(_masterGrid, "更新", "LagText");
            AddCol(_masterGrid, "", "Note", 1);
            // Styling is applied on LoadingRow each time a row container is loaded, not once per
            // item; items that are not AccountRow are left unstyled.
            _masterGrid.LoadingRow += delegate(object s, DataGridRowEventArgs e) { AccountRow v = e.Row.Item as AccountRow; if (v != null) StyleRow(e.Row, v); };
            // The header is indented by the band width because StyleRow puts a left border of that
            // width on every row.
            AlignHeaderToBand(_masterGrid);
            // 縦いっぱいに出して、外側のスクロールを使う
            _masterGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            AttachRowActions(_masterGrid);
            stack.Children.Add(_masterGrid);

            // ② 詳しく表示の切り替え
            DockPanel detailBar = new DockPanel();
            // The toggle's caption is replaced by ApplyDetailView, so the caption set here only
            // lasts until that first call.
            _detailToggle = new Button
            {
                Content = "詳しく表示 ▸", Padding = new Thickness(10, 3, 10, 3), Background = Brushes.White,
                BorderBrush = Br("#D1D5DB"), Foreground = InkBrush, Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 4),
                ToolTip = "マスター口座・確定と含みの内訳・コピー／決済／見送り／エラーの回数・EAの版を出します。もう一度押すと戻ります。"
            };
            _detailToggle.Click += delegate
            {
                // Flipping the field and calling ApplyDetailView updates the columns at once;
                // saving to config comes afterwards.
                _detailView = !_detailView;
                ApplyDetailView();
                // The value is copied into a local so the config delegate stores the state as it
                // was at the moment of the click.
                bool v = _detailView;
                _mon.UpdateConfig(delegate(AppConfig c) { c.ui_detail_view = v; }, false);
            };
            // The dock must be set before the button is added; the H2 heading, added last, fills
            // the rest of the DockPanel width.
            DockPanel.SetDock(_detailToggle, Dock.Right);
            detailBar.Children.Add(_detailToggle);
            detailBar.Children.Add(H2("スレーブ（v6.39以降）"));
            stack.Children.Add(detailBar);

            // ③ スレーブ（口座ごとに1行）
            _slaveGrid = MakeGrid();
            AddCol(_slaveGrid, "No.", "No");
            AddCol(_slaveGrid, "MT4/5", "Platform");
            AddCol(_slaveGrid, "口座", "Slave");
            AddCol(_slaveGrid, "名前", "Nick");
            AddCol(_slaveGrid, "magic", "Magic");
            AddColBrush(_slaveGrid, "状態", "StateJp", "StateBrush");
            AddColBrush(_slaveGrid, "画面", "Screen", "ScreenBrush");
            AddCol(_slaveGrid, "CPU", "CpuText");
            AddCol(_slaveGrid, "メモリ", "MemText");
            // Columns added with AddDetailCol are collected in _detailCols and appear only in the
            // detailed view.
            AddDetailCol(_slaveGrid, "マスター", "Master");
            AddCol(_slaveGrid, "ポジション（スレーブ／マスター）", "PosText");
            AddColBrush(_slaveGrid, "本日損益", "PlText", "PlBrush");
            AddDetailCol(_slaveGrid, "本日 確定", "RealizedText");
            AddDetailCol(_slaveGrid, "本日 含み", "FloatingText");
            AddDetailCol(_slaveGrid, "コピー", "CntOpen");
            AddDetailCol(_slaveGrid, "決済", "CntClose");
            AddDetailCol(_slaveGrid, "見送り", "CntSkip");
            AddDetailCol(_slaveGrid, "エラー", "CntError");
            AddCol(_slaveGrid, "更新", "LagText");
            AddDetailCol(_slaveGrid, "版", "Version");
            AddCol(_slaveGrid, "備考", "Note", 1);
            _slaveGrid.LoadingRow += delegate(object s, DataGridRowEventArgs e) { AccountRow v = e.Row.Item as AccountRow; if (v != null) StyleRow(e.Row, v); };
            AlignHeaderToBand(_slaveGrid);
            _slaveGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            AttachRowActions(_slaveGrid);
            stack.Children.Add(_slaveGrid);

            // ③' 止まっている口座を片付ける・MT4/5 を最小化する（ボタン）＋ 使い方の説明（文章）
            {
                // Both buttons dock right, so the first one added ends up rightmost; the
                // explanatory text, added last, fills the remaining width to their left.
                DockPanel accountTools = new DockPanel { Margin = new Thickness(2, 6, 0, 0) };
                // Both tool buttons start disabled and dimmed to 0.45 opacity; nothing in this
                // method enables them.
                _clearAccounts = new Button
                {
                    Content = "止まっている口座を監視から外す", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(12, 0, 0, 0),
                    Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Foreground = InkBrush,
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top, IsEnabled = false, Opacity = 0.45,
                    ToolTip = "「停止」「EA停止」になっている口座（マスター・スレーブ）を監視の登録から外し、赤い行と通知を止めます。\n使わなくなった口座を片付けるときに押してください。あとでまた動き出せば、数秒で自動的に見つかって戻ります。"
                };
                // Without this, a disabled button would show no tooltip, and the tooltip is what
                // explains what the button will do once it is enabled.
                ToolTipService.SetShowOnDisabled(_clearAccounts, true);
                _clearAccounts.Click += delegate { RemoveStoppedAccounts(); };
                DockPanel.SetDock(_clearAccounts, Dock.Right);
                accountTools.Children.Add(_clearAccounts);

                _minimizeMt = new Button
                {
                    Content = "表示中の MT4/5 をすべて最小化", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(12, 0, 0, 0),
                    Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Foreground = InkBrush,
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top, IsEnabled = false, Opacity = 0.45,
                    ToolTip = "このPCで動いている MT4/5 のうち、最小化していない画面をすべて最小化します。EA は止まりません。\n"
                            + "MT4/5 は最小化していないと PC の負担（CPU・メモリ）が大きくなります。",
                };
                ToolTipService.SetShowOnDisabled(_minimizeMt, true);
                _minimizeMt.Click += delegate
                {
                    // A null login asks for every visible MT4/5 window instead of just one
                    // account's.
                    MinimizeMtFromUi(null);
                };
                DockPanel.SetDock(_minimizeMt, Dock.Right);
                accountTools.Children.Add(_minimizeMt);

                accountTools.Children.Add(new TextBlock
                {
                    Foreground = MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    Text = "マスター・スレーブとも、行をダブルクリックすると、その口座に自分で決めた名前（例：XM デモ）を付けられます"
                         + "（Discord のポジションの通知にも入ります）。止まっている口座は、行を右クリックして1件ずつ外すこともできます。"
                         + "「画面」が「表示中」の MT4/5 は、行を右クリック →「この MT4/5 を最小化」か右のボタンで最小化できます"
                         + "（MT4/5 は最小化していないと PC の負担が大きくなります）。",
                });
                stack.Children.Add(accountTools);
            }

            // This must run after every AddDetailCol call so the current _detailView state reaches
            // all collected columns and the toggle caption.
            ApplyDetailView();
            // The bold system line is the last element in the stack.
            _sysLine = new TextBlock { Foreground = InkBrush, FontSize = 12.5, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 10, 0, 0) };
            stack.Children.Add(_sysLine);

            // The grids have their own scrolling disabled, so this outer scroller is what scrolls
            // the whole tab.
            return Scroller(stack);
        }

        /// <summary>詳しく表示 のときだけ出す列。</summary>
        private void AddDetailCol(DataGrid g, string header, string path)
        {
            // This relies on AddCol appending the new column at the end, so the last column is the
            // one just added.
            AddCol(g, header, path);
            // The column's visibility is not set here; it stays as created until ApplyDetailView
            // runs.
            _detailCols.Add(g.Columns[g.Columns.Count - 1]);
        }

        private void ApplyDetailView()
        {
            // Simple view collapses every registered detail column; the null check lets this run
            // before the toggle button has been created.
            foreach (DataGridColumn c in _detailCols) c.Visibility = _detailView ? Visibility.Visible : Visibility.Collapsed;
            if (_detailToggle != null) _detailToggle.Content = _detailView ? "◂ かんたん表示" : "詳しく表示 ▸";
        }

        /// <summary>
        /// The background comes from LevelBg for every level; only "ok", "warn" and "critical" get
        /// a coloured left band. Every other level gets a transparent band of the same BandWidth,
        /// so all rows keep the same cell offset under the shifted header.
        /// </summary>
        private static void StyleRow(DataGridRow row, AccountRow v)
        {
            row.Background = LevelBg[v.Level];
            bool coloured = v.Level == "ok" || v.Level == "warn" || v.Level == "critical";
            row.BorderBrush = coloured ? LevelBrush[v.Level] : Brushes.Transparent;
            row.BorderThickness = new Thickness(BandWidth, 0, 0, 0);
        }

        //──────────────────────────────────────────────────────────── 行へのふるまい（削除・改名）

        private static void AlignHeaderToBand(DataGrid g)
        {
            // The header presenter exists only after the grid's template has been applied, so the
            // lookup waits for Loaded.
            g.Loaded += delegate(object s, RoutedEventArgs e)
            {
                System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter p = FindChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(g);
                if (p != null) p.Margin = new Thickness(BandWidth, 0, 0, 0);
            };
        }

        /// <summary>
        /// This is a depth-first search that checks each direct child before descending into it,
        /// returning the first match in that order. It returns null when o is null or when nothing
        /// matches.
        /// </summary>
        private static T FindChild<T>(DependencyObject o) where T : DependencyObject
        {
            if (o == null) return null;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++)
            {
                DependencyObject c = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
                T hit = c as T;
                if (hit != null) return hit;
                T deep = FindChild<T>(c);
                if (deep != null) return deep;
            }
            return null;
        }

        /// <summary>「緑・黄色・赤」だけだと色が見えない人がいるので、状態ごとに形も変える</summary>
        private static string LevelIcon(string level)
        {
            // Any level other than the three listed, including null, gets the hollow circle.
            switch (level) { case "ok": return "●"; case "warn": return "▲"; case "critical": return "✖"; default: return "○"; }
        }

        /// <summary>クリックされた場所から上に見て、どの DataGrid 行かを探す。列の上・空き地なら null（＝選択解除）。</summary>
        internal static DataGridRow RowAt(object originalSource)
        {
            // The walk climbs parent by parent until it finds a DataGridRow. It returns null at a
            // column header or the DataGrid itself, so clicks on headers or empty space resolve to
            // no row.
            DependencyObject d = originalSource as DependencyObject;
            while (d != null)
            {
                DataGridRow row = d as DataGridRow;
                if (row != null) return row;
                if (d is System.Windows.Controls.Primitives.DataGridColumnHeader || d is DataGrid) return null;
                // Visuals are climbed with VisualTreeHelper, while content elements such as text
                // runs use their logical Parent, because VisualTreeHelper.GetParent rejects
                // non-visual objects; any other object ends the walk.
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : d is FrameworkContentElement ? ((FrameworkContentElement)d).Parent : null;
            }
            return null;
        }

        /// <summary>行の上でのダブルクリックで、その口座に名前を付ける／右クリックで削除・MT4/5を最小化・名前を付ける（表の上段・下段の両方）</summary>
        private void AttachRowActions(DataGrid g)
        {
            g.MouseDoubleClick += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Only a left double-click on an account row opens the rename; header or
                // empty-space double-clicks find no row and do nothing.
                if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                DataGridRow row = RowAt(e.OriginalSource);
                AccountRow v = row != null ? row.Item as AccountRow : null;
                if (v != null) EditNickname(v);
            };
            // 右クリックするとその行を選択してからメニューを出す（MT4/5 の最小化が、どの行でも効くように）
            g.PreviewMouseRightButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                DataGridRow row = RowAt(e.OriginalSource);
                // Clearing the selection on an empty spot matters because the menu handler below
                // builds its items from the selected item.
                if (row != null) row.IsSelected = true;
                else g.UnselectAll();
            };
            // One menu is kept per grid and rebuilt from the current selection each time it opens.
            ContextMenu cm = new ContextMenu();
            g.ContextMenu = cm;
            g.ContextMenuOpening += delegate(object s, ContextMenuEventArgs e)
            {
                AccountRow v = g.SelectedItem as AccountRow;
                cm.Items.Clear();
                // With nothing selected, marking the event handled stops the menu from opening at
                // all, so an empty menu never appears.
                if (v == null) { e.Handled = true; return; }

                MenuItem rename = new MenuItem { Header = "この口座に名前を付ける…" };
                rename.Click += delegate { EditNickname(v); };
                cm.Items.Add(rename);

                MenuItem remove = new MenuItem
                {
                    Header = "この口座を監視から外す",
                    IsEnabled = v.CanRemove,
                    ToolTip = v.CanRemove ? "登録を消します。動いていれば数秒で自動的に戻るので、消えるのは止まっている口座だけです。"
                                          : "動いている口座は外せません（外しても数秒で自動的に戻ります）。",
                };
                ToolTipService.SetShowOnDisabled(remove, true);
                remove.Click += delegate
                {
                    // A null Magic is passed as "-", and IsMaster tells the monitor which
                    // registration list the account belongs to.
                    _mon.RemoveRegistered(v.Account, v.Magic ?? "-", v.IsMaster);
                    Toast("口座 " + v.Account + " を監視から外しました");
                    Refresh();
                };
                cm.Items.Add(remove);

                // Minimizing is offered only when ScreenShown is true. The disabled tooltip tells
                // "already minimized" apart from "not found" by comparing Screen with the text
                // FillScreen writes.
                MenuItem min = new MenuItem
                {
                    Header = "この MT4/5 を最小化",
                    IsEnabled = v.ScreenShown,
                    ToolTip = v.ScreenShown ? "この口座の MT4/5 の画面を最小化します（EA は止まりません）。"
                                            : (v.Screen == "最小化" ? "すでに最小化しています。" : "この口座の MT4/5 の画面がこのPCで見つかりません。"),
                };
                ToolTipService.SetShowOnDisabled(min, true);
                min.Click += delegate { MinimizeMtFromUi(v.Account); };
                cm.Items.Add(min);
            };
        }

        //──────────────────────────────────────────────────────────── 使い方・MT4/5 の画面

        /// <summary>使い方の画面を既定のブラウザで開く（開けなかったら、何をすべきかをトースト1行）</summary>
        private void OpenManual()
        {
            try
            {
                // UseShellExecute lets the shell open the URL with the default browser instead of
                // treating it as a program path.
                Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // On failure, the exception message and the URL are shown so the user can open the
                // page by hand.
                Toast("ブラウザを開けませんでした（" + ex.Message + "）。" + ManualUrl + " を開いてください");
            }
        }

        /// <summary>ボタン／右クリックの「最小化する」。login が空なら、最小化していない MT4/5 をすべて。</summary>
        private void MinimizeMtFromUi(string login)
        {
            // MinimizeMt returns the keys of the windows it acted on; an empty list gets an
            // immediate toast and no delay.
            List<string> keys = _mon.MinimizeMt(login);
            if (keys.Count == 0)
            {
                Toast("最小化していない MT4/5 は見つかりませんでした");
                Refresh();
                return;
            }
            // 最小化はすぐには反映されないことがあるので、少し待って、表示し直してから数える。
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            t.Tick += delegate
            {
                t.Stop();
                int n = 0;
                foreach (MtWindow w in _mon.RefreshMtWindows())
                    if (!w.Minimized && keys.Contains(w.Key)) n++;
                Toast(n == 0 ? "MT4/5 の画面を " + keys.Count + " 個 最小化しました（EA は止まりません）"
                             : "最小化できなかった MT4/5 が " + n + " 個あります（MT4/5 を「管理者として実行」している場合など。MT4/5 の画面で最小化してください）");
                Refresh();
            };
            t.Start();
        }

        private static void FillScreen(AccountRow r, List<MtWindow> wins, string login, PcView pc)
        {
            // Every field is first reset to dashes, so a row with no login, no window list or no
            // matching window shows dashes.
            r.Screen = "－";
            r.ScreenBrush = MutedBrush;
            r.ScreenShown = false;
            r.CpuText = "－";
            r.MemText = "－";
            if (string.IsNullOrEmpty(login) || wins == null) return;
            bool found = false, shown = false, haveProc = false;
            double cpu = 0;
            long mb = 0;
            // Tracking process IDs means each process is added only once even when it has several
            // windows for the same login. For example, two windows from pid 100 at 2.0% plus one
            // from pid 200 at 3.0% total 5.0%.
            HashSet<int> pids = new HashSet<int>();
            foreach (MtWindow w in wins)
            {
                if (w.Login != login) continue;
                found = true;
                // One unminimized window is enough to mark the account as shown, even if its other
                // windows are minimized.
                if (!w.Minimized) shown = true;
                // Without a PcView, windows are still matched for the screen state, but no CPU or
                // memory is added up.
                if (pc != null && pids.Add(w.Pid))
                {
                    ProcUse u;
                    if (pc.Procs.TryGetValue(w.Pid, out u))
                    {
                        haveProc = true;
                        cpu += u.Cpu;
                        mb += u.MB;
                    }
                }
            }
            // A login with no window in the list keeps the dashes set above.
            if (!found) return;
            r.Screen = shown ? "表示中" : "最小化";
            // A visible window uses the warning brush to draw the eye, since the tooltips say a
            // non-minimized MT4/5 adds load to the PC.
            r.ScreenBrush = shown ? WarnTextBrush : MutedBrush;
            r.ScreenShown = shown;
            if (haveProc)
            {
                // 口座1つに MT4/5 が複数出ていることがある → プロセスごとに1回ずつ合算する。
                r.CpuText = pc.CpuReady ? cpu.ToString("0.0") + "%" : "－";
                // Memory is shown whenever process data was found, with thousands separators, for
                // example 1234 becomes "1,234 MB"; CPU instead waits for pc.CpuReady.
                r.MemText = mb.ToString("#,0") + " MB";
            }
        }
    }
}
