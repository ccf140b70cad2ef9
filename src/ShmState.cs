/*
 * Tracks whether a master account's feed is alive and what its positions do. Sample is fed each
 * read result and moves State among unknown, ok, stale and missing, using timers that start at the
 * first bad sample. SampleDead handles an explicit stop signal. Alerted remembers the last alarm
 * raised, so each alarm and each recovery is emitted once per transition. TradeEvents compares
 * PosList with the tickets seen last time and parses closes from the text, deduplicating them by
 * event key.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    // マスター死活の状態機械。
    // 遷移があったときだけイベントを返す。
    public class ShmState
    {
        // この秒数より新しい書き込みは「マスター稼働中」。
        // MT4 は +1 秒上乗せする。
        int StaleLimit { get { return StaleSeconds + (Platform == "MT4" ? 1 : 0); } }
        /// <summary>
        /// A position older than this many seconds is not reported as a new open, even when its
        /// ticket is unknown.
        /// </summary>
        public const int FreshSeconds = 120;

        public readonly string Account;
        public int StaleSeconds;
        public int StaleCritical = 60;
        public int StaleHold;
        public int MissingHold;
        /// <summary>
        /// While this time is in the future, a not-opened read leaves an unknown State silent and
        /// unchanged.
        /// </summary>
        public DateTime HoldMissingUntil = DateTime.MinValue;

        public string State = "unknown"; // ok / stale / missing / dead
        /// <summary>
        /// Null when nothing is outstanding; otherwise the last alarm raised: "stale", "missing" or
        /// "dead". Recovery is announced only while it is non-null.
        /// </summary>
        public string Alerted;
        public string Platform = "";
        public long Lag = -1;             // 直近の lag。読めていなければ -1
        DateTime? _missSince;
        DateTime? _staleSince;
        public DateTime? LastOk;
        public DateTime? LastText;        // Text ファイルの最終更新
        public int Positions;
        public List<ShmPosition> PosList = new List<ShmPosition>();   // 口座情報 Text の建玉（種別付きの銘柄・チケット）
        public List<ShmClose> LastCloses = new List<ShmClose>();        // Text の最近の決済
        public string Currency = "";                                     // 口座通貨
        public ShmRead Last;

        public bool PosPrimed;                                // 初回は既存建玉を取り込むだけ（通知しない）＝過去分を出さない
        public double? Balance;                               // 口座残高
        public int LastError;                                  // EA の GetLastError 値（0 = 正常）

        // 稼働中、口座情報 Text の建玉に新しく現れた建玉（予約待ちは除く）
        public List<MonEvent> TradeEvents(string text, bool notify) { return TradeEvents(text, notify, ""); }
        /// <summary>
        /// Reads PosList as currently set on the instance, while closes come from the text
        /// argument.
        /// </summary>
        public List<MonEvent> TradeEvents(string text, bool notify, string nick)
        {
            var list = new List<MonEvent>();
            var cur = new HashSet<string>();
            // Pending orders are left out, so a pending order that fills later appears as a new
            // ticket.
            foreach (var p in PosList) if (!p.IsPending) cur.Add(p.Ticket);

            if (!PosPrimed)
            {
                // 初回は既存建玉を取り込むだけ＝過去分を出さない
                PosPrimed = true;
                // Only opens are primed. Closes in the text on this first call are still reported
                // unless they are already in SeenClose.
                KnownPos = cur;
            }
            else
            {
                foreach (var p in PosList)
                {
                    if (p.IsPending || KnownPos.Contains(p.Ticket)) continue;
                    if (p.AgeSeconds > FreshSeconds) continue;  // 古い建玉を「新規」と誤認しない

                    var ev = MonEvent.Make(Level.Info, "mopen-" + Account + "-" + p.Ticket,
                        MonEvent.Role("マスター", nick) + p.SideJp + " " + p.Symbol + " " + ShmReader.Px(p.Price) + " ロット" + p.Volume.ToString("0.##"),
                        "口座 " + Account + "／チケット " + p.Ticket);
                    ev.Pos = new PosInfo { IsMaster = true, Who = String.IsNullOrEmpty(nick) ? Account : nick,
                        Side = p.Type, Symbol = p.Symbol, Lots = p.Volume, Price = p.Price };
                    // Silent events are still built and returned; notify only sets the flag.
                    ev.Silent = !notify;
                    list.Add(ev);
                }
                // Replacing the set drops closed tickets, so a ticket that vanishes and returns
                // counts as new again, subject to the age check.
                KnownPos = cur;
            }

            foreach (var c in ShmReader.ParseCloses(text, "CLS"))
            {
                if (SeenClose.ContainsKey(c.EventKey)) continue;
                SeenClose[c.EventKey] = DateTime.Now;

                // A ticket still among the open non-pending positions marks the close as partial.
                bool partial = cur.Contains(c.Ticket);   // チケットが消えていなければ分割決済
                var ev = MonEvent.Make(Level.Info, "mclose-" + Account + "-" + c.EventKey,
                    MonEvent.Role("マスター", nick) + c.SideJp + (partial ? "一部決済 " : "決済 ") + c.Symbol + " " +
                    ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice) + " ロット" + c.Lots.ToString("0.##") + c.MoneyText(Currency),
                    "口座 " + Account + "／チケット " + c.Ticket);
                ev.Pos = new PosInfo { Close = true, Partial = partial, IsMaster = true,
                    Who = String.IsNullOrEmpty(nick) ? Account : nick,
                    Side = c.Side, Symbol = c.Symbol, Lots = c.Lots, Price = c.OpenPrice, ClosePrice = c.ClosePrice, Money = c.MoneyShort(Currency) };
                ev.Silent = !notify;
                list.Add(ev);
            }
            Monitor.PruneSeen(SeenClose);
            return list;
        }
        public HashSet<string> KnownPos = new HashSet<string>();   // 非予約の建玉のチケット（新規検知用）
        public Dictionary<string, DateTime> SeenClose = new Dictionary<string, DateTime>();  // EventKey

        public ShmState(string account, int stale, int hold, int missing)
        { Account = account; StaleSeconds = stale; StaleHold = hold; MissingHold = missing; }

        // マスターEAが終了信号を書いて止まったとき。
        public List<MonEvent> SampleDead()
        {
            var ev = new List<MonEvent>();
            // Clearing both timers makes any later missing or stale period time from scratch.
            _missSince = null; _staleSince = null; Lag = -1; Positions = 0;

            // Repeated dead signals give one Critical until Alerted changes.
            if (Alerted != "dead")
            {
                State = "dead";
                Alerted = "dead";
                ev.Add(MonEvent.Make(Level.Critical, "shm-dead-" + Account, "マスターEAが停止（口座 " + Account + "）",
                    "マスターEAが終了信号を書いて止まりました。EAがチャートから外されたか、ターミナルが正常終了しています。スレーブは待機モードに入っています。"));
            }
            return ev;
        }

        // 読めた。鮮度の判定。
        public List<MonEvent> Sample(bool opened, int err, long lag, int positions, double? balance)
        {
            var now = DateTime.Now;
            var ev = new List<MonEvent>();

            if (!opened)
            {
                LastError = err;
                Lag = -1;
                if (_missSince == null) _missSince = now;
                _staleSince = null;
                // Startup grace: while HoldMissingUntil is ahead and nothing is known yet, a
                // missing feed neither alerts nor changes state.
                if (now < HoldMissingUntil && State == "unknown") return ev;
                double missingAge = (now - _missSince.Value).TotalSeconds;
                // After this Critical, further missing reads are silent. The state leaves missing
                // only through a fresh opened read or SampleDead.
                if (missingAge >= MissingHold && Alerted != "missing")
                {
                    State = "missing";
                    Alerted = "missing";
                    ev.Add(MonEvent.Make(Level.Critical, "shm-missing-" + Account, "マスター停止（口座 " + Account + "）",
                        "口座 " + Account + " が " + MissingHold + " 秒以上見つかりません。マスターEAが起動していないか、マスター側ターミナルが終了しています。"));
                }
                else if (State == "unknown")
                    State = "missing";
                return ev;
            }

            _missSince = null;
            Lag = lag; Positions = positions;
            if (balance != null) Balance = balance;
            if (lag > MaxLag) MaxLag = lag;

            // StaleLimit adds one second for MT4, so with StaleSeconds 5 an MT4 lag of 5 is fresh
            // and 6 is not. A lag of -1 is never fresh.
            bool fresh = lag >= 0 && lag < StaleLimit;

            if (!fresh)
            {
                if (_staleSince == null) _staleSince = now;
                double staleAge = (now - _staleSince.Value).TotalSeconds;
                // The Critical tier is tested first, so a sample that arrives after both
                // thresholds gives only the Critical. With StaleHold 10 and StaleCritical 60, the
                // Warn comes at 10 s and the Critical at 60 s. With StaleHold 70, the Critical
                // waits until 71 s, one second past the Warn threshold.
                if (staleAge >= Math.Max(StaleCritical, StaleHold + 1) && Alerted != "missing")
                {
                    State = "missing";
                    Alerted = "missing";
                    ev.Add(MonEvent.Make(Level.Critical, "shm-missing-" + Account, "マスター停止（口座 " + Account + "）",
                        "口座 " + Account + " のマスターEAの更新が " + (long)staleAge + " 秒以上止まったままです。マスターの MT4/5 が強制終了したか、固まっています。MT4/5 と EA の状態を確認してください。"));
                }
                else if (staleAge >= StaleHold && Alerted != "stale" && Alerted != "missing")
                {
                    State = "stale";
                    Alerted = "stale";
                    StaleCount++;
                    ev.Add(MonEvent.Make(Level.Warn, "shm-stale-" + Account, "マスター応答なし（口座 " + Account + "）",
                        "マスターの更新が " + lag + " 秒止まっています。マスターの MT4/5 が混んでいるか、一時的に止まっている可能性があります。この間、スレーブは安全のためコピーを止めて待っています。"));
                }
                else if (State == "unknown")
                    State = "stale";
            }
            else
            {
                _staleSince = null;
                LastOk = now;
                if (Alerted != null)
                {
                    // The recovery text names whichever alarm was outstanding.
                    string was = Alerted == "missing" ? "マスター停止" : (Alerted == "dead" ? "マスターEA停止" : "応答なし");
                    ev.Add(MonEvent.Make(Level.Ok, "shm-recover-" + Account, "回復（口座 " + Account + "）",
                        was + " から回復しました。マスターEAの更新が再開しています。"));
                    Alerted = null;
                }
                State = "ok";
            }
            return ev;
        }

        // 累計
        public int StaleCount;
        public long MaxLag;
        /// <summary>
        /// Stores the current state if it is abnormal. Acked is true only while State equals that
        /// stored state, so moving from stale to missing makes it false.
        /// </summary>
        public void Ack() { _ackState = State == "stale" || State == "missing" || State == "dead" ? State : null; }
        public bool Acked { get { return _ackState != null && _ackState == State; } }
        string _ackState;
    }
}
