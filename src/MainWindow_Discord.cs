/*
 * Builds part of the main window's interface in code. Small static factories make styled text
 * blocks, text boxes, buttons, equal-width column grids and card-like groups, and
 * BuildDiscordSettingsTab puts them together into the notification settings tab. Along the way it
 * stores many controls in fields of the partial class, so other code can read and fill their
 * values. BuildThresholds either creates the primary threshold inputs and stores them in fields,
 * or builds a mirror copy kept in sync with those fields. The mirror copy needs the primary build
 * to run first, because Mirror reads the fields. Two account-maintenance methods drop
 * registrations through _mon, reset the account boxes, show a toast and call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds a sortable "level" column whose cells are rounded badges. The badge background
        /// comes from Level through LevelBrushConverter and the text from LevelJp. SortMemberPath
        /// makes the column sort by the Level property, because a template column has no binding of
        /// its own to sort on.
        /// </summary>
        private static void AddLevelBadgeCol(DataGrid g)
        {
            var col = new DataGridTemplateColumn { Header = "レベル", Width = DataGridLength.Auto, SortMemberPath = "Level" };
            var border = new FrameworkElementFactory(typeof(Border));
            // A radius of 999 is far larger than any badge height, so both ends are always fully
            // rounded into a pill shape.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
            border.SetValue(Border.PaddingProperty, new Thickness(9, 2, 9, 2));
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 3, 6, 3));
            border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            border.SetBinding(Border.BackgroundProperty, new Binding("Level") { Converter = new LevelBrushConverter() });
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding("LevelJp"));
            tb.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            tb.SetValue(TextBlock.FontSizeProperty, 11.5);
            tb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            border.AppendChild(tb);
            // The factory tree serves as a template, so each row gets its own Border and TextBlock
            // instance bound to that row's item.
            col.CellTemplate = new DataTemplate { VisualTree = border };
            g.Columns.Add(col);
        }

        /// <summary>
        /// Convenience overload for a card with nothing beside its title.
        /// </summary>
        private static Border Group(string title, UIElement body) { return Group(title, body, null); }

        /// <summary>
        /// Builds a card: a horizontal title bar holding the title and, if given, the extra element
        /// to its right, with the body stacked below. All of it is wrapped in a bordered, rounded
        /// Border that uses the shared CardBrush and LineBrush. The 12-unit bottom margin spaces
        /// out cards stacked in the same panel.
        /// </summary>
        private static Border Group(string title, UIElement body, UIElement beside)
        {
            var sp = new StackPanel();
            var t = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            var titleBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            titleBar.Children.Add(t);
            if (beside != null) titleBar.Children.Add(beside);
            sp.Children.Add(titleBar);
            sp.Children.Add(body);
            return new Border
            {
                Background = CardBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 12), Child = sp
            };
        }

        // 止まっていると見なした口座を監視から外す（動いていれば数秒で自動的に戻る）
        private void RemoveStoppedAccounts()
        {
            // Works on a copy of _stoppedRows, so the loop and the count in the toast refer to the
            // same fixed set of rows.
            var list = new List<AccountRow>(_stoppedRows);
            // With nothing to remove, the method returns before any toast or refresh.
            if (list.Count == 0) return;
            // A row with no magic value is passed as "-".
            foreach (var r in list) _mon.RemoveRegistered(r.Account, r.Magic ?? "-", r.IsMaster);
            // Reloads the account text boxes once, after every removal is done, so they show only
            // what is still registered.
            LoadAccountBoxes();
            Toast($"止まっている口座 {list.Count} 件を監視から外しました");
            Refresh();
        }

        // 覚えている口座をすべて忘れる（動いているものは自動発見で数秒後に戻る）
        private void ClearRegisteredAll()
        {
            // The monitor's registrations are cleared first. The boxes and the loaded markers for
            // both masters and slaves are then emptied together, so the screen does not keep
            // showing forgotten accounts.
            _mon.ClearRegisteredAll();
            Fill(_accountBoxes, new List<string>());
            _accountsLoaded = "";
            Fill(_slaveBoxes, new List<string>());
            _slavesLoaded = "";
            Toast("覚えている口座をすべて消しました（動いているものは数秒で自動的に戻ります）");
            Refresh();
        }

        private static TextBlock SectionTitle(string s)
        {
            return new TextBlock { Text = s, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = InkBrush, Margin = new Thickness(2, 6, 0, 8) };
        }
        private static TextBlock Label(string s)
        {
            return new TextBlock { Text = s, Foreground = MutedBrush, FontSize = 12, Margin = new Thickness(0, 6, 0, 3) };
        }
        private static TextBlock Hint(string s)
        {
            return new TextBlock { Text = s, Foreground = MutedBrush, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        }
        private static TextBox Tb()
        {
            // Common text-box look shared by every input on the settings tabs; callers adjust
            // width and margin afterwards where needed.
            return new TextBox { Padding = new Thickness(6, 5, 6, 5), BorderBrush = Br("#D1D5DB") };
        }

        // 横に何列も並べたいとき（数値の入力欄などを幅で並べる）
        private static Grid Cols(params UIElement[] items)
        {
            // Lays the items side by side in equal star-width columns. Each item's margin is
            // replaced: 7 on the sides that face a neighbour, 0 on the outer edges. With three
            // items this gives (0,0,7,0), (7,0,7,0) and (7,0,0,0); a single item gets no margin.
            // Callers pad with empty StackPanels so one field takes only half or a third of the
            // width.
            var g = new Grid();
            for (int i = 0; i < items.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Overwrites any margin set earlier on a FrameworkElement item; items that are not
                // FrameworkElements keep their own margins.
                if (items[i] is FrameworkElement fe) fe.Margin = new Thickness(i == 0 ? 0 : 7, 0, i == items.Length - 1 ? 0 : 7, 0);
                Grid.SetColumn(items[i], i);
                g.Children.Add(items[i]);
            }
            return g;
        }
        private static StackPanel Field(string label, UIElement input)
        {
            // Label above the input, using the shared Label style.
            return new StackPanel { Children = { Label(label), input } };
        }
        private static Button Btn(string text, bool primary)
        {
            // A primary button is filled with HeaderBrush and has white text; otherwise it is
            // white with a grey border. The default margin leaves space above and to the right,
            // and some callers override it.
            return new Button
            {
                Content = text, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 10, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = primary ? HeaderBrush : Brushes.White,
                Foreground = primary ? Brushes.White : InkBrush,
                BorderBrush = primary ? HeaderBrush : Br("#D1D5DB")
            };
        }

        // 設定タブの内側（横はほどほどに収め、行ごとの意味が取りやすいように）
        private static StackPanel SettingsPanel()
        {
            // Caps the width at 980 and aligns the panel left, so wide windows do not stretch the
            // rows.
            return new StackPanel { Margin = new Thickness(4, 2, 4, 8), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>
        /// Builds the Discord notification tab and stores its inputs in fields. Input values are
        /// not set here. The tab ends with the manual target boxes and the primary threshold
        /// controls, and is returned wrapped by WithSaveBar.
        /// </summary>
        private UIElement BuildDiscordSettingsTab()
        {
            var panel = SettingsPanel();

            // 通知の ON／OFF（押すたびに保存し、直ちに切り替わる）
            _discordToggleText = new TextBlock { Text = "ON", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12 };
            // The pill starts as ON with the "ok" brush; ShowDiscordToggle is what updates it
            // after each click.
            _discordTogglePill = new Border { Background = LevelBrush["ok"], CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 2, 12, 2), Child = _discordToggleText, VerticalAlignment = VerticalAlignment.Center };
            var discordBody = new StackPanel { Orientation = Orientation.Horizontal };
            discordBody.Children.Add(new TextBlock { Text = "Discord に通知する", Foreground = InkBrush, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            discordBody.Children.Add(_discordTogglePill);
            _discordToggle = new Button { Content = discordBody, Padding = new Thickness(12, 6, 12, 6), Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left };
            // The click stores the flipped discord_enabled value through _mon before
            // ShowDiscordToggle and Refresh run, so both run after the new state is in place.
            _discordToggle.Click += (s, e) => { _mon.SetDiscordEnabled(!_mon.Config.discord_enabled); ShowDiscordToggle(); Refresh(); };
            var notifyBody = new StackPanel();
            notifyBody.Children.Add(_discordToggle);
            // Created empty and kept in a field so its text can be set later.
            _discordToggleHint = Hint("");
            notifyBody.Children.Add(_discordToggleHint);
            panel.Children.Add(Group("通知する／しない", notifyBody));

            panel.Children.Add(SectionTitle("Discord に知らせる（3ステップ）"));
            {
                var d = new StackPanel();
                d.Children.Add(Step("1", "Discord でウェブフックを作る"));
                d.Children.Add(Hint("Discord のサーバー設定 → 連携サービス → ウェブフック → 新しいウェブフック → 「ウェブフックURLをコピー」。\n知らせたいチャンネルを選んでおきます（自分だけのサーバーとチャンネルを作ると気兼ねなく使えます）。"));
                d.Children.Add(Step("2", "コピーした URL をここに貼る"));
                _discord = Tb();
                _discord.Margin = new Thickness(0, 4, 0, 0);
                d.Children.Add(_discord);
                d.Children.Add(Step("3", "テスト送信で届くことを確かめる"));
                var tbtn = Btn("Discord にテスト送信", false);
                tbtn.Margin = new Thickness(0, 6, 8, 0);
                _testResult = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 6, 0, 0) };
                // The test is only sent if SaveSettings returns true, so it uses the settings now
                // on screen. On false, nothing is sent and the previous result stays shown. The
                // outcome is kept in _lastTest before ShowTestResult is called.
                tbtn.Click += (s, e) => { if (SaveSettings()) { _lastTest = _mon.TestNotify("discord"); ShowTestResult(); } };
                var row = new DockPanel();
                // The button docks left and the result text, added last, fills the rest of the
                // row, so long messages wrap beside the button.
                DockPanel.SetDock(tbtn, Dock.Left);
                row.Children.Add(tbtn);
                row.Children.Add(_testResult);
                d.Children.Add(row);
                d.Children.Add(Hint("テスト送信を押すと、いま画面にある設定を保存してから送ります。"));
                panel.Children.Add(Group("Discord", d));
            }

            var what = new StackPanel();
            _notifyAbnormal = new CheckBox { Content = "異常", Margin = new Thickness(0, 0, 0, 0) };
            what.Children.Add(_notifyAbnormal);
            what.Children.Add(Hint("MT4/5 や EA が止まった・コピーが遅れている・注文エラーなど、異常や注意が起きたときと、元に戻ったときに知らせます。監視ツールの開始・停止も知らせます。"));
            _notifyPos = new CheckBox { Content = "ポジションの取得", Margin = new Thickness(0, 10, 0, 0) };
            what.Children.Add(_notifyPos);
            what.Children.Add(Hint("マスターとスレーブのエントリー（新規）と決済を、1件ずつ知らせます。"));
            _notifySlaveWait = new CheckBox { Content = "有利価格待ち・コピー待機", Margin = new Thickness(0, 10, 0, 0) };
            what.Children.Add(_notifySlaveWait);
            what.Children.Add(Hint("スレーブが有利価格待ちなどで、コピーを待っているときに知らせます（設定どおりの動きです）。待つたびに出るので、多い日は何百件にもなることがあります。"));
            _notifySlaveSkip = new CheckBox { Content = "コピー見送り", Margin = new Thickness(0, 10, 0, 0) };
            what.Children.Add(_notifySlaveSkip);
            what.Children.Add(Hint("スレーブがフィルター（時間・スプレッド・証拠金・有効期限など）でコピーを見送ったときに、理由と一緒に知らせます。"));
            _notifySlaveHours = new CheckBox { Content = "タイムフィルター（稼働時間に入った・時間外）", Margin = new Thickness(0, 10, 0, 0) };
            what.Children.Add(_notifySlaveHours);
            what.Children.Add(Hint("スレーブのタイムフィルターで、稼働時間に入ったとき・時間外になったときに知らせます。"));
            // The minutes box sits on the same line as its checkbox, so the row reads as a
            // sentence with the number inside it.
            _notifyMtWin = new CheckBox { Content = "MT4/5 の画面が最小化されていない", VerticalAlignment = VerticalAlignment.Center };
            _mtWinMinutes = Tb();
            _mtWinMinutes.Width = 64;
            _mtWinMinutes.Margin = new Thickness(14, 0, 6, 0);
            _mtWinMinutes.HorizontalAlignment = HorizontalAlignment.Left;
            var mtLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            mtLine.Children.Add(_notifyMtWin);
            mtLine.Children.Add(_mtWinMinutes);
            mtLine.Children.Add(new TextBlock { Text = "分ごと", VerticalAlignment = VerticalAlignment.Center });
            what.Children.Add(mtLine);
            what.Children.Add(Hint("MT4/5 は最小化していないと PC の負担（CPU・メモリ）が大きくなります。最小化していない状態がこの時間続いたら知らせ、そのあとも最小化するまで同じ間隔で知らせます。このPCで動いている MT4/5 すべてが対象です（自動で最小化するには「その他の設定」）。"));
            _notifyPcCpu = new CheckBox { Content = "PC の CPU 使用率が", VerticalAlignment = VerticalAlignment.Center };
            _pcCpuPct = Tb();
            _pcCpuMinutes = Tb();
            // CPU and memory rows share PcRow, each with a percent box and a minutes box.
            what.Children.Add(PcRow(_notifyPcCpu, _pcCpuPct, _pcCpuMinutes));
            what.Children.Add(Hint("コピーが遅れる原因になります。この分数の平均で判断するので、MT4/5 の起動直後や Windows Update などで一時的に高くなる程度では知らせません。続いている間は 60 分ごとに知らせ、下がったら1回知らせます。使用率の高いもの（MT4/5 は口座ごと）を3つ添えます。"));
            _notifyPcMem = new CheckBox { Content = "PC のメモリ使用率が", VerticalAlignment = VerticalAlignment.Center };
            _pcMemPct = Tb();
            _pcMemMinutes = Tb();
            what.Children.Add(PcRow(_notifyPcMem, _pcMemPct, _pcMemMinutes));
            what.Children.Add(Hint("実メモリの「使用中」の割合です（タスクマネージャーの「メモリ」と同じ）。足りなくなると MT4/5 の動きが遅くなります。知らせ方は CPU と同じです。"));
            _notifyDisk = new CheckBox { Content = "ディスクの空きが", VerticalAlignment = VerticalAlignment.Center };
            // Two thresholds in GB: the first is for a warning, the second for an abnormal state.
            _diskWarn = Tb();
            _diskCrit = Tb();
            var diskLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            _diskWarn.Width = 56; _diskWarn.Margin = new Thickness(10, 0, 6, 0); _diskWarn.HorizontalAlignment = HorizontalAlignment.Left;
            _diskCrit.Width = 56; _diskCrit.Margin = new Thickness(6, 0, 6, 0); _diskCrit.HorizontalAlignment = HorizontalAlignment.Left;
            diskLine.Children.Add(_notifyDisk);
            diskLine.Children.Add(_diskWarn);
            diskLine.Children.Add(new TextBlock { Text = "GB を下回ったら注意・", VerticalAlignment = VerticalAlignment.Center });
            diskLine.Children.Add(_diskCrit);
            diskLine.Children.Add(new TextBlock { Text = "GB を下回ったら異常", VerticalAlignment = VerticalAlignment.Center });
            what.Children.Add(diskLine);
            what.Children.Add(Hint("Windows のドライブ（C:）と、MT4/5・この監視エージェントのあるドライブを 1 分ごとに見ます。空きが無くなると、MT4/5 がログや取引の記録を書けなくなり、止まることがあります。少ない状態が続いている間は、注意は 6 時間ごと・異常は 1 時間ごとに知らせ、空きが戻ったら1回知らせます。"));
            _notifyDailyAlive = new CheckBox { Content = "毎日", VerticalAlignment = VerticalAlignment.Center };
            // Time box for the daily "monitoring" message, placed between "every day" and the rest
            // of the sentence.
            _dailyAliveTime = Tb();
            _dailyAliveTime.Width = 64;
            _dailyAliveTime.Margin = new Thickness(10, 0, 6, 0);
            _dailyAliveTime.HorizontalAlignment = HorizontalAlignment.Left;
            var daLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            daLine.Children.Add(_notifyDailyAlive);
            daLine.Children.Add(_dailyAliveTime);
            daLine.Children.Add(new TextBlock { Text = "に「監視中です」を送る", VerticalAlignment = VerticalAlignment.Center });
            what.Children.Add(daLine);
            what.Children.Add(Hint("監視エージェントが動いていることを、1日1回知らせます（動いているマスター・スレーブの数を添えます）。届かない日は、VPS（PC）か監視エージェントが止まっています。止まっていると、ほかの通知も届きません。"));

            _repeat = Tb();
            _daily = Tb();
            _notifyInfo = new CheckBox();
            var diBox = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            {
                _discordInterval = Tb();
                // The empty StackPanel takes the second column, so the interval box uses only half
                // the width.
                diBox.Children.Add(Cols(Field("Discord へ送る最短の間隔（秒）", _discordInterval), new StackPanel()));
                _discordBatch = new CheckBox { Content = "待っている間に溜まった「情報」の通知を1通にまとめて送る", Margin = new Thickness(0, 10, 0, 0) };
                diBox.Children.Add(_discordBatch);
                diBox.Children.Add(Hint("Discord は送りすぎるとブロックされます（1つのチャンネルに毎分30通程度まで）。既定の 2.5 秒なら毎分 24 通以下に収まります。\n異常・注意・回復はまとめずに1通ずつ、情報より先に送ります。ブロック（429）されたときは指示された秒数だけ待って送り直します。"));
            }
            what.Children.Add(Fold("詳細設定（通常変更不要）", diBox));
            panel.Children.Add(Group("通知の内容", what));

            var names = new StackPanel();
            _autoFind = new CheckBox();
            _autoFindSlaves = new CheckBox();
            // Ten master boxes are created in five rows of two. Row i fills indices 2i and 2i+1,
            // and the labels are numbered from 1; for i = 2 that is indices 4 and 5, labelled 口座 5
            // and 口座 6. _accountBoxes must hold at least ten entries.
            for (int i = 0; i < 5; i++)
            {
                var a = Tb(); var b = Tb();
                _accountBoxes[i * 2] = a; _accountBoxes[i * 2 + 1] = b;
                names.Children.Add(Cols(Field($"口座 {i * 2 + 1}", a), Field($"口座 {i * 2 + 2}", b)));
            }
            // The same layout for the ten slave boxes in _slaveBoxes.
            for (int i = 0; i < 5; i++)
            {
                var a = Tb(); var b = Tb();
                _slaveBoxes[i * 2] = a; _slaveBoxes[i * 2 + 1] = b;
                names.Children.Add(Cols(Field($"スレーブ {i * 2 + 1}", a), Field($"スレーブ {i * 2 + 2}", b)));
            }
            // The group starts collapsed, and its reference is kept in a field so its Visibility
            // can be changed from elsewhere.
            _manualTargets = Group("自動発見に失敗したときの手入力", names);
            _manualTargets.Visibility = Visibility.Collapsed;
            panel.Children.Add(_manualTargets);
            // Built with mirror set to false, so this tab creates and owns the primary threshold
            // controls that the fields point to.
            panel.Children.Add(Fold("異常判定のしきい値（通常変更不要）", BuildThresholds(false)));
            return WithSaveBar(panel);
        }

        // 異常判定のしきい値
        private UIElement BuildThresholds(bool mirror)
        {
            // Builds the threshold inputs. With mirror false, the new controls are stored in the
            // threshold fields. With mirror true, each new control is linked to the matching field
            // control, so two tabs edit the same values; that requires the fields to have been
            // assigned by an earlier non-mirror call.
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(Hint("画面の表示と Discord 通知の両方に使います。"));

            var box = new StackPanel();
            var staleBox = Tb();
            var holdBox = Tb();
            var missBox = Tb();
            var behindBox = Tb();
            // The three shared timing fields share one row in equal thirds.
            box.Children.Add(Cols(Field("この秒数止まったら「応答なし」", staleBox), Field("「応答なし」がこの秒数続いたら通知", holdBox), Field("この秒数見つからなければ「停止」", missBox)));
            box.Children.Add(Hint("マスターの「応答なし」は「注意」、スレーブの「応答なし」は「異常」として知らせます。マスターが止まっている間は、スレーブが自動でコピーを止めて待つので安全ですが、スレーブが止まると、その口座はマスターの決済についていけなくなるためです。「停止」（MT4/5 の終了や、EA が外されたときなど）はどちらも「異常」です。\nMT4 は時刻が約1秒遅れて見えるので、その分を自動で足して判定します。\nマスターが一度に多くのポジションを新規・決済した直後は、スレーブがそれを1件ずつ処理する間、書き込みが止まります。そのときはスレーブの「応答なし」の通知を「件数×0.5秒」（最大60秒）長く待ちます（画面の表示はすぐ「応答なし」になります）。"));
            panel.Children.Add(Group("マスターとスレーブの判定（共通）", box));

            var sbox = new StackPanel();
            // Two empty panels keep the single field at a third of the width, lined up with the
            // row above.
            sbox.Children.Add(Cols(Field("コピーが足りない状態がこの秒数続いたら「コピー遅れ」", behindBox), new StackPanel(), new StackPanel()));
            var warnBehind = new CheckBox { Content = "「コピー遅れ」を注意にする（コピーされていないマスターのポジションが残ったとき。見送りと分かっているものは数えません）", Margin = new Thickness(0, 10, 0, 0) };
            sbox.Children.Add(warnBehind);
            var warnHours = new CheckBox { Content = "タイムフィルターで休んでいる時間を「注意」にする（外すと正常として扱い、通知もしません）", Margin = new Thickness(0, 4, 0, 0) };
            sbox.Children.Add(warnHours);
            panel.Children.Add(Group("スレーブの判定", sbox));

            if (!mirror)
            {
                // Only the primary build assigns fields, so a later mirror build cannot replace
                // the controls other code reads.
                _stale = staleBox; _staleHold = holdBox; _missingHold = missBox;
                _slaveBehind = behindBox; _slaveWarnBehind = warnBehind; _slaveWarnHours = warnHours;
                _slaveStale = Tb(); _slaveMissing = Tb(); _slaveLoss = Tb();
            }
            else
            {
                // 値とチェックを元の欄と一本につなぐ（_mirroring で再入を防ぐ）
                Mirror(_stale, staleBox); Mirror(_staleHold, holdBox); Mirror(_missingHold, missBox);
                // The checkbox overload of Mirror keeps the two warning checkboxes in step the
                // same way.
                Mirror(_slaveBehind, behindBox); Mirror(_slaveWarnBehind, warnBehind); Mirror(_slaveWarnHours, warnHours);
            }
            return panel;
        }

        /// <summary>
        /// Copies a's text into b once, then keeps the pair equal in both directions. The
        /// _mirroring flag stops the echo: typing "30" in b sets a.Text, a's handler sees
        /// _mirroring and returns, and the flag is cleared. The equality check also skips updates
        /// when the texts already match. The handlers stay attached for the life of both boxes.
        /// </summary>
        private void Mirror(TextBox a, TextBox b)
        {
            b.Text = a.Text;
            a.TextChanged += (s, e) => { if (_mirroring || b.Text == a.Text) return; _mirroring = true; b.Text = a.Text; _mirroring = false; };
            b.TextChanged += (s, e) => { if (_mirroring || a.Text == b.Text) return; _mirroring = true; a.Text = b.Text; _mirroring = false; };
        }
        /// <summary>
        /// Same two-way link for checkboxes. Both Checked and Unchecked are hooked on each side, so
        /// ticking or unticking either box updates the other. The shared _mirroring flag blocks the
        /// echo back.
        /// </summary>
        private void Mirror(CheckBox a, CheckBox b)
        {
            b.IsChecked = a.IsChecked;
            RoutedEventHandler ha = (s, e) => { if (_mirroring || b.IsChecked == a.IsChecked) return; _mirroring = true; b.IsChecked = a.IsChecked; _mirroring = false; };
            RoutedEventHandler hb = (s, e) => { if (_mirroring || a.IsChecked == b.IsChecked) return; _mirroring = true; a.IsChecked = b.IsChecked; _mirroring = false; };
            a.Checked += ha; a.Unchecked += ha; b.Checked += hb; b.Unchecked += hb;
        }

        /// <summary>
        /// Builds a row that reads: checkbox, percent box, "% 以上の状態が", minutes box, "分続いた". The
        /// passed boxes have their width, margin and alignment set here, so callers do not style
        /// them.
        /// </summary>
        private static UIElement PcRow(CheckBox cb, TextBox pct, TextBox minutes)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            pct.Width = 56; pct.Margin = new Thickness(10, 0, 6, 0); pct.HorizontalAlignment = HorizontalAlignment.Left;
            minutes.Width = 56; minutes.Margin = new Thickness(6, 0, 6, 0); minutes.HorizontalAlignment = HorizontalAlignment.Left;
            sp.Children.Add(cb);
            sp.Children.Add(pct);
            sp.Children.Add(new TextBlock { Text = "% 以上の状態が", VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(minutes);
            sp.Children.Add(new TextBlock { Text = "分続いた", VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }
    }
}
