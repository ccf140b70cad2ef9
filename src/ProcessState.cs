/*
 * Watches the total MT4/5 process count against a baseline learned from samples, and the baseline
 * rises with any increase. A drop must last Hold seconds before it raises one Critical event. A
 * return to the baseline or above gives one Ok event. Rebase lets an acknowledged drop become the
 * new normal.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    // 起動時の本数を基準に、本数の急減を見張る。
    // 台数は環境ごとに違うので起動時に学習する（想定台数を手入力させない）。
    public class ProcessState
    {
        /// <summary>
        /// Seconds a drop must persist. It is measured between samples, so the Critical comes on
        /// the first sample at least this long after the drop was first seen.
        /// </summary>
        public int Hold = 10;
        public int? Baseline;
        public int Count;
        public bool Alerted;
        public Dictionary<string, int> Detail = new Dictionary<string, int>();
        DateTime? _lowSince;

        public void Rebase()
        {
            if (!Alerted) return;      // 異常中でなければ何もしない
            Baseline = Count;          // 確認後は「もともと少ない」台数でベースを取り直す
            Alerted = false;
            _lowSince = null;
        }

        public List<MonEvent> Sample(Dictionary<string, int> counts)
        {
            var now = DateTime.Now;
            int total = 0;
            foreach (var v in counts.Values) total += v;
            // Keeps the caller's dictionary itself, not a copy.
            Detail = counts; Count = total;
            var ev = new List<MonEvent>();

            if (Baseline == null || total > Baseline.Value)
            {
                // 初回、または増えたらベースを上げて平常に戻す
                Baseline = total;
                _lowSince = null;
                if (Alerted)
                {
                    Alerted = false;
                    ev.Add(MonEvent.Make(Level.Ok, "proc-recover", "MT4/5 が復帰しました", "MT4/5 の本数が " + total + " 本になりました。"));
                }
                return ev;
            }
            if (total < Baseline.Value)
            {
                if (_lowSince == null) _lowSince = now;
                // Example: with baseline 4, a sample of 3 starts the timer. A later sample of 3,
                // ten or more seconds on, raises Critical once, and further low samples stay
                // silent.
                if ((now - _lowSince.Value).TotalSeconds >= Hold && !Alerted)
                {
                    Alerted = true;
                    ev.Add(MonEvent.Make(Level.Critical, "proc-down", "MT4/5 が終了しました",
                        "起動時 " + Baseline.Value + " 本あった MT4/5 が " + total + " 本になっています。MT4/5 が落ちたか、閉じられました。"));
                }
            }
            else
            {
                _lowSince = null;
                if (Alerted)
                {
                    Alerted = false;
                    ev.Add(MonEvent.Make(Level.Ok, "proc-recover", "MT4/5 が復帰しました", "MT4/5 の本数が " + total + " 本に戻りました。"));
                }
            }
            return ev;
        }
    }
}
