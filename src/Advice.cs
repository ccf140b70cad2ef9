/*
 * Turns a monitor event key into a Japanese advice sentence for the user. ForKey first asks
 * BrokerCause whether the key is a broker-cause kind, then walks a chain of prefix, exact, suffix
 * and substring tests where the first match wins, so the order of the tests decides which text a
 * key gets. Keys that match nothing give an empty string. Slave state codes and mapping-file read
 * failures have their own entry points, which ForKey and ForSlave reuse.
 */
using System;

namespace CopyTradeMonitor
{
    /// <summary>異常・注意の事項から「次にお願いすること」を作る。
    /// 事項のキー（<see cref="MonEvent"/>.Key）に合わせて文章を選ぶ</summary>
    public static class Advice
    {
        public static string ForKey(string key)
        {
            // A null key is treated as empty so that none of the string tests below can throw.
            string k = key ?? "";
            // Broker-cause keys are checked before every other rule, so a key that BrokerCause
            // recognises gets its advice even if it would also match a prefix below.
            string bkey = BrokerCause.KindOfKey(k);
            if (bkey != null) return BrokerCause.AdviceOf(bkey);
            if (k.StartsWith("conn-lost-"))
                return ConnWatch.AdviceLost;
            if (k.StartsWith("pc-disk-"))
                return "ごみ箱を空にする、Windows の「ディスク クリーンアップ」を使う、使っていない MT4/5 を消す、MT4/5 の古いログ（MT4/5 の「ファイル → データフォルダを開く」の logs と MQL4・MQL5 の Logs）を消すなどで空きを作ってください。";
            // Exact comparison, so only the one resume key matches here and no prefix of it does.
            if (k == AliveReport.ResumeKey)
                return "MT4/5 がつながり直したか、EA が動いているかを確かめてください。監視していなかった間の取引は、MT4/5 の「口座履歴」で確かめてください。PC で動かし続けるときは、Windows の電源の設定でスリープしないようにしてください。";
            if (k.StartsWith("shm-dead-"))
                return "マスターの MT4/5 で EA がチャートから外れています。意図しない場合は、マスターEA をチャートに乗せ直してください。";
            if (k.StartsWith("shm-missing-"))
                return "マスターの MT4/5 が起動しているか、EA がチャートに乗って自動売買がオンかを確認してください。使わなくなった口座なら、「状態」タブの表の下の「止まっている口座を監視から外す」を押してください。";
            if (k.StartsWith("shm-stale-"))
                return "マスターの MT4/5 が固まっていないか、VPS の CPU・メモリを確認してください。数秒で戻れば問題ありません。長く続く場合（既定 60 秒）は「マスター停止」として知らせます。";
            if (k.StartsWith("shm-unreadable-"))
                return "マスターの MT4/5 が固まっていないか、マスターEA がチャートに乗って動いているかを確認してください。EA を乗せ直すと直ることが多いです。";
            if (k == "config-save")
                return "config.json をほかのプログラム（エディタ・バックアップ）が開いていないか、監視エージェントのフォルダに書き込めるかを確認してください。";
            if (k.StartsWith("max-accounts-"))
                return "使わなくなった口座を「状態」タブの行の右クリック →「この口座を監視から外す」で登録から消してください。上限は config.json の max_accounts で変えられます。";
            if (k.StartsWith("internal-"))
                return "監視は続いています。同じエラーが続く場合は「記録」フォルダの monitor_*.log を開発者に送ってください。";
            // スレーブ
            if (k.StartsWith("slave-missing-"))
                return "そのスレーブの MT4/5 が起動しているか、EA がチャートに乗っているかを確認してください。使わなくなった口座なら、「状態」タブの表の下の「止まっている口座を監視から外す」を押してください。";
            if (k.StartsWith("slave-deinit-"))
                return "EA がチャートから外れました。意図しない場合は、スレーブEA をチャートに乗せ直してください（MT4/5 を閉じたときも出ます）。";
            if (k.StartsWith("slave-stale-"))
                return "そのスレーブの MT4/5 が固まっていないか、VPS の負荷（CPU・メモリ）を確認してください。戻らなければ MT4/5 を再起動してください。";
            if (k.StartsWith("slave-error-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブでエラーの内容を確認してください。証拠金不足・銘柄の取引停止・ロットの下限が多い原因です。";
            if (k.StartsWith("slave-behind-"))
                return "スレーブ側で手動決済した・ロスカットされたときもこの表示になります（詳細に「スレーブ側で先に決済」と出ます）。そうでなければ、そのスレーブの証拠金・注文エラー・銘柄の対応を確認してください。見送り・有利価格待ち・スレーブの SL/TP やバーチャル決済での決済・監視を始める前からのものは数えていません。";
            // Matches either the slave- prefix form or any key ending in -selfstall, so keys from
            // other sources with that suffix share this text.
            if (k.StartsWith("slave-selfstall-") || k.EndsWith("-selfstall"))
                return "スレーブの MT4/5 が一時的に止まりました。VPS の負荷（CPU・メモリ）を確認してください。続くようなら MT4/5 の本数を減らしてください。";
            if (k.StartsWith("slave-virtual-") || k.EndsWith("-virtual"))
                return "EA が自分で決済する機能（バーチャル決済）が動きました。設定どおりなら対処は要りません。";
            if (k.StartsWith("slave-warn-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブで警告の内容を確認してください。";
            if (k.StartsWith("slave-loss-"))
                return "本日の損益がしきい値を下回りました。取引を続けるか判断してください。";
            if (k.StartsWith("slave-mapread-"))
                return ForMapRead();
            if (k.StartsWith("slave-state-"))
            {
                int code;
                // The state code is the text after the last hyphen: "slave-state-12345-3" gives
                // "3" and ForStateCode(3), while a non-numeric tail such as "slave-state-x"
                // returns an empty string.
                string last = k.Substring(k.LastIndexOf('-') + 1);
                return int.TryParse(last, out code) ? ForStateCode(code) : "";
            }
            // Suffix and substring rules come after all slave- prefix rules, so a key such as
            // "slave-error-…-config-…" gets the slave-error text and not the config text.
            if (k.EndsWith("-stallburst"))
                return "マスターの応答なしが繰り返し起きています。マスターの MT4/5 と VPS の負荷を確認してください。";
            if (k.EndsWith("-mstall"))
                return "マスターからの送信が止まっています。マスターの MT4/5 と EA を確認してください。";
            // Contains matches anywhere in the key, so this catches any remaining key that no
            // earlier rule claimed.
            if (k.Contains("-config-"))
                return "EA のパラメータが正しくありません。設定を直して EA を再読み込みしてください。";
            if (k.Contains("-crit-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブで内容を確認してください。";
            if (k.StartsWith("pc-cpu-"))
                return "コピーが遅れるおそれがあります。表示中の MT4/5 を最小化する、使っていないチャートや MT4/5 を閉じるなどを試してください。続くときは VPS のプラン（CPU の数）を見直してください。";
            if (k.StartsWith("pc-mem-"))
                return "メモリが足りないと MT4/5 の動きが遅くなります。使っていない MT4/5・チャート・ブラウザなどを閉じてください。続くときは VPS のメモリを増やしてください。";
            if (k == "proc-down")
                return "意図して MT4/5 を閉じたなら「確認しました」を押してください。そうでなければ MT4/5 を起動し直してください。";
            if (k == "config-load")
                return "監視ツールの config.json が読めませんでした。設定を入れ直して「設定を保存」してください。";
            // Unknown keys give an empty string rather than null.
            return "";
        }

        // スレーブの状態コードごとの案内
        public static string ForStateCode(int code) {
            // Codes 0, 9, negatives and anything above 10 fall to default and give an empty
            // string; codes 4 and 5 differ only in the parameter named in their last sentence.
            switch (code) {
                case 1: return "マスターEA が起動しているか、スレーブのパラメータ「マスター口座番号」が合っているかを確認してください。";
                case 2: return "マスターの MT4/5 が固まっていないか確認してください。戻ればコピーは自動で再開します。";
                case 3: return "スレーブの MT4/5 で「自動売買」ボタンをオンにし、EA プロパティの「自動売買を許可」にチェックを入れてください。";
                case 4: return "再開は EA のパラメータ「上限に届いたあとの再開」のとおりです。「次の損益リセット時刻に再開」なら、その時刻に自動で再開します（v6.41 より前の EA も同じ）。「再開しない」なら、EA の設定画面を開いて OK を押すと再開します（その日の損益が上限を超えたままなら、その日は止めたままです）。上限そのものを変えたいときは、EA のパラメータで許容損失を見直してください。";
                case 5: return "再開は EA のパラメータ「上限に届いたあとの再開」のとおりです。「次の損益リセット時刻に再開」なら、その時刻に自動で再開します（v6.41 より前の EA も同じ）。「再開しない」なら、EA の設定画面を開いて OK を押すと再開します（その日の損益が上限を超えたままなら、その日は止めたままです）。上限そのものを変えたいときは、EA のパラメータで目標利益を見直してください。";
                case 6: return "EA のパラメータが正しくありません。「エキスパート」タブの内容に沿って設定を直し、EA を再読み込みしてください。";
                case 7: return "EA のパラメータ「注文のフィルポリシー」を「自動」にするか、口座に合うものへ変えて EA を再読み込みしてください。";
                case 8: return "タイムフィルターの稼働時間外です。設定どおりなら対処は要りません。";
                case 10: return "EA の設定どおりの停止です。再開は EA のパラメータ「全決済のあとの再開」のとおりです（マスターの次の新規から／マスターのポジションが0になってから／マスターのコピー対象のポジションが0になってから／手動）。すぐ再開したいときは、そのスレーブのチャートのボタンを押してください（再開の方法が「0になってから」の2つなら「▶ 今すぐ再開」、手動なら「▶ コピーを再開」。「マスターの次の新規から」にはボタンはありません）。スレーブにこの EA のポジションが残っている間（休場で決済を待っているときなど）は、ボタンを押しても決済が済んでから再開します。";
                default: return "";
            }
        }

        public static string ForMapRead()
        {
            // Shared by the slave-mapread- keys in ForKey and by ForSlave.
            return "ウイルス対策・バックアップ・同期などのソフトが、スレーブの MT4/5 のデータフォルダの Files にある SlaveMapping_…dat を開いていないか確かめてください。開けるようになれば EA が自動で読み直します。直らないときは、そのスレーブの MT4/5 の「エキスパート」タブの ERROR に書かれた手順に従ってください。";
        }

        public static string ForSlave(SlaveInfo i)
        {
            if (i == null) return "";
            // An unreadable mapping file takes precedence over whatever state code the slave
            // reports.
            return i.MapUnreadable ? ForMapRead() : ForStateCode(i.Code);
        }
    }
}
