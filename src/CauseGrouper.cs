/*
 * Folds bursts of broker causes (BrokerCause) into single notifications per Kind. Add appends to
 * the group for its Kind under a lock shared with Flush. Flush is called with the current time and
 * removes groups whose first item is at least WindowSec old, or all groups when force is set.
 * Build then merges each group: it dedupes accounts, joins texts, codes and the largest retry into
 * the body through BrokerCause.SkipLine, and keys the event by Kind and sorted account labels.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CopyTradeMonitor
{
    // ブローカー側の原因を種別（Kind）ごとに集約する所。
    // ・同じ種別が一定の時間の窓（WindowSec 秒）のうちに続けて来たら、1本の通知に畳む。
    public class CauseGrouper
    {
        readonly object _lock = new object();
        readonly Dictionary<string, Grp> _groups = new Dictionary<string, Grp>();

        public static double WindowSec = 3;

        class Grp { public DateTime At; public List<BrokerCause> Items = new List<BrokerCause>(); }

        public int Pending { get { lock (_lock) return _groups.Count; } }

        public void Add(BrokerCause c, DateTime now)
        {
            if (c == null) return;
            lock (_lock)
            {
                Grp g;
                // 初回だけ開始時刻を入れる。同じ種別が続いても開始時刻は据え置き
                if (!_groups.TryGetValue(c.Kind, out g)) { g = new Grp { At = now }; _groups[c.Kind] = g; }
                g.Items.Add(c);
            }
        }

        public List<MonEvent> Flush(DateTime now, Func<string, string> brokerOf, bool force)
        {
            List<Grp> ready = new List<Grp>();
            lock (_lock)
            {
                List<string> done = new List<string>();
                foreach (KeyValuePair<string, Grp> kv in _groups)
                {
                    // With WindowSec 3, a group started at 10:00:00 stays at 10:00:02.9 and is
                    // released from 10:00:03 on.
                    if (!force && (now - kv.Value.At).TotalSeconds < WindowSec) continue;
                    done.Add(kv.Key); ready.Add(kv.Value);
                }
                // Keys are removed after the loop because a Dictionary can't change while it is
                // enumerated. Build runs outside the lock.
                foreach (string k in done) _groups.Remove(k);
            }
            List<MonEvent> events = new List<MonEvent>();
            foreach (Grp g in ready)
            {
                MonEvent ev = Build(g.Items, brokerOf);
                // 「起きた時刻」は代表（最初の1本）の時刻
                ev.At = g.At; events.Add(ev);
            }
            return events;
        }

        // 口座の名乗り（nick が無ければ登録の口座名、それも無ければ口座番号）＋MT4/MT5
        internal static string LabelOf(BrokerCause c, Func<string, string> brokerOf)
        {
            // An empty Nick, no broker name, Login 1234 and MT5 give "口座 1234 MT5".
            string nick = (string.IsNullOrEmpty(c.Nick) ? (brokerOf == null ? "" : (brokerOf(c.Login) ?? "")) : c.Nick) ?? "";
            return (nick.Length > 0 ? nick : "口座 " + c.Login) + (c.Platform.Length > 0 ? " " + c.Platform : "");
        }

        // 代表（最初の1本）の文面に、対象の口座をまとめたものを足して1本にする。
        internal static MonEvent Build(List<BrokerCause> items, Func<string, string> brokerOf)
        {
            BrokerCause head = items[0];
            HashSet<string> seen = new HashSet<string>(); List<BrokerCause> accs = new List<BrokerCause>();
            List<string> whats = new List<string>(); List<string> codes = new List<string>();
            int retry = 0;
            foreach (BrokerCause c in items)
            {
                // An account is the pair Login and Magic. A repeated pair adds no account but
                // still contributes its text, code and retry.
                if (seen.Add(c.Login + "_" + c.Magic)) accs.Add(c);
                if (c.What.Length > 0 && !whats.Contains(c.What)) whats.Add(c.What);
                if (!codes.Contains(c.CodeText)) codes.Add(c.CodeText);
                if (c.RetrySec > retry) retry = c.RetrySec;
            }
            // 口座名ごとに、口座番号と magic をまとめる
            List<string> order = new List<string>(); Dictionary<string, List<KeyValuePair<string, List<string>>>> map = new Dictionary<string, List<KeyValuePair<string, List<string>>>>();
            foreach (BrokerCause c in accs)
            {
                string nm = LabelOf(c, brokerOf);
                List<KeyValuePair<string, List<string>>> logins;
                if (!map.TryGetValue(nm, out logins)) { logins = new List<KeyValuePair<string, List<string>>>(); map[nm] = logins; order.Add(nm); }
                // Logins under a label keep first-seen order. Value is a List reference, so adding
                // through logins[idx] updates the stored entry.
                int idx = logins.FindIndex(delegate (KeyValuePair<string, List<string>> x) { return x.Key == c.Login; });
                if (idx < 0) { logins.Add(new KeyValuePair<string, List<string>>(c.Login, new List<string>())); idx = logins.Count - 1; }
                KeyValuePair<string, List<string>> kv = logins[idx];
                if (!kv.Value.Contains(c.Magic)) logins[idx].Value.Add(c.Magic);
            }
            // 1つの対象なら口座と magic を名指しする
            string who = accs.Count == 1 ? order[0] + "・口座 " + accs[0].Login + " magic " + accs[0].Magic
                : string.Join("・", order.ToArray()) + " の " + accs.Count + "本";
            StringBuilder body = new StringBuilder(BrokerCause.SkipLine(whats, codes, retry));
            if (accs.Count > 1)
            {
                // 口座名ごとに口座番号と magic を並べる
                List<string> segs = new List<string>();
                foreach (string nm in order)
                {
                    List<string> loginTexts = new List<string>();
                    foreach (KeyValuePair<string, List<string>> kv in map[nm]) loginTexts.Add("口座 " + kv.Key + " magic " + string.Join("・", kv.Value.ToArray()));
                    segs.Add(nm + "（" + string.Join("／", loginTexts.ToArray()) + "）");
                }
                body.Append("\n対象：").Append(string.Join("、", segs.ToArray()));
            }
            // キーは種別と口座名（並べ替え済み）から作る
            List<string> keys = new List<string>(order); keys.Sort(StringComparer.Ordinal);
            // Sorting gives the same key for the same labels whatever order they arrived in, such
            // as cause-Kind-A,B. Logins and magics are left out.
            string key = "cause-" + head.Kind + "-" + string.Join(",", keys.ToArray());
            return MonEvent.Make(head.Level, key, head.Title + "（" + who + "）", body.ToString());
        }
    }
}
