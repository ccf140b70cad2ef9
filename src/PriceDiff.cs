/*
 * Computes signed price differences between a master trade and its copied slave trade, positive
 * when the slave fared better, and formats them as pips or raw price. When a symbol's pip size is
 * unknown, it is flagged as guessed and the output falls back to raw price text. PipCache looks
 * each symbol's pip size up once. DiffStats keeps today's per-symbol sums of open and close
 * differences under a lock. MasterPriceBook remembers recent master positions and closes by
 * account and ticket, so slave events arriving later can still be matched to a master price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// マスターとスレーブの値段の差。符号はどこでも「スレーブ有利が＋」（LogCompare.Finish と同じ式）。
    /// </summary>
    public static class PriceDiff
    {
        /// <summary>
        /// The comparison is exact and case-sensitive, so "buy" or "" give 0 and make the callers
        /// return null.
        /// </summary>
        static int Dir(string side) { return side == "BUY" ? 1 : side == "SELL" ? -1 : 0; }

        /// <summary>建値の差。買いはスレーブが安く、売りはスレーブが高く建てると＋。BUY/SELL 以外は null</summary>
        public static double? Open(string type, double masterPrice, double slavePrice)
        {
            int d = Dir(type);
            // Example: BUY at master 1.1000 and slave 1.0998 gives (1.1000 − 1.0998) × 1 =
            // +0.0002; the same prices on a SELL give −0.0002.
            return d == 0 ? (double?)null : (masterPrice - slavePrice) * d;
        }

        /// <summary>決済値の差。買いはスレーブが高く、売りはスレーブが安く決済すると＋。BUY/SELL 以外は null</summary>
        public static double? Close(string side, double masterClose, double slaveClose)
        {
            int d = Dir(side);
            // Example: a BUY closed by the master at 1.1010 and by the slave at 1.1012 gives
            // +0.0002.
            return d == 0 ? (double?)null : (slaveClose - masterClose) * d;
        }

        /// <summary>値幅の差（スレーブの値幅 − マスターの値幅、1 単位あたり）。向きが逆のコピーはマスターの値幅を裏返す</summary>
        public static double? Pnl(string sSide, double sOpen, double sClose, string mSide, double mOpen, double mClose)
        {
            int s = Dir(sSide), m = Dir(mSide);
            if (s == 0 || m == 0) return null;
            // If the sides differ, the master's move is negated. Example: slave BUY 1.10→1.11 is
            // +0.01, and master SELL 1.10→1.11 is −0.01, negated to +0.01, so the result is 0.
            return (sClose - sOpen) * s - (mClose - mOpen) * m * (s == m ? 1 : -1);
        }

        /// <summary>1pip の値幅（LogCompare.PipSize）。分からない銘柄は 1（値段の差のまま）で guessed = true</summary>
        public static double Pip(string symbol, Dictionary<string, double> overrides, out bool guessed)
        {
            double pip = LogCompare.PipSize(symbol, overrides);
            string core = LogCompare.SymbolCore(symbol);
            // A pip size of exactly 1 is taken as unknown. The loop clears the flag again when an
            // override with a positive value names the symbol or its core, case-insensitively.
            guessed = pip == 1;
            if (guessed && overrides != null)
                foreach (var kv in overrides)
                    if (kv.Value > 0 && (string.Equals(kv.Key, symbol, StringComparison.OrdinalIgnoreCase) || string.Equals(kv.Key, core, StringComparison.OrdinalIgnoreCase))) guessed = false;
            return pip;
        }

        /// <summary>「0.3 pips 有利」「値段 0.52 不利」「同値」</summary>
        public static string Words(double diff, double pip, bool guessed)
        {
            // Pips round to one decimal, raw price to five. Example: diff 0.00003 with pip 0.0001
            // gives "0.3 pips 有利". Anything under 0.05 pips rounds to 0 and gives "同値".
            double v = Math.Round(diff / pip, guessed ? 5 : 1);
            if (v == 0) return "同値";
            string amount = guessed ? "値段 " + Math.Abs(v).ToString("0.#####", CultureInfo.InvariantCulture)
                                    : Math.Abs(v).ToString("#,0.#", CultureInfo.InvariantCulture) + " pips";
            return amount + (v > 0 ? " 有利" : " 不利");
        }

        /// <summary>「+1.2 pips」「値段 -0.52」</summary>
        public static string SignedWords(double pnl, double pip, bool guessed)
        {
            // No rounding here; Signed and SignedPrice each round to their own precision.
            if (guessed) return "値段 " + SignedPrice(pnl);
            return Signed(pnl / pip) + " pips";
        }

        /// <summary>履歴 1 件の建値の差。マスターとスレーブの両方の建値がそろわなければ null</summary>
        public static double? RecordOpen(TradeRecord r)
        {
            // An empty master symbol, a missing slave, or a price of zero or below all count as
            // incomplete. The slave's side decides the sign.
            if (r.MSymbol.Length == 0 || !r.HasSlave || r.MPrice <= 0 || r.SPrice <= 0) return null;
            return Open(r.SSide, r.MPrice, r.SPrice);
        }

        /// <summary>履歴 1 件の決済値の差。両方の決済値がそろわなければ null</summary>
        public static double? RecordClose(TradeRecord r)
        {
            if (r.MSymbol.Length == 0 || !r.HasSlave || r.MClosePrice <= 0 || r.SClosePrice <= 0) return null;
            // Same conditions as RecordOpen but on close prices; the side is again the slave's.
            return Close(r.SSide, r.MClosePrice, r.SClosePrice);
        }

        /// <summary>符号付きの値段の差（pips の分からない銘柄）</summary>
        internal static string SignedPrice(double diff)
        {
            // The three sections format positive, negative and zero values, with an explicit plus
            // sign: 0.52 gives "+0.52" and −1.234567 gives "-1.23457".
            return Math.Round(diff, 5).ToString("+0.#####;-0.#####;0", CultureInfo.InvariantCulture);
        }

        /// <summary>符号付きの pips（MainWindow.Pips と同じ書き方）</summary>
        public static string Signed(double pips)
        {
            // Rounded to one decimal with grouping: 1234.56 gives "+1,234.6".
            return Math.Round(pips, 1).ToString("+#,0.#;-#,0.#;0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>銘柄ごとの 1pip の値幅を覚えておく（PriceDiff.Pip を銘柄ごとに 1 回だけ引く）。</summary>
    public class PipCache
    {
        /// <summary>
        /// The caller's dictionary is kept by reference, but each symbol is looked up only once.
        /// Override changes after a symbol's first Get do not reach it.
        /// </summary>
        readonly Dictionary<string, double> _overrides;
        readonly Dictionary<string, KeyValuePair<double, bool>> _cache = new Dictionary<string, KeyValuePair<double, bool>>();

        public PipCache(Dictionary<string, double> overrides) { _overrides = overrides; }

        public double Get(string symbol, out bool known)
        {
            KeyValuePair<double, bool> v;
            // A null symbol shares the "" key, while the lookup below still receives the original
            // null.
            if (!_cache.TryGetValue(symbol ?? "", out v))
            {
                bool guessed;
                double pip = PriceDiff.Pip(symbol, _overrides, out guessed);
                // The stored flag is the inverse of Pip's guessed flag: true means the pip size is
                // known.
                v = new KeyValuePair<double, bool>(pip, !guessed);
                _cache[symbol ?? ""] = v;
            }
            known = v.Value;
            return v.Key;
        }
    }

    /// <summary>
    /// 銘柄ごとの建値・決済値の差の集計（スレーブ有利が＋）。pips の分かる銘柄は pips、分からない銘柄は値段の差。
    /// 集計は今日の分だけ（日付が変わったら最初から数える）。
    /// </summary>
    public class DiffStats
    {
        /// <summary>
        /// Known starts true and is ANDed with each added value's flag. A single unknown value
        /// makes the whole symbol print as raw price without " pips".
        /// </summary>
        class Sum { public bool Known = true; public int OpenN, CloseN; public double Open, Close; }
        /// <summary>
        /// Ordinal ordering fixes the order in which symbols appear in Text.
        /// </summary>
        readonly SortedDictionary<string, Sum> _by = new SortedDictionary<string, Sum>(StringComparer.Ordinal);
        DateTime _day = DateTime.Today;
        readonly object _lock = new object();

        public void AddOpen(string symbol, double value, bool known) { Add(symbol, value, known, true); }
        public void AddClose(string symbol, double value, bool known) { Add(symbol, value, known, false); }

        void Add(string symbol, double value, bool known, bool open)
        {
            // The same lock guards Text, so the day reset, lookup and add happen as one step.
            lock (_lock)
            {
                Today();
                Sum s;
                if (!_by.TryGetValue(symbol ?? "", out s)) _by[symbol ?? ""] = s = new Sum();
                s.Known &= known;
                if (open) { s.Open += value; s.OpenN++; }
                else { s.Close += value; s.CloseN++; }
            }
        }

        void Today()
        {
            // The reset is lazy. The first Add or Text after the local date changes discards all
            // sums.
            if (_day == DateTime.Today) return;
            _day = DateTime.Today;
            _by.Clear();
        }

        /// <summary>「マスター比（平均・スレーブ有利+）：EURUSD 建値 +0.3 pips（4 件）・決済 -0.1 pips（3 件）」。空なら ""</summary>
        public string Text()
        {
            lock (_lock)
            {
                Today();
                if (_by.Count == 0) return "";
                var parts = new List<string>();
                foreach (var kv in _by)
                {
                    Sum s = kv.Value;
                    string unit = s.Known ? " pips" : "";
                    var sb = new StringBuilder(kv.Key);
                    // Example: EURUSD with opens summing +1.2 pips over 4 records gives " 建値 +0.3
                    // pips（4 件）".
                    if (s.OpenN > 0) sb.Append(" 建値 " + Avg(s.Open, s.OpenN, s.Known) + unit + "（" + s.OpenN + " 件）");
                    // "・" joins the close part to an open part when one exists; otherwise a space
                    // follows the symbol.
                    if (s.CloseN > 0) sb.Append((s.OpenN > 0 ? "・" : " ") + "決済 " + Avg(s.Close, s.CloseN, s.Known) + unit + "（" + s.CloseN + " 件）");
                    parts.Add(sb.ToString());
                }
                return "マスター比（平均・スレーブ有利+）：" + string.Join("／", parts.ToArray());
            }
        }

        static string Avg(double sum, int n, bool known)
        {
            // n is never zero here, because Text calls this only when the count is above 0.
            double v = sum / n;
            return known ? PriceDiff.Signed(v) : PriceDiff.SignedPrice(v);
        }
    }

    /// <summary>
    /// マスターの建玉と決済を、口座・チケットごとに覚えておく。
    /// スレーブの知らせはマスターより後に来るので、マスターの本文から消えたあとも KeepSec 秒は残す（SlaveState._gonePos と同じ考え）。
    /// </summary>
    public class MasterPriceBook
    {
        /// <summary>
        /// Static, so one value applies to every book.
        /// </summary>
        public static double KeepSec = 300;

        public class Entry
        {
            public string Symbol = "", Side = "";
            public double Price;
        }

        /// <summary>
        /// At is the time of the latest Note that saw the item, and ages are measured from it.
        /// </summary>
        class Seen<T> { public T Item; public DateTime At; }
        readonly Dictionary<string, Seen<Entry>> _open = new Dictionary<string, Seen<Entry>>();
        readonly Dictionary<string, Seen<ShmClose>> _close = new Dictionary<string, Seen<ShmClose>>();
        readonly object _lock = new object();

        /// <summary>
        /// Keys are "account|ticket", so the same ticket number on two accounts stays separate.
        /// </summary>
        static string K(string account, string ticket) { return account + "|" + ticket; }

        /// <summary>マスターを読めたたびに呼ぶ。今の建玉と決済を覚え、古くなったものを捨てる</summary>
        public void Note(string account, List<ShmPosition> positions, List<ShmClose> closes, DateTime now)
        {
            lock (_lock)
            {
                if (positions != null)
                    foreach (ShmPosition p in positions)
                        if (!p.IsPending) _open[K(account, p.Ticket)] = new Seen<Entry> { Item = new Entry { Symbol = p.Symbol, Side = p.Type, Price = p.Price }, At = now };
                if (closes != null)
                    foreach (ShmClose c in closes)
                    {
                        Seen<ShmClose> old;
                        // A stored close with a later CloseTime is kept over an older incoming
                        // one; an equal time replaces it.
                        if (_close.TryGetValue(K(account, c.Ticket), out old) && old.Item.CloseTime > c.CloseTime) continue;
                        _close[K(account, c.Ticket)] = new Seen<ShmClose> { Item = c, At = now };
                    }
                // Pruning happens only here. OpenOf returns whatever is still stored, while
                // CloseOf also checks the age itself.
                Prune(_open, now);
                Prune(_close, now);
            }
        }

        static void Prune<T>(Dictionary<string, Seen<T>> d, DateTime now)
        {
            List<string> old = null;
            foreach (var kv in d)
                if ((now - kv.Value.At).TotalSeconds > KeepSec) (old = old ?? new List<string>()).Add(kv.Key);
            if (old != null) foreach (string k in old) d.Remove(k);
        }

        /// <summary>マスターの建玉（銘柄・BUY/SELL・建値）。知らなければ null</summary>
        public Entry OpenOf(string account, string masterTicket)
        {
            lock (_lock)
            {
                Seen<Entry> s;
                return _open.TryGetValue(K(account, masterTicket), out s) ? s.Item : null;
            }
        }

        /// <summary>マスターの決済（いちばん新しいもの）。知らない・古すぎるときは null</summary>
        public ShmClose CloseOf(string account, string masterTicket, DateTime now)
        {
            lock (_lock)
            {
                Seen<ShmClose> s;
                // Example: with KeepSec 300, a close last seen 301 seconds ago returns null even
                // though it has not yet been pruned.
                if (!_close.TryGetValue(K(account, masterTicket), out s) || (now - s.At).TotalSeconds > KeepSec) return null;
                return s.Item;
            }
        }
    }
}
