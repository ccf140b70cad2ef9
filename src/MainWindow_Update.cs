/*
 * Turns one Snapshot of the monitored masters, slaves, PC and disks into what the main window
 * shows, and keeps the user's view settings in the config. BuildPairRows pairs master positions
 * with slave positions for the pair table. UpdateIntro, UpdateCard and AbnormalSummary build the
 * getting-started checklist, the status card and the one-line alert text. ApplyRows refreshes a
 * DataGrid in place where it can, so the selection and sort order survive each update. Font scale,
 * tab and window bounds go through _mon.UpdateConfig, and the card remembers its last colour key
 * (_cardKey) and content signature (_cardSig) so it only rebuilds when something changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CopyTradeMonitor
{
    /// <summary>メイン画面（WPF）</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works in two passes. The first pass walks each live master position and adds one row per
        /// slave, or a single row when the order is pending or no slave follows that master, and
        /// records each matched slave position in consumed. The second pass lists every slave
        /// position that no master position claimed. All rows for one master position share the
        /// same No. For example, position 1 copied on slave A but not on slave B gives two rows,
        /// both numbered "1".
        /// </summary>
        static List<PairRow> BuildPairRows(Snapshot s)
        {
            var rows = new List<PairRow>();
            var no = 0;
            // Filled by the first pass and read by the second, so a slave position already shown
            // beside its master is not listed again as an orphan.
            var consumed = new HashSet<ShmPosition>();
            foreach (var m in s.Shm)
            {
                // Positions of masters in any other state are skipped here, but their slaves'
                // positions still appear in the second pass as "マスター停止中".
                if (m.State != "ok" && m.State != "stale") continue;
                var slaves = new List<SlaveInfo>();
                // Both lookups are rebuilt for each master and keyed by the slave's info object,
                // so the close notes and waiting tickets are those of slaves attached to this
                // master only.
                var closed = new Dictionary<SlaveInfo, Dictionary<string, SlaveState.SlaveCloseNote>>();
                var waiting = new Dictionary<SlaveInfo, HashSet<string>>();
                foreach (var v in s.Slaves)
                {
                    // 監視は止めてあるが消えずに残っているスレーブ（Deinit）は数えない。
                    // プロセスが無い行が混じって「受けています」に見えていた
                    if (v.Info == null || v.Info.Deinit || v.Info.MasterAccount != m.Account) continue;
                    slaves.Add(v.Info);
                    closed[v.Info] = v.ClosedByMaster;
                    waiting[v.Info] = v.WaitingMaster;
                }
                foreach (var p in m.PosList)
                {
                    no++;
                    // The local function captures the current master m and position p, so every
                    // row starts muted, with the arrow and with this master's columns filled.
                    PairRow Row(int n) { var r = new PairRow { No = n.ToString(), Arrow = "→", StateBrush = MutedBrush }; FillMaster(r, m, p); return r; }
                    // 未約定（指値・逆指値）はスレーブの現在ポジションに行く時だけあり、
                    // EA の対応表にも入らない。「決済済み・見送り」判定に混ぜると誤通知になる
                    if (p.IsPending)
                    {
                        var pend = Row(no);
                        pend.Arrow = "";
                        pend.State = "待機注文";
                        pend.Note = "指値・逆指値はスレーブのポジション一覧に含まれません";
                        rows.Add(pend);
                        continue;
                    }
                    if (slaves.Count == 0)
                    {
                        // 置いていないスレーブは「見送った」ではない
                        var r0 = Row(no);
                        r0.Arrow = "";
                        r0.State = "スレーブなし";
                        rows.Add(r0);
                        continue;
                    }
                    // A linkable slave with several positions carrying the same master ticket
                    // yields one "コピー済み" row for each of them.
                    foreach (var si in slaves)
                    {
                        // symbol_map を見抜けないスレーブは、照合を間違えて「見送り」と書かれていた
                        if (!Linkable(si))
                        {
                            var rx = Row(no);
                            FillSlave(rx, si, null);
                            rx.State = "対応不明";
                            rows.Add(rx);
                            continue;
                        }
                        var matched = false;
                        foreach (var sp in si.Positions)
                        {
                            // Tickets are compared as strings. Slave positions whose MasterTicket
                            // is "0" never match here and are sorted out in the second pass.
                            if (sp.MasterTicket != p.Ticket) continue;
                            matched = true;
                            consumed.Add(sp);
                            var r = Row(no);
                            FillSlave(r, si, sp);
                            r.State = "コピー済み";
                            r.StateBrush = LevelBrush["ok"];
                            rows.Add(r);
                        }
                        if (!matched)
                        {
                            var r = Row(no);
                            FillSlave(r, si, null);
                            r.State = "未コピーまたは決済済み";
                            r.StateBrush = WarnTextBrush;
                            // Checked in priority order: a recorded close by the master comes
                            // first, then the set of tickets waiting for a better price, and only
                            // when neither applies does the generic "missed or closed" note stay.
                            if (closed.TryGetValue(si, out var notes) && notes != null && notes.TryGetValue(p.Ticket, out var note))
                            {
                                // 決済済みの行は見送りの行と区別できる
                                var cl = note.Close;
                                r.SSymbol = cl.Symbol;
                                r.SSide = cl.SideJp;
                                r.SLots = cl.Lots.ToString("0.00");
                                r.SPrice = cl.OpenPrice.ToString("0.#####");
                                r.StateBrush = MutedBrush;
                                // The note joins the close reason, the close time, and the
                                // open→close prices from the slave's own close record, plus the
                                // slave ticket.
                                r.Note = "決済済み（" + note.WhyJp
                                       + "）" + note.At.ToString("HH:mm:ss")
                                       + "\u3000" + ShmReader.Px(cl.OpenPrice)
                                       + "→" + ShmReader.Px(cl.ClosePrice) + "\u3000スレーブ #" + cl.Ticket;
                            }
                            else if (waiting.TryGetValue(si, out var wset) && wset != null && wset.Contains(p.Ticket))
                            {
                                r.State = "有利価格待ち";
                                r.StateBrush = MutedBrush;
                                r.Note = "有利価格を待っています（価格が届けばコピーします）";
                            }
                            else
                            {
                                r.Note = "見送り（フィルター・証拠金・銘柄なし）・コピー処理中、またはスレーブ側で決済済み（手動決済など）";
                            }
                            rows.Add(r);
                        }
                    }
                }
            }
            // マスター側 EA 停止（info が残っている）・マスター未接続でも、ポジションの行は出す
            foreach (var sl in s.Slaves)
            {
                var si = sl.Info;
                // Deinit slaves are skipped here just as in the first pass, so their positions
                // never produce rows.
                if (si == null || si.Deinit) continue;
                ShmView master = null;
                // Looks the master up by account. If several entries share one account, the last
                // one wins.
                foreach (var x in s.Shm) if (x.Account == si.MasterAccount) master = x;
                var linkable = Linkable(si);
                foreach (var sp in si.Positions)
                {
                    if (consumed.Contains(sp)) continue;
                    no++;
                    var r = new PairRow { No = no.ToString(), Arrow = "→", StateBrush = MutedBrush };
                    FillSlave(r, si, sp);
                    // The checks run in order, and the first that fits decides the label:
                    // unlinkable, master not visible, master not live, no mapping (ticket "0"),
                    // and otherwise the master ticket is gone.
                    if (!linkable)
                    {
                        // 照合できない対話なのに「対応表になし」と言うと、原因を取り違える
                        r.State = "対応不明";
                    }
                    else if (master == null)
                    {
                        r.State = "マスター未監視";
                        r.Note = "マスター " + si.MasterAccount + " の共有メモリが見えません";
                    }
                    else if (master.State != "ok" && master.State != "stale")
                    {
                        r.State = "マスター停止中";
                        r.StateBrush = WarnTextBrush;
                    }
                    else if (sp.MasterTicket == "0")
                    {
                        r.State = "対応表になし";
                        r.Note = "EAの対応表に載っていないポジション（手動発注など）";
                    }
                    else
                    {
                        r.State = "マスターは決済済み";
                        r.StateBrush = LevelBrush["critical"];
                        r.Note = "マスターのチケット " + sp.MasterTicket + " はもうありません。決済のコピー漏れか、決済処理中";
                    }
                    rows.Add(r);
                }
            }
            return rows;
        }

        /// <summary>導入の手順。Python 版 _refresh_intro。監視が動いている（マスターかスレーブを
        /// 一つでも見付けた）と①が終わる。②は通知先が決まると、③はテスト送信が成功すると終わる。
        /// 全部終わったら、保存しておいて次からは出さない（ui_intro_dismissed）</summary>
        void UpdateIntro(Snapshot s)
        {
            // Once the intro has been dismissed, the panel stays hidden and nothing else in the
            // snapshot is looked at.
            if (_mon.Config.ui_intro_dismissed) { _intro.Visibility = Visibility.Collapsed; return; }
            var watching = s.Shm.Count > 0 || s.Slaves.Count > 0;
            var hasChannel = s.HasDiscord;
            var tested = false;
            // Step ③ counts as done only when some notification whose title starts with "テスト送信"
            // decodes to state 1 through Notifier.ResultJp.
            foreach (var r in s.Notifications)
            {
                if (r.Title == null || !r.Title.StartsWith("テスト送信")) continue;
                Notifier.ResultJp(r.Result, out var st);
                if (st == 1) { tested = true; break; }
            }
            if (watching && hasChannel && tested)
            {
                // _introDone makes sure the dismissal is written to the config only once, even
                // though this method runs on every snapshot.
                if (!_introDone)
                {
                    _introDone = true;
                    _mon.UpdateConfig(c => c.ui_intro_dismissed = true);
                }
                _intro.Visibility = Visibility.Collapsed;
                return;
            }
            _intro.Visibility = Visibility.Visible;
            _introStep1.Text = watching
                ? "✓ ① MT4/5 で EA を動かす\u3000… マスター " + s.Shm.Count + "・スレーブ " + s.Slaves.Count + " を見つけました"
                : "○ ① MT4/5 で EA を動かす\u3000… まだ見つかりません。この監視ツールと同じ Windows ユーザーで MT4/5 を起動し、EA をチャートに乗せてください（数秒で自動的に見つかります）";
            _introStep1.Foreground = watching ? LevelBrush["ok"] : InkBrush;
            _introStep2.Text = hasChannel
                ? "✓ ② 通知先を決める\u3000… Discord 設定済み"
                : "○ ② 通知先を決める（任意）\u3000… 異常を Discord で受け取りたいときは設定してください。設定しなくても画面では見られます";
            _introStep2.Foreground = hasChannel ? LevelBrush["ok"] : InkBrush;
            _introToSettings.Visibility = hasChannel ? Visibility.Collapsed : Visibility.Visible;
            // 送ったけれども Discord が「届かない」を返した時は、赤で結果を出す
            var testNote = TestResultNow(out var testState);
            _introStep3.Text = tested ? "✓ ③ テスト送信\u3000… 済み"
                : testNote != null ? "○ ③ テスト送信\u3000… " + testNote
                : "○ ③ テスト送信\u3000… 通知先を決めたら、届くことを確かめてください";
            _introStep3.Foreground = tested ? LevelBrush["ok"] : testState == 2 ? LevelBrush["critical"] : InkBrush;
            // The test button shows only when a Discord channel is set and no successful test is
            // on record yet.
            _introTest.Visibility = s.HasDiscord && !tested ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>直近のテスト送信の結果を一行にする</summary>
        string TestResultNow(out int state)
        {
            // Returns null with state 0 when no test has been sent yet. A time prefix is added
            // only when the result decoded to a non-zero state.
            state = 0;
            var e = _lastTest;
            if (e == null) return null;
            var res = Notifier.ResultJp(e.NotifyText, out state);
            return state != 0 ? e.At.ToString("HH:mm:ss") + " " + res : res;
        }

        void ShowTestResult()
        {
            // _testResult may be null, for example before that part of the UI exists, so the
            // method returns early.
            if (_testResult == null) return;
            var netText = TestResultNow(out var netState);
            _testResult.Text = netText ?? "";
            // 届いた時は緑・届かなかった時は赤
            _testResult.Foreground = netState == 2 ? LevelBrush["critical"]
                : netState == 1 ? LevelBrush["ok"] : MutedBrush;
        }

        /// <summary>スレーブの識別（口座と magic）</summary>
        static string SlaveIdOf(SlaveView v)
        {
            // Prefers login and magic from the slave's info. Otherwise it parses the shared-memory
            // name.
            if (v.Info != null && v.Info.Login.Length > 0)
                return "口座 " + v.Info.Login + " magic " + v.Info.Magic;
            var name = v.Name ?? "";
            // For a name of the prefix followed by "12345_678", the prefix is dropped and every
            // underscore becomes " magic ", giving "口座 12345 magic 678".
            if (name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal))
                name = name.Substring(ShmDiscovery.SlavePrefix.Length);
            return "口座 " + name.Replace("_", " magic ");
        }

        /// <summary>画面左上と板に出す行（異常・応答なし・停止・注意のうちで一番重いもの）</summary>
        static string AbnormalSummary(Snapshot s)
        {
            // Messages are collected in a fixed order: masters, then slaves, CPU, memory and
            // disks. Acknowledged items are left out.
            var msgs = new List<string>();
            foreach (var m in s.Shm)
                if (!m.Acked && m.State != "ok" && m.State != "unknown")
                    msgs.Add("マスター（口座 " + m.Account + "）：" + (m.State == "stale" ? "応答なし" : "停止"));
            foreach (var sl in s.Slaves)
                if (!sl.Acked && (sl.Level == "warn" || sl.Level == "critical"))
                    msgs.Add("スレーブ（" + SlaveIdOf(sl) + "）：" + sl.StateJp);
            if (s.Pc != null && s.Pc.CpuHigh && !s.Pc.CpuAcked)
                msgs.Add("PC の CPU：直近 " + s.Pc.CpuMinutes + " 分の平均 " + s.Pc.CpuAvg.ToString("0") + "%");
            if (s.Pc != null && s.Pc.MemHigh && !s.Pc.MemAcked)
                msgs.Add("PC のメモリ：直近 " + s.Pc.MemMinutes + " 分の平均 " + s.Pc.MemAvg.ToString("0") + "%");
            if (s.Disks != null)
                foreach (var d in s.Disks)
                    if (d.Level > 0 && !d.Acked)
                        msgs.Add("ディスク " + d.Name + "：空き " + DiskWatch.Gb(d.FreeGb));
            // Returns the first collected message plus a count of the rest. Three messages give
            // the first one followed by "ほか 2 件". Nothing unacknowledged gives an empty string.
            if (msgs.Count == 0) return "";
            return msgs[0] + (msgs.Count > 1 ? "\u3000ほか " + (msgs.Count - 1) + " 件" : "");
        }

        /// <summary>表示の倍率を変えて（0.8〜1.6）、設定に保存する</summary>
        void SetFontScale(double scale)
        {
            // The value is rounded to one decimal and then clamped. For example, 1.73 becomes 1.7
            // and 0.7 becomes 0.8.
            scale = Math.Round(scale, 1);
            if (scale < 0.8) scale = 0.8;
            if (scale > 1.6) scale = 1.6;
            _fontScale = scale;
            if (Content is FrameworkElement root)
                root.LayoutTransform = Math.Abs(scale - 1.0) < 0.001 ? null : new ScaleTransform(scale, scale);
            // The label shows the percentage, so 1.2 reads "120%".
            _fontLabel.Text = (int)Math.Round(scale * 100) + "%";
            _mon.UpdateConfig(c => c.ui_font_scale = scale);
        }

        /// <summary>前回の表示（窓の大きさ・直近のタブ・文字の大きさ）を反映</summary>
        void RestoreUiPrefs()
        {
            var c = _mon.Config;
            _fontScale = c.ui_font_scale;
            // Only a scale other than 1.0 sets a transform, in the same way SetFontScale does.
            if (Content is FrameworkElement root && Math.Abs(_fontScale - 1.0) >= 0.001)
                root.LayoutTransform = new ScaleTransform(_fontScale, _fontScale);
            _fontLabel.Text = (int)Math.Round(_fontScale * 100) + "%";
            _detailView = c.ui_detail_view;
            ApplyDetailView();
            if (_tabs != null && c.ui_tab >= 0 && c.ui_tab < _tabs.Items.Count)
            {
                var item = _tabs.Items[c.ui_tab];
                // The copy-history and compare tabs are never reselected at startup, even if they
                // were the last tab used.
                if (item != _tabCopyHistory && item != _tabCompare) _tabs.SelectedIndex = c.ui_tab;
            }
            // 窓の大きさ。前回と同じ面が無くなっていたら（外部モニタを外した等）忘れる
            var w = (c.ui_window ?? "").Split(',');
            if (w.Length >= 4
                && double.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
                && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
                && double.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                && double.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
                && width >= MinWidth && height >= MinHeight)
            {
                var vl = SystemParameters.VirtualScreenLeft;
                var vt = SystemParameters.VirtualScreenTop;
                var vw = SystemParameters.VirtualScreenWidth;
                var vh = SystemParameters.VirtualScreenHeight;
                // Keeps the bounds only when at least 50 px of the window overlaps the virtual
                // screen sideways and the top edge lies between 10 px above the screen and 50 px
                // before its bottom. With a screen spanning 0–1920, left 1900 is rejected because
                // it is not below 1870.
                if (left + width > vl + 50 && left < vl + vw - 50 && top >= vt - 10 && top < vt + vh - 50)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                    Width = width;
                    Height = height;
                    if (w.Length >= 5 && w[4] == "1") WindowState = WindowState.Maximized;
                }
            }
        }

        void SaveWindowPrefs()
        {
            try
            {
                var maximized = WindowState == WindowState.Maximized;
                // When maximized or minimized, RestoreBounds is saved instead, so the normal-size
                // rectangle is kept and the maximized flag is stored separately.
                var b = maximized || WindowState == WindowState.Minimized
                    ? RestoreBounds : new Rect(Left, Top, Width, Height);
                // Too-small or undefined bounds are not saved, and the previous value is kept.
                if (b.Width < MinWidth || b.Height < MinHeight || double.IsNaN(b.Left)) return;
                var inv = CultureInfo.InvariantCulture;
                var val = b.Left.ToString("0", inv) + "," + b.Top.ToString("0", inv) + ","
                          + b.Width.ToString("0", inv) + "," + b.Height.ToString("0", inv)
                          + "," + (maximized ? "1" : "0");
                // The config is written only when the rounded text differs from what is stored.
                // Any exception is swallowed so that saving never disturbs the window.
                if (val != _mon.Config.ui_window) _mon.UpdateConfig(c => c.ui_window = val);
            }
            catch (Exception) { }
        }

        #region 表（行を作り直して選びを飛ばさない）

        /// <summary>行の数・並び・表示中の一覧のどれかが違えば作り直す。
        /// 作り直さない時は選びを保つ（中身だけ書き換える）</summary>
        internal static List<AccountRow> ApplyRows(DataGrid g, List<AccountRow> cur, List<AccountRow> fresh)
        {
            // A rebuild is needed when there is no current list, the counts differ, or the grid is
            // bound to some other list. Otherwise the RowKeys are compared index by index.
            bool rebuild = cur == null || cur.Count != fresh.Count
                           || !ReferenceEquals(g.ItemsSource, cur);
            if (!rebuild)
                for (var i = 0; i < cur.Count; i++)
                    if (cur[i].RowKey != fresh[i].RowKey) { rebuild = true; break; }
            // The sort descriptions are copied before ItemsSource is replaced, because replacing
            // the source clears them.
            var sorts = new List<SortDescription>(g.Items.SortDescriptions);
            if (rebuild)
            {
                // 並び替えの印は差し替えで消えるので取っておいて戻す
                var marks = new List<KeyValuePair<DataGridColumn, ListSortDirection?>>();
                foreach (var col in g.Columns)
                    marks.Add(new KeyValuePair<DataGridColumn, ListSortDirection?>(col, col.SortDirection));
                g.ItemsSource = fresh;
                if (sorts.Count > 0)
                {
                    foreach (var sd in sorts) g.Items.SortDescriptions.Add(sd);
                    foreach (var kv in marks)
                        if (kv.Key.SortDirection != kv.Value) kv.Key.SortDirection = kv.Value;
                }
                // The caller should keep the returned list, which is the one now bound, and pass
                // it as cur next time.
                return fresh;
            }
            // 並び替えの印が付いている列の値が変わったら、中身を書き換えた後で並びを当て直す
            // （見ているままにしていると、順が崩れても直らなかった）
            bool resortNeeded = false;
            for (var i = 0; i < cur.Count; i++)
            {
                // Only properties used by an active sort are compared, and comparison stops at the
                // first difference, since one is enough to force a re-sort.
                if (sorts.Count > 0 && !resortNeeded)
                    foreach (var sd in sorts)
                        if (!SameValue(cur[i], fresh[i], sd.PropertyName)) { resortNeeded = true; break; }
                // Copying values into the existing objects keeps the bound items, and with them
                // the selection and scroll position.
                cur[i].CopyFrom(fresh[i]);
                // バインディングで済まない見た目（行の背景色だけ）を合わせる
                if (g.ItemContainerGenerator.ContainerFromItem(cur[i]) is DataGridRow row)
                    StyleRow(row, cur[i]);
            }
            if (resortNeeded)
            {
                var view = CollectionViewSource.GetDefaultView(g.ItemsSource);
                if (view != null) view.Refresh(); else g.Items.Refresh();
            }
            return cur;
        }

        static bool SameValue(AccountRow a, AccountRow b, string prop)
        {
            // An unknown or null property name counts as equal, so it never triggers a re-sort.
            // Values are compared with object.Equals.
            var pi = typeof(AccountRow).GetProperty(prop ?? "");
            if (pi == null) return true;
            return Equals(pi.GetValue(a, null), pi.GetValue(b, null));
        }

        /// <summary>行の装飾（四角ではなく文字にも色——LevelIcon の文字）。
        /// Python 版 _fill_account_row</summary>
        void FinishRow(AccountRow r)
        {
            var lv = r.Level ?? "unknown";
            // Levels other than ok, warn and critical fall back to the muted brush. Warn first
            // takes its level brush and is then replaced by the text-friendly warn brush.
            r.StateBrush = (lv == "ok" || lv == "warn" || lv == "critical") ? LevelBrush[lv] : MutedBrush;
            if (lv == "warn") r.StateBrush = WarnTextBrush;
            r.StateJp = LevelIcon(lv) + " " + (r.StateJp ?? "");
        }

        /// <summary>異常の板。一行なら一行の色で、いくつかならそれぞれの色で書く</summary>
        void UpdateCard(Snapshot s, string level, bool canClear, List<AccountRow> mrows, List<AccountRow> rows)
        {
            // "paused" is drawn with the "unknown" colours, while the heading text still uses
            // LevelText("paused").
            var key = level == "paused" ? "unknown" : level;
            var accent = key == "ok" ? LevelBrush["ok"] : key == "warn" ? WarnTextBrush
                : key == "critical" ? LevelBrush["critical"] : MutedBrush;
            // The background and border change only when the colour key changes. The heading, time
            // and sub-line are rewritten on every call.
            if (key != _cardKey)
            {
                _cardKey = key;
                _card.Background = key == "ok" ? CardBgOk : key == "warn" ? CardBgWarn
                    : key == "critical" ? CardBgCrit : Brushes.White;
                _card.BorderBrush = key == "ok" ? CardLineOk : key == "warn" ? CardLineWarn
                    : key == "critical" ? CardLineCrit : LineBrush;
            }
            _cardHead.Text = LevelIcon(key) + " " + LevelText(level);
            _cardHead.Foreground = accent;
            _cardTime.Text = "最終確認 " + s.Now.ToString("HH:mm:ss");
            var nOk = 0; int nWarn = 0, nCrit = 0;
            foreach (var r in rows)
            {
                if (r.Level == "ok") nOk++;
                else if (r.Level == "warn") nWarn++;
                else if (r.Level == "critical") nCrit++;
            }
            if (level == "paused") _cardSub.Text = "監視を止めています。左上の「監視」をクリックすると再開します。";
            else if (mrows.Count == 0 && rows.Count == 0)
                _cardSub.Text = "動いているマスターEA・スレーブEAを探しています。MT4/5 で EA が動いていれば、数秒で自動的に見つかります。";
            else _cardSub.Text = "マスター " + mrows.Count + " ／ スレーブ " + rows.Count + "（正常 " + nOk + "・注意 " + nWarn + "・異常 " + nCrit + "）";
            // 本文（先に文字を決めてから、変わった時だけ中身を作り直す）
            var items = new List<string[]>();
            var colors = new List<Brush>();
            foreach (var r in mrows)
                if (r.Level == "warn" || r.Level == "critical")
                {
                    items.Add(new[] { "マスター " + Who(r.Master, r.Nick) + "：" + r.StateJp, r.Hint ?? "" });
                    colors.Add(r.StateBrush);
                }
            foreach (var r in rows)
                if (r.Level == "warn" || r.Level == "critical")
                {
                    items.Add(new[] { "スレーブ " + Who(r.Slave, r.Nick) + (string.IsNullOrEmpty(r.Magic) || r.Magic == "-" ? "" : "／magic " + r.Magic) + "：" + r.StateJp
                                      + (string.IsNullOrEmpty(r.Note) ? "" : "\u3000" + r.Note), r.Hint ?? "" });
                    colors.Add(r.StateBrush);
                }
            MonEvent recent = null;
            // Takes the first non-Info entry in s.Events. It is used only when it is newer than
            // the last acknowledgement, is not Ok, and no master or slave row is already flagged.
            foreach (var e in s.Events) if (e.Level != Level.Info) { recent = e; break; }
            if (recent != null && recent.At > s.AckAt && recent.Level != Level.Ok && items.Count == 0)
            {
                items.Add(new[] { recent.AtText + " " + recent.Title + (string.IsNullOrEmpty(recent.Text) ? "" : "\u3000" + recent.Text), recent.Advice });
                colors.Add(recent.Level == Level.Warn ? WarnTextBrush : LevelBrush[LevelKey(recent.Level)]);
            }
            // The signature joins every item's text, hint and brush with control-character
            // separators, so the item list is rebuilt only when something visible changed.
            var sig = new StringBuilder();
            for (var i = 0; i < items.Count; i++) sig.Append(items[i][0]).Append('\u0001').Append(items[i][1]).Append('\u0001')
                .Append(colors[i].ToString()).Append('\u0002');
            // When nothing is flagged and the latest non-Info event is an unacknowledged Ok, a
            // muted "元に戻りました" line is shown instead.
            var recentOk = items.Count == 0 && recent != null && recent.At > s.AckAt && recent.Level == Level.Ok;
            if (recentOk) sig.Append("ok:").Append(recent.AtText).Append(recent.Title);
            // Button visibility is updated before the signature check, so it follows canClear even
            // when the items are unchanged.
            _cardBtns.Visibility = items.Count > 0 || canClear ? Visibility.Visible : Visibility.Collapsed;
            if (sig.ToString() == _cardSig) return;
            _cardSig = sig.ToString();
            _cardItems.Children.Clear();
            var shown = 0;
            const int MaxShow = 4;
            for (var i = 0; i < items.Count; i++)
            {
                // At most four items are shown, each followed by its hint. Six items show four
                // entries and then "…ほか 2 件".
                if (shown == MaxShow)
                {
                    _cardItems.Children.Add(new TextBlock
                    {
                        Text = "…ほか " + (items.Count - shown) + " 件（下の表と「通知」タブ）",
                        Foreground = MutedBrush, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0)
                    });
                    break;
                }
                _cardItems.Children.Add(new TextBlock
                {
                    Text = items[i][0], Foreground = colors[i], FontSize = 13, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
                });
                if (items[i][1].Length > 0)
                    _cardItems.Children.Add(new TextBlock
                    {
                        Text = "→ " + items[i][1], Foreground = InkBrush, FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 1, 0, 0)
                    });
                shown++;
            }
            if (recentOk)
                _cardItems.Children.Add(new TextBlock
                {
                    Text = recent.AtText + " " + recent.Title + "（元に戻りました）",
                    Foreground = MutedBrush, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0)
                });
            _cardItems.Visibility = _cardItems.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region 異常の丸（自分で描く）

        /// <summary>丸（Python 版 _icon_image）。32×32</summary>
        static System.Drawing.Bitmap MakeIcon(string level)
        {
            // level must be one of the four keys, or the dictionary indexer throws.
            var color = new Dictionary<string, System.Drawing.Color>
            {
                { "ok", System.Drawing.Color.FromArgb(22, 163, 74) }, { "warn", System.Drawing.Color.FromArgb(245, 158, 11) },
                { "critical", System.Drawing.Color.FromArgb(220, 38, 38) }, { "unknown", System.Drawing.Color.FromArgb(156, 163, 175) }
            };
            const int size = 32;
            var bmp = new System.Drawing.Bitmap(size, size);
            using (var gr = System.Drawing.Graphics.FromImage(bmp))
            {
                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gr.Clear(System.Drawing.Color.Transparent);
                // A coloured disc inset 2 px fills the 32×32 image, and a mostly opaque white 12
                // px dot sits at its centre (10 to 22).
                using (var bg = new System.Drawing.SolidBrush(color[level]))
                    gr.FillEllipse(bg, 2, 2, size - 4, size - 4);
                using (var c = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230, 255, 255, 255)))
                    gr.FillEllipse(c, 10, 10, 12, 12);
            }
            return bmp;
        }

        static ImageSource ToImageSource(System.Drawing.Bitmap bmp)
        {
            // GetHbitmap creates a GDI handle that the caller owns. The finally block frees it
            // even when the conversion throws.
            var h = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    h, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally { DeleteObject(h); }
        }

        #endregion

        #region タスクトレイ

        void SetupTray()
        {
            // The NotifyIcon is shown at once with AppTitle as its tooltip. Its icon is set by the
            // UpdateTray call at the end.
            _tray = new Forms.NotifyIcon { Text = AppTitle, Visible = true };
            var menu = new Forms.ContextMenuStrip();
            var mi = menu.Items.Add("画面を開く");
            mi.Font = new System.Drawing.Font(mi.Font, System.Drawing.FontStyle.Bold);
            mi.Click += (s, e) => ShowFromTray();
            menu.Items.Add("監視を終了").Click += (s, e) => ConfirmQuit();
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (s, e) => ShowFromTray();
            // A left click, a double-click and the bold first menu item all bring the window back.
            // A right click opens the menu.
            _tray.MouseClick += (s, e) => { if (e.Button == Forms.MouseButtons.Left) ShowFromTray(); };
            UpdateTray("unknown");
        }

        /// <summary>
        /// Passes an empty string as the second argument of the two-argument UpdateTray.
        /// </summary>
        void UpdateTray(string level) { UpdateTray(level, ""); }

        #endregion
    }
}
