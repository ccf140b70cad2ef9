/*
 * Holds the monitor's settings as public fields that JavaScriptSerializer maps to and from
 * config.json in the executable's folder. Load recovers an interrupted save, creates the file on
 * first run and retries reads that fail with I/O errors. If the file cannot be read, Load starts
 * from defaults and keeps the original under a .broken- name. Normalize repairs nulls, clamps
 * numbers into range and records rejected values for IgnoredNotes. Save normalizes first, writes a
 * temporary file and swaps it in, and does not overwrite an unreadable original until it has been
 * copied aside. The static LoadNote, LastSaveError and LoadIgnored carry each outcome back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// Field names are the JSON keys, so they stay lowercase to match the file.
    /// </summary>
    public class SmtpConfig
    {
        public string host = "";
        public int    port = 587;
        public string user = "";
        public string password = "";
        public string from = "";
        public string to = "";
    }

    /// <summary>
    /// Each public field name doubles as its key in config.json, so renaming a field stops existing
    /// files from setting it.
    /// </summary>
    public class AppConfig
    {
        public List<string> accounts = new List<string>();   // 監視するマスター口座番号
        public bool   auto_discover_masters = true;          // 口座番号が空なら自動発見
        public List<string> slave_accounts = new List<string>(); // 監視する slave 口座番号（任意）
        public bool   auto_discover_slaves = true;           // slave_accounts が空なら自動検出
        public List<string> terminals = new List<string>();  // 追跡対象ターミナル
        public List<string> data_dirs = new List<string>();  // 追跡対象データフォルダ（ポータブル等の直接指定）
        public bool   auto_discover_portable = true;         // ポータブルのフォルダも探す
        public List<string> slave_status_names = new List<string>(); // 固定のファイル名
        public bool   read_logs = true;                      // ログを読んで補足する
        public List<string> process_names = new List<string>() { "terminal", "terminal64" }; // MT4/MT5 のプロセス名
        public string discord_webhook = "";                  // Discord 通知の Webhook
        public bool   discord_enabled = true;
        public SmtpConfig smtp = new SmtpConfig();           // メール送信
        public Dictionary<string, double> pip_sizes = new Dictionary<string, double>(); // 銘柄ごとの Pips サイズ上書き
        public double discord_min_interval_seconds = 2.5;    // Discord 通知の最短間隔（秒）
        public bool   discord_batch_info = true;             // 情報系の Discord 通知をまとめて送る
        // 通知ごとの有効/無効
        public bool   notify_info;                           // 情報系の通知
        public bool   log_rules_when_status;
        public bool   notify_abnormal = true;                // 異常（STOP・エラー）の通知
        public bool   mail_notify_abnormal = true;           // 異常（STOP・エラー）のメール通知
        public bool   notify_position_change = true;         // ポジションありの切替え通知
        public bool   mail_notify_position_change = false;   // ポジション建て/解消（約定）のメール通知
        public bool   notify_slave_wait = true;              // Slave応答待ち通知
        public bool   notify_slave_skip = true;              // Slave約定スキップ通知
        public bool   notify_slave_hours = true;             // Slave外営業時間約定の通知
        public bool   slave_warn_out_of_hours;               // 外営業時間に約定している Slave の警告
        /// <summary>
        /// Normalize turns a negative value into its absolute value.
        /// </summary>
        public double slave_loss_alert = 0;                  // 1 決済でこの額以上の損失が出た Slave がいると警告（0=無効）
        public bool   notify_mt_window = true;               // MT（ターミナル）ウィンドウの長期表示の警告
        public int    mt_window_notify_minutes = 60;         // 上の警告までの分数
        public bool   auto_minimize_mt = true;               // 置きっぱなしの MT ウィンドウを自動で最小化する
        public int    auto_minimize_mt_minutes = 30;         // 自動で最小化するまでの分数
        public bool   auto_minimize_self = true;             // 監視画面も長く触られていなければ最小化
        public int    auto_minimize_self_minutes = 10;       // 監視画面を自動最小化するまでの遊休分数
        public bool   notify_pc_cpu = true;                  // PC の CPU 使用率が高止まりの警告
        public int    pc_cpu_pct = 90;
        public int    pc_cpu_minutes = 5;
        public bool   notify_pc_mem = true;                  // PC 物理メモリの高止まり警告
        public int    pc_mem_pct = 90;
        public int    pc_mem_minutes = 5;
        public bool   notify_disk = true;                    // ドライブの空き容量警告
        public double disk_warn_gb = 2;                      // 注意
        public double disk_crit_gb = 1;                      // 危険
        public bool   notify_daily_alive = true;             // 毎日の「監視が生きています」通知
        public string daily_alive_time = "07:00";            // その送信時刻
        public bool   record_cleanup = true;                 // 古い記録を整理する
        public int    record_keep_days = 60;                 // 残す日数
        /// <summary>
        /// Zero means no limit. Normalize raises positive values below 50 to 50.
        /// </summary>
        public int    record_max_mb = 500;                   // 記録の総容量上限（MB。0=上限なし）
        public int    stale_seconds = 3;                     // マスター更新がこれ以上なければ「停止」寄りの警告
        public int    stale_hold_seconds = 5;                // 上記を「停止」にするまでの猶予
        public int    missing_hold_seconds = 10;             // ポジションが見えない扱いにするまでの猶予
        public int    master_stale_critical_seconds = 60;    // これを超えて停止したら DISCONNECTED に格上げ
        public int    max_accounts = 10;                     // 検出する MASTER 口座数の上限
        public int    slave_stale_seconds = 5;               // Slave 更新がこれ以上なければ停止
        public int    slave_missing_hold_seconds = 10;       // 対応ポジションが一時的に見えない猶予
        public int    slave_behind_seconds = 30;             // Slave 停止中にマスター更新が進む秒数相当の遅れ判定
        public bool   slave_warn_behind = true;              // Slave の更新が止まったまま マスター更新が進んでいたら警告
        public int    stall_per_hour = 5;                    // 1 時間あたりの循環回数がこれ未満なら「動いていない」警告
        public int    mem_warn_pct = 90;                     // メモリ警告しきい値
        public int    mem_crit_pct = 95;                     // メモリ異常しきい値
        public string daily_summary_time = "23:55";          // 本日のまとめを毎日 1 回だけ送る時刻 HH:mm。空欄=送らない
        public int    repeat_minutes = 10;                   // 異常の継続中の再通知間隔（分）
        public string ui_window = "";                        // 監視画面の状態
        public string tray_notify = "off";                   // 最小化中のトレイ通知方式: "silent" / "sound" / "off"
        public Dictionary<string, string> nicknames = new Dictionary<string, string>(); // 口座ごとの呼び名（口座番号→呼び名）
        public double ui_font_scale = 1;                     // 監視画面の文字の倍率（0.8〜1.6）
        public bool   start_minimized;                       // 起動時に最小化
        public bool   ui_detail_view;                        // 詳細表示
        public int    ui_tab;                                // 開いていたタブ
        public bool   ui_intro_dismissed;                    // はじめの説明を閉じたか

        // ───────── 設定の読み込み・保存の失敗 ─────────
        public static string LoadNote = "";                                      // config.json を読めず初期値で動いていれば、その旨と原本の退避先
        public static string LastSaveError = "";                                  // 最後の保存失敗の理由（空=成功）
        public static List<string> LoadIgnored = new List<string>();              // 読み込み時に無視した設定値
        /// <summary>
        /// This list is rebuilt by every Normalize call and is read through IgnoredNotes.
        /// </summary>
        private readonly List<string> _ignored = new List<string>();              // 正規化で見つけた間違っている値
        /// <summary>
        /// Settings and records live beside the executable, not in a per-user folder.
        /// </summary>
        public static string Dir  { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Path { get { return System.IO.Path.Combine(Dir, "config.json"); } }

        // 記録の保存先。実行フォルダ直下の「記録」
        public static string RecordDir { get { return System.IO.Path.Combine(Dir, "記録"); } }

        /// <summary>起動時に config.json を読む。壊れた設定ファイルを見つけたときは退避の手続きを行う</summary>
        public static AppConfig Load()
        {
            // Cleared on each call, so a note from an earlier load does not carry over.
            LoadNote = "";
            // 本体が無くて .tmp があるなら、保存しかけの内容を復旧して使う。
            string tmp = Path + ".tmp";
            // The .tmp file is used only when the main file is absent, because Save writes the
            // .tmp file before replacing the main file.
            if (!File.Exists(Path) && File.Exists(tmp))
            {
                try { File.Move(tmp, Path); LoadNote = "前回の保存が途中で止まっていたので、保存しかけの設定（config.json.tmp）を使いました。"; }
                catch (Exception) { /* 復旧できなければ初期値で動く */ }
            }

            if (!File.Exists(Path))
            {
                var fresh = new AppConfig();
                // 初回起動でもファイルを作っておく
                if (!fresh.Save())
                    LoadNote = "初期設定を config.json に保存できませんでした（" + LastSaveError + "）。口座の発見や「設定を保存」のときに、もう一度保存を試します。";
                // A failed first save still returns defaults, and LoadNote tells the user why.
                return fresh;
            }
            Exception first = null;
            // 書き込みの途中を読んで壊れていると誤診しないよう、読み取りの失敗は間をおいてリトライする。
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    var text = File.ReadAllText(Path);
                    var parsed = new JavaScriptSerializer().Deserialize<AppConfig>(text);
                    // A successful parse is normalized, and its rejected values are published in
                    // LoadIgnored.
                    if (parsed != null) { parsed.Normalize(); LoadIgnored = parsed.IgnoredNotes(); return parsed; }
                    // A null result from the deserializer counts as a failed read.
                    first = new InvalidDataException("中身が空です");
                }
                catch (IOException ex) { first = ex; System.Threading.Thread.Sleep(300); continue; }
                catch (Exception ex) { first = ex; }
                break;
            }
            // 退避: 読めないファイルが残っていると次の保存で上書きしてしまうため、原本を別名で残す。
            string backup = BackupName();
            try { File.Copy(Path, backup, true); }
            catch (Exception) { backup = ""; _backupPending = true; }
            LoadNote = "設定ファイルを読めなかったので、初期値で起動しました（" + (first != null ? first.Message : "") + "）。" + (backup.Length > 0 ? "元の設定は " + System.IO.Path.GetFileName(backup) + " に残しています。" : "最初に保存するときに、元の設定を config.json.broken-日時 に残します。");
            return new AppConfig();
        }

        private static bool _backupPending = false; // 退避に失敗していたら次の保存で退避してから上書きする

        /// <summary>
        /// Times are to the second, using local time and formatted as yyyyMMdd_HHmmss.
        /// </summary>
        private static string BackupName() { return Path + ".broken-" + DateTime.Now.ToString("yyyyMMdd_HHmmss"); }

        /// <summary>読み込み時に見つけた間違った設定値を知らせる文を返す</summary>
        public List<string> IgnoredNotes()
        {
            // Returns a copy, so callers cannot change the internal list.
            return new List<string>(_ignored);
        }

        /// <summary>
        /// 時刻（例: "23:55" / "7:05"）を "HH:mm" の正規形にする。
        /// 正常なら正規形を返し、空文字なら空文字を返す。形が不正なら null を返す。
        /// </summary>
        public static string NormalizeTime(string raw)
        {
            string t = (raw ?? "").Trim();
            if (t.Length == 0) return "";
            DateTime dt;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // "H:m" accepts one-digit minutes. For example, "7:05" and "7:5" both give "07:05",
            // while "25:00" or "7時" give null.
            if (DateTime.TryParseExact(t, new string[] { "H:mm", "HH:mm", "H:m" }, inv, System.Globalization.DateTimeStyles.None, out dt))
                return dt.ToString("HH:mm", inv);
            return null;
        }

        /// <summary>設定値を正規化する。形が不正な値は見つけた旨を IgnoredNotes に足す</summary>
        public void Normalize()
        {
            // Clearing first stops repeated Normalize calls, from Save or Clone, from piling up
            // duplicate notes.
            _ignored.Clear();
            if (accounts == null) accounts = new List<string>();
            if (terminals == null) terminals = new List<string>();
            if (slave_status_names == null) slave_status_names = new List<string>();
            var pn = new List<string>();
            // Names are trimmed, blanks dropped and exact duplicates removed. The check is
            // case-sensitive. An empty result falls back to the two defaults.
            foreach (var n in (process_names ?? new List<string>()))
            {
                var s = (n ?? "").Trim();
                if (s.Length > 0 && !pn.Contains(s)) pn.Add(s);
            }
            process_names = pn.Count > 0 ? pn : new List<string>() { "terminal", "terminal64" };
            if (smtp == null) smtp = new SmtpConfig();
            if (pip_sizes == null) pip_sizes = new Dictionary<string, double>();
            if (nicknames == null) nicknames = new Dictionary<string, string>();
            if (ui_window == null) ui_window = "";
            // Any value outside the three known modes becomes "off".
            if (tray_notify != "silent" && tray_notify != "sound" && tray_notify != "off") tray_notify = "off";
            // The NaN test is separate because every comparison with NaN is false, so the range
            // test alone would keep NaN.
            if (ui_font_scale < 0.8 || ui_font_scale > 1.6 || double.IsNaN(ui_font_scale)) ui_font_scale = 1;
            var t = NormalizeTime(daily_summary_time);
            // An unparsable summary time disables the daily summary (""), and the user gets a
            // note. A blank value disables it silently.
            if (t == null)
            {
                _ignored.Add("設定の daily_summary_time「" + daily_summary_time.Trim() + "」は時刻の形（HH:mm）ではないので無視します（本日のまとめは出しません）");
                t = "";
            }
            daily_summary_time = t;
            if (discord_webhook == null) discord_webhook = "";
            { var c = new List<string>(); foreach (var a in accounts) { var v = (a ?? "").Trim(); if (v.Length > 0) c.Add(v); } accounts = c; }
            { var c = new List<string>(); foreach (var d in (data_dirs ?? new List<string>())) { var v = TerminalDiscovery.NormalizeDir(d); if (v.Length > 0 && !c.Exists(delegate(string x) { return string.Equals(x, v, StringComparison.OrdinalIgnoreCase); })) c.Add(v); } data_dirs = c; }
            { var c = new List<string>();
              foreach (var a in (slave_accounts ?? new List<string>()))
              { var v = NormalizeSlaveEntry(a);
                if (v != null) { if (!c.Contains(v)) c.Add(v); }
                else if ((a ?? "").Trim().Length > 0) _ignored.Add("設定の口座番号「" + (a ?? "").Trim() + "」（slave_accounts）は使えない形なので無視します（「口座番号」か「口座番号_マジック番号」で書いてください）"); }
              slave_accounts = c; }
            // Values below the minimum go back to their defaults, not to the minimum. Some
            // settings also have an upper cap.
            if (stale_seconds < 1) stale_seconds = 3;
            if (stale_hold_seconds < 1) stale_hold_seconds = 5;
            if (missing_hold_seconds < 1) missing_hold_seconds = 10;
            if (master_stale_critical_seconds < 1) master_stale_critical_seconds = 60;
            if (master_stale_critical_seconds > 3600) master_stale_critical_seconds = 3600;
            if (max_accounts < 1) max_accounts = 10;
            if (max_accounts > 100) max_accounts = 100;
            if (slave_stale_seconds < 1) slave_stale_seconds = 5;
            if (slave_missing_hold_seconds < 1) slave_missing_hold_seconds = 10;
            if (slave_behind_seconds < 1) slave_behind_seconds = 30;
            if (slave_loss_alert < 0) slave_loss_alert = -slave_loss_alert;
            if (discord_min_interval_seconds < 0.2) discord_min_interval_seconds = 2.5;
            if (discord_min_interval_seconds > 600) discord_min_interval_seconds = 600;
            if (stall_per_hour < 1) stall_per_hour = 5;
            if (repeat_minutes < 1) repeat_minutes = 10;
            if (mt_window_notify_minutes < 1) mt_window_notify_minutes = 60;
            if (mt_window_notify_minutes > 1440) mt_window_notify_minutes = 1440;
            if (auto_minimize_mt_minutes < 1) auto_minimize_mt_minutes = 30;
            if (auto_minimize_mt_minutes > 1440) auto_minimize_mt_minutes = 1440;
            if (auto_minimize_self_minutes < 1) auto_minimize_self_minutes = 10;
            if (auto_minimize_self_minutes > 1440) auto_minimize_self_minutes = 1440;
            // An out-of-range percentage resets to 90 rather than being clamped. For example, 45
            // and 100 both become 90.
            if (pc_cpu_pct < 50 || pc_cpu_pct > 99) pc_cpu_pct = 90;
            if (pc_mem_pct < 50 || pc_mem_pct > 99) pc_mem_pct = 90;
            if (pc_cpu_minutes < 1) pc_cpu_minutes = 5;
            if (pc_cpu_minutes > 60) pc_cpu_minutes = 60;
            if (pc_mem_minutes < 1) pc_mem_minutes = 5;
            if (pc_mem_minutes > 60) pc_mem_minutes = 60;
            if (double.IsNaN(disk_warn_gb) || disk_warn_gb < 0.5 || disk_warn_gb > 1000) disk_warn_gb = 2;
            // A critical level above the warning level is reset to the smaller of 1 and half the
            // warning level. For example, warn 1.5 and crit 5 give crit 0.75.
            if (double.IsNaN(disk_crit_gb) || disk_crit_gb < 0.1 || disk_crit_gb > disk_warn_gb) disk_crit_gb = Math.Min(1, disk_warn_gb / 2);
            // daily_alive_time は "HH:mm" に揃える。空や不正なら 07:00
            var da = NormalizeTime(daily_alive_time);
            if (string.IsNullOrEmpty(da))
            {
                // A blank time becomes 07:00 silently, and only an invalid time adds a note.
                if (da == null) _ignored.Add("設定の daily_alive_time「" + (daily_alive_time ?? "").Trim() + "」は時刻の形（HH:mm）ではないので、07:00 にします");
                da = "07:00";
            }
            daily_alive_time = da;
            if (record_keep_days < 1 || record_keep_days > 3650) record_keep_days = 60;
            // A negative limit resets to 500, a value from 1 to 49 rises to 50, and 0 stays as "no
            // limit".
            if (record_max_mb < 0) record_max_mb = 500;
            if (record_max_mb > 0 && record_max_mb < 50) record_max_mb = 50;
            if (record_max_mb > 1000000) record_max_mb = 1000000;
        }

        /// <summary>Slave 口座の設定値を正規化して返す。使えない形なら null（Slave の接頭辞は外し、区切りは "_" に揃える）</summary>
        public static string NormalizeSlaveEntry(string raw)
        {
            var s = (raw ?? "").Trim();
            // The prefix is matched ignoring case and removed once.
            if (s.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.OrdinalIgnoreCase)) s = s.Substring(ShmDiscovery.SlavePrefix.Length);
            // Runs of spaces, '/', ',', '-', full-width '＿' or full-width '／' become a single '_'.
            // For example, "12345 - 678" gives "12345_678".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s/,\-＿／]+", "_");
            // The result must be 1 to 20 digits, optionally followed by '_' and 1 to 20 more
            // digits. Anything else, such as "abc" or "1_2_3", gives null.
            return System.Text.RegularExpressions.Regex.IsMatch(s, @"^[0-9]{1,20}(_[0-9]{1,20})?$") ? s : null;
        }

        /// <summary>
        /// 一時ファイルへ書いてから置き換える。
        /// 失敗したら false を返し、理由を LastSaveError に残す。
        /// </summary>
        public bool Save()
        {
            try
            {
                // Normalizing first means the file always holds the repaired values.
                Normalize();
                var ser = new JavaScriptSerializer();
                var text = ser.Serialize(this);
                var tmp = Path + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
                if (!File.Exists(Path))
                {
                    // 初回起動などで本体がまだ無い状態
                    File.Move(tmp, Path);
                    LastSaveError = "";
                    return true;
                }
                // 壊れた設定の原本をまだ退避できていなかったら、ここで退避してから上書きする（退避できなければ上書きしない）
                if (_backupPending) { File.Copy(Path, BackupName(), true); _backupPending = false; }
                try
                {
                    // .bak は作らない
                    File.Replace(tmp, Path, null);
                }
                catch (Exception)
                {
                    // 置き換えに失敗したら、書けている一時ファイルで本体に上書きし、一時ファイルは消す。
                    File.Copy(tmp, Path, true);
                    try { File.Delete(tmp); } catch (Exception) { }
                }
                LastSaveError = "";
                return true;
            }
            catch (Exception ex) { LastSaveError = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>設定ウィンドウの編集用コピー</summary>
        public AppConfig Clone()
        {
            var ser = new JavaScriptSerializer();
            // Round-tripping through JSON gives a deep copy, so edits to lists and dictionaries do
            // not reach the live settings. Normalize then rebuilds the copy's ignored notes.
            var copy = ser.Deserialize<AppConfig>(ser.Serialize(this));
            copy.Normalize();
            return copy;
        }
    }
}
