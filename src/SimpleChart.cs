/*
 * Draws a small bar, line or histogram chart in OnRender from public fields the caller fills in.
 * The caller then calls Set, which finds the longest series and requests a redraw. OnRender
 * records the plot rectangle, which the mouse-move handler passes through TipAt to turn the
 * pointer position into a point index and tooltip text. The vertical range covers every series and
 * always includes zero, so the zero axis is always inside the plot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>グラフの系列 1 本</summary>
        class ChartSeries
        {
            public string Name;
            public Brush Brush;
            /// <summary>
            /// Series may differ in length; the chart gets one slot for each point of the longest
            /// series.
            /// </summary>
            public double[] Y;
        }

        /// <summary>
        /// 「コピー履歴解析」のグラフ。WPF の描画だけで描く。
        /// Bars＝ゼロを挟んだ正負の棒（＋は緑・−は赤）、Lines＝累積の折れ線と凡例、Histogram＝区間ごとの件数。
        /// 題・単位・両端の目盛り・点ごとの説明（マウスを載せると出る）・下の注記。値を入れたら Set() で描き直す。
        /// </summary>
        class SimpleChart : FrameworkElement
        {
            public enum Kinds { Bars, Lines, Histogram }
            public Kinds Kind;
            public string Title = "", Unit = "";
            public List<ChartSeries> Series = new List<ChartSeries>();
            public string[] PointLabels, TipLabels;
            public string XLeft = "", XRight = "";
            public List<string> Notes = new List<string>();

            /// <summary>
            /// Pad is the side margin, Head the strip for the title, Foot the strip under the plot
            /// for x labels.
            /// </summary>
            const double Pad = 8, Head = 22, Foot = 18;
            /// <summary>
            /// Stored on each render; tooltips use the last rendered layout.
            /// </summary>
            Rect _plot;
            int _count;

            public SimpleChart()
            {
                MinHeight = 160;
                ToolTipService.SetInitialShowDelay(this, 100);
                // The tooltip is replaced on every mouse move; null outside the plot removes it.
                MouseMove += delegate(object s, MouseEventArgs e) { ToolTip = TipAt(e.GetPosition(this).X); };
            }

            /// <summary>値を入れ終えたら呼ぶ（注記を足したあとにもう一度呼んでよい）</summary>
            public void Set()
            {
                _count = 0;
                // Series with a null Y are ignored; _count stays 0 when none has values, and
                // OnRender then shows the empty message.
                foreach (ChartSeries s in Series ?? new List<ChartSeries>()) if (s.Y != null) _count = Math.Max(_count, s.Y.Length);
                InvalidateVisual();
            }

            string TipAt(double x)
            {
                if (_count == 0 || x < _plot.Left || x > _plot.Right) return null;
                // Example: a 400 px plot with 10 points has 40 px slots, so x 95 px in gives index
                // 2. Min keeps x at the right edge from giving 10.
                int i = Math.Min(_count - 1, (int)((x - _plot.Left) / (_plot.Width / _count)));
                // A non-null TipLabels entry wins, then PointLabels, then "".
                string label = TipLabels != null && i < TipLabels.Length && TipLabels[i] != null ? TipLabels[i]
                             : PointLabels != null && i < PointLabels.Length ? PointLabels[i] : "";
                var vals = new List<string>();
                foreach (ChartSeries s in Series)
                    if (s.Y != null && i < s.Y.Length) vals.Add((Series.Count > 1 ? s.Name + " " : "") + Num(s.Y[i]) + " " + Unit);
                // Trim drops the leading line break when the label is empty.
                return (label + "\n" + string.Join("　", vals.ToArray())).Trim();
            }

            static string Num(double v) { return v.ToString("#,0.##", CultureInfo.CurrentCulture); }

            FormattedText Text(string s, double size, Brush b)
            {
                return new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, b,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
            }

            protected override void OnRender(DrawingContext dc)
            {
                double w = ActualWidth, h = ActualHeight;
                dc.DrawRectangle(CardBrush, new Pen(LineBrush, 1), new Rect(0, 0, w, h));
                dc.DrawText(Text(Title + (Unit.Length > 0 ? "（" + Unit + "）" : ""), 12, InkBrush), new Point(Pad, 4));
                var notes = Notes ?? new List<string>();
                // Each note takes 16 px at the bottom, which shrinks the plot area.
                double notesH = notes.Count * 16;
                for (int n = 0; n < notes.Count; n++) dc.DrawText(Text(notes[n], 11, MutedBrush), new Point(Pad, h - notesH + n * 16 - 2));
                // 40 px on the left hold the value labels, and Math.Max keeps the rectangle
                // positive on a tiny control.
                _plot = new Rect(Pad + 40, Head, Math.Max(1, w - Pad * 2 - 40), Math.Max(1, h - Head - Foot - notesH - 4));
                if (_count == 0)
                {
                    dc.DrawText(Text("データがありません", 12, MutedBrush), new Point(_plot.Left, _plot.Top + 4));
                    return;
                }

                // Starting at 0 keeps zero in range: values from 3 to 8 plot over 0..8.
                double min = 0, max = 0;
                foreach (ChartSeries s in Series)
                    if (s.Y != null) foreach (double v in s.Y) { min = Math.Min(min, v); max = Math.Max(max, v); }
                // If every value is 0, the range becomes 0..1, which avoids dividing by zero
                // below.
                if (max == min) max = min + 1;
                // Example: min −2, max 6, height 80 puts v = 0 at Bottom − 2/8 × 80 = Bottom − 20.
                Func<double, double> yOf = v => _plot.Bottom - (v - min) / (max - min) * _plot.Height;
                var axis = new Pen(LineBrush, 1);
                dc.DrawLine(axis, new Point(_plot.Left, yOf(0)), new Point(_plot.Right, yOf(0)));
                dc.DrawText(Text(Num(max), 10, MutedBrush), new Point(Pad, _plot.Top - 6));
                dc.DrawText(Text(Num(min), 10, MutedBrush), new Point(Pad, _plot.Bottom - 8));
                double step = _plot.Width / _count;

                if (Kind == Kinds.Lines)
                {
                    double lx = _plot.Left;
                    foreach (ChartSeries s in Series)
                    {
                        if (s.Y == null || s.Y.Length == 0) continue;
                        var pen = new Pen(s.Brush ?? InkBrush, 1.5);
                        // Points sit at slot centres. A one-value series draws no line but still
                        // gets its legend entry.
                        Point prev = new Point(_plot.Left + step / 2, yOf(s.Y[0]));
                        for (int i = 1; i < s.Y.Length; i++)
                        {
                            var p = new Point(_plot.Left + step * (i + 0.5), yOf(s.Y[i]));
                            dc.DrawLine(pen, prev, p);
                            prev = p;
                        }
                        // Legend swatches run left to right across the top, each advancing by its
                        // name's width plus 26 px.
                        dc.DrawRectangle(s.Brush ?? InkBrush, null, new Rect(lx, _plot.Top + 4, 10, 3));
                        FormattedText name = Text(s.Name, 11, InkBrush);
                        dc.DrawText(name, new Point(lx + 13, _plot.Top - 3));
                        lx += name.Width + 26;
                    }
                }
                else
                {
                    // Bars and histograms draw only the first series.
                    ChartSeries s = Series[0];
                    for (int i = 0; i < s.Y.Length; i++)
                    {
                        double v = s.Y[i];
                        // A series brush overrides the green and red sign colours.
                        Brush b = s.Brush ?? (v < 0 ? LevelBrush["critical"] : LevelBrush["ok"]);
                        double top = Math.Min(yOf(v), yOf(0)), bottom = Math.Max(yOf(v), yOf(0));
                        // Each bar is 80% of its slot with 10% gaps on each side. Non-zero values
                        // get at least 1 px of height; zero gets none.
                        dc.DrawRectangle(b, null, new Rect(_plot.Left + step * i + step * 0.1, top, Math.Max(1, step * 0.8), Math.Max(v == 0 ? 0 : 1, bottom - top)));
                        if (Kind == Kinds.Histogram && PointLabels != null && i < PointLabels.Length)
                        {
                            FormattedText t = Text(PointLabels[i], 10, MutedBrush);
                            // A label is drawn only when it fits in its slot plus 4 px, so
                            // neighbouring labels do not overlap.
                            if (t.Width < step + 4) dc.DrawText(t, new Point(_plot.Left + step * (i + 0.5) - t.Width / 2, _plot.Bottom + 2));
                        }
                    }
                }
                // Histograms label each bar, so the two end labels are drawn only for the other
                // kinds.
                if (Kind != Kinds.Histogram)
                {
                    dc.DrawText(Text(XLeft, 10, MutedBrush), new Point(_plot.Left, _plot.Bottom + 2));
                    FormattedText r = Text(XRight, 10, MutedBrush);
                    dc.DrawText(r, new Point(_plot.Right - r.Width, _plot.Bottom + 2));
                }
            }
        }
    }
}
