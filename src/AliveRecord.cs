/*
 * Keeps a small JSON record of the running agent in alive.json and works out how the previous run
 * ended. AliveFile reads and writes an AliveRecord and finds the newest crash file since a given
 * time. AliveRecord keeps its times as invariant-culture strings through T and P.
 * ShutdownInfo.From compares Windows event log entries (WinEvent) with the last alive time to
 * decide whether the machine rebooted, stopped unexpectedly or was shut down on purpose. Reason
 * and AliveWords turn the result into notice text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
	// 通知の文に使う言い回し
	public static class AliveWords
	{
		// 経過時間を「N 分」「N 時間 M 分」「N 日 M 時間」で表す（最短 1 分）
		public static string Dur(TimeSpan t)
		{
			// Rounds to whole minutes and never shows less than 1, so 90.4 minutes gives "1 時間 30
			// 分". From 1440 minutes on it switches to rounded hours: 25 hours gives "1 日 1 時間",
			// and whole days drop the hour part.
			long min = (long)Math.Round(t.TotalMinutes);
			if (min < 1) min = 1;
			if (min < 60) return min + " 分";
			if (min < 1440) return (min / 60) + " 時間" + (min % 60 > 0 ? " " + (min % 60) + " 分" : "");
			long hours = (long)Math.Round(t.TotalHours);
			return (hours / 24) + " 日" + (hours % 24 > 0 ? " " + (hours % 24) + " 時間" : "");
		}

		// 期間の表示。同じ日なら終わりは時刻だけ
		public static string Range(DateTime from, DateTime to)
		{
			// 09:00 to 17:30 on the same day gives "MM/dd 09:00〜17:30". If the dates differ, both
			// ends carry the date.
			return from.ToString("MM/dd HH:mm") + "〜" + (from.Date == to.Date ? to.ToString("HH:mm") : to.ToString("MM/dd HH:mm"));
		}
	}

	// 生存の記録（alive.json）
	public class AliveRecord
	{
		/// <summary>
		/// All time fields are written and parsed with this format and the invariant culture, so
		/// the file reads the same on any locale.
		/// </summary>
		public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
		public int pid;
		public bool autostart;
		// yyyy-MM-dd HH:mm:ss
		public string started = "", last = "", ended = "";
		public static string T(DateTime d)
		{
			return d.ToString(TimeFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns null for null, empty or any text not exactly in TimeFormat.
		/// </summary>
		public static DateTime? P(string s)
		{
			DateTime d;
			return DateTime.TryParseExact(s ?? "", TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
		}
		public string version = "";
		// どう終わったか・その理由・補足
		public string end = "", end_why = "", end_note = "";
	}

	// 読み書き。ファイルが無いときは null、こわれているときは最後に書いた時刻だけを返す
	public static class AliveFile
	{
		public const string Name = "alive.json";
		public static string PathIn(string dir) { return Path.Combine(dir, Name); }

		/// <summary>
		/// If the JSON can't be read or deserializes to null, the second try returns a record
		/// holding only last, taken from the file's local last-write time. Returns null when
		/// neither alive.json nor alive.json.tmp exists.
		/// </summary>
		public static AliveRecord Read(string dir)
		{
			string p = PathIn(dir);
			try
			{
				// 本体が無いときは書きかけの .tmp を読む
				if (!File.Exists(p)) { p = p + ".tmp"; if (!File.Exists(p)) return null; }
				string s = File.ReadAllText(p, Encoding.UTF8);
				AliveRecord r = new JavaScriptSerializer().Deserialize<AliveRecord>(s);
				if (r != null) return Fix(r);
			}
			catch (Exception) { }
			// JSON としてこわれている＝最後の記録の時刻はファイルから取る
			try
			{
				if (File.Exists(p)) return new AliveRecord { last = AliveRecord.T(File.GetLastWriteTime(p)) };
			}
			catch (Exception) { }
			return null;
		}

		/// <summary>
		/// A JSON null overwrites the "" defaults, so every string field is reset to "" for callers
		/// that use Length without null checks.
		/// </summary>
		static AliveRecord Fix(AliveRecord r)
		{
			r.version = r.version ?? ""; r.started = r.started ?? ""; r.last = r.last ?? ""; r.ended = r.ended ?? "";
			r.end = r.end ?? ""; r.end_why = r.end_why ?? ""; r.end_note = r.end_note ?? "";
			return r;
		}

		// 置換は .tmp を置いてから置換（書き込み中に読まれても壊れた JSON を読まないように）
		public static bool Write(string dir, AliveRecord r)
		{
			try
			{
				Directory.CreateDirectory(dir);
				string p = PathIn(dir), tmp = p + ".tmp";
				File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(r), new UTF8Encoding(false));
				if (!File.Exists(p)) { File.Move(tmp, p); return true; }
				// If Replace throws, the new file is copied over the live one and the leftover
				// .tmp is deleted, ignoring a failed delete. Returns the file name, not the path.
				try { File.Replace(tmp, p, null); }
				catch (Exception) { File.Copy(tmp, p, true); try { File.Delete(tmp); } catch (Exception) { } }
				return true;
			}
			catch (Exception) { return false; }
		}

		// since 以降でいちばん新しいクラッシュ記録（crash_yyyyMMdd_HHmmss.txt）のファイル名。無ければ null
		public static string CrashAfter(string dir, DateTime since)
		{
			try
			{
				if (!Directory.Exists(dir)) return null;
				string best = null;
				DateTime bestAt = DateTime.MinValue;
				foreach (string f in Directory.GetFiles(dir, "crash_*.txt"))
				{
					string stem = Path.GetFileNameWithoutExtension(f);
					DateTime at;
					// Substring(6) drops the "crash_" prefix, leaving the yyyyMMdd_HHmmss stamp.
					// Names that don't parse are skipped.
					if (!DateTime.TryParseExact(stem.Substring(6), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out at)) continue;
					// The one second of slack lets a stamp truncated to whole seconds still count.
					// A strict > against bestAt keeps the first of equal stamps.
					if (at < since.AddSeconds(-1) || at <= bestAt) continue;
					best = Path.GetFileName(f);
					bestAt = at;
				}
				return best;
			}
			catch (Exception) { return null; }
		}
	}

	// イベントログの1件
	public class WinEvent
	{
		public int Id;
		public DateTime At;
		public string Provider = "";
		// テンプレートの差し込み文字列
		public string[] Props = new string[0];
		// 差し込み文字列（0 始まり）。無ければ空
		public string P(int i) { return Props == null || i < 0 || i >= Props.Length ? "" : (Props[i] ?? ""); }
	}

	// イベントログから分かる前回の終わり方（再起動・予期しない停止・計画された再起動など）
	public class ShutdownInfo
	{
		public const string KernelGeneral = "Microsoft-Windows-Kernel-General";
		public const string KernelPower = "Microsoft-Windows-Kernel-Power";
		public const string User32 = "User32";
		public const string EventLog = "EventLog";
		public bool Read;
		public bool Rebooted;
		public DateTime? BootAt;
		public bool Unexpected;
		public bool Planned;
		public DateTime? PlannedAt;
		public bool WindowsUpdate;
		public bool CleanShutdown;
		public string Error = "";
		public bool Restart = true;
		public string User = "";
		public string Process = "";

		// 最後に生きていた時刻のあとの起動と、その前後の停止の記録から判定する
		public static ShutdownInfo From(List<WinEvent> evs, DateTime lastAlive)
		{
			ShutdownInfo r = new ShutdownInfo { Read = evs != null };
			if (evs == null) return r;
			List<WinEvent> list = new List<WinEvent>(evs);
			// Works on a sorted copy, so the first match in each loop is the earliest and the
			// caller's list is untouched.
			list.Sort(delegate (WinEvent a, WinEvent b) { return a.At.CompareTo(b.At); });
			DateTime from = lastAlive.AddMinutes(-3);
			// 起動（Kernel-General 12 / EventLog 6005）
			foreach (WinEvent e in list)
			{
				if (e.At <= lastAlive) continue;
				if ((e.Id == 12 && e.Provider == KernelGeneral) || (e.Id == 6005 && e.Provider == EventLog))
				{
					r.Rebooted = true; r.BootAt = e.At;
					break;
				}
			}
			WinEvent plan = null;
			foreach (WinEvent e in list)
			{
				bool beforeBoot = !r.BootAt.HasValue || e.At <= r.BootAt.Value.AddSeconds(60);
				// 予期しない停止（Kernel-Power 41 / EventLog 6008）
				if (((e.Id == 41 && e.Provider == KernelPower) || (e.Id == 6008 && e.Provider == EventLog))
					&& e.At > lastAlive && (!r.BootAt.HasValue || e.At <= r.BootAt.Value.AddMinutes(10)))
				{
					// Requires a time after lastAlive and, when a boot was found, no later than 10
					// minutes after it. The continue keeps such an entry out of the planned and
					// clean checks.
					r.Unexpected = true;
					continue;
				}
				// 計画された再起動・シャットダウン（User32 1074）は最初の1件
				if (e.Id == 1074 && e.Provider == User32 && e.At >= from && beforeBoot && plan == null)
					plan = e;
				// 正常な停止（Kernel-General 13 / EventLog 6006）
				else if (((e.Id == 13 && e.Provider == KernelGeneral) || (e.Id == 6006 && e.Provider == EventLog))
					&& e.At >= from && beforeBoot)
					r.CleanShutdown = true;
			}
			// Only the earliest qualifying 1074 entry is parsed. Unexpected and CleanShutdown may
			// be set alongside it.
			if (plan != null) r.ApplyPlanned(plan);
			return r;
		}

		// User32 1074 の差し込み文字列から、操作したプロセス・理由・種別・ユーザーを読む
		public void ApplyPlanned(WinEvent e)
		{
			Planned = true;
			PlannedAt = e.At;
			string proc = e.P(0);
			// Text like "C:\Windows\System32\shutdown.exe (HOST)" is cut at the last " (" and
			// reduced to "shutdown.exe".
			int cut = proc.LastIndexOf(" (", StringComparison.Ordinal);
			if (cut > 0) proc = proc.Substring(0, cut);
			try { Process = Path.GetFileName(proc.Trim()); }
			catch (Exception) { Process = proc.Trim(); }
			uint code = 0;
			string raw = e.P(3).Trim();
			if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				uint.TryParse(raw.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
			// 計画された（0x80000000）オペレーティング システム（0x00020000）の理由
			bool osPlanned = (code & 0x80000000u) != 0 && (code & 0x00FF0000u) == 0x00020000u;
			string low = proc.ToLowerInvariant();
			bool updater = low.Contains("\\uus\\") || low.Contains("mousocoreworker") || low.Contains("monotificationux")
				|| low.Contains("musnotification") || low.Contains("trustedinstaller") || low.Contains("usoclient")
				|| low.Contains("wuauclt") || low.Contains("updateorchestrator");
			// For 0x80020010 the planned bit is set and the major reason is 0x02, so osPlanned is
			// true. Either that or a known update process marks Windows Update.
			WindowsUpdate = osPlanned || updater;
			string kind = e.P(4).ToLowerInvariant();
			// Restart words always win. Otherwise only power or shutdown words make it a shutdown,
			// so empty or unknown text counts as a restart.
			Restart = kind.Contains("再起動") || kind.Contains("restart")
				|| (!kind.Contains("電源") && !kind.Contains("power") && !kind.Contains("shutdown") && !kind.Contains("シャットダウン"));
			string user = e.P(6).Trim();
			int bs = user.LastIndexOf('\\');
			if (bs >= 0) user = user.Substring(bs + 1);
			User = user.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || user.Length == 0 ? "" : user;
		}

		public string KindWord { get { return Restart ? "再起動" : "シャットダウン"; } }

		// 終わり方の説明。分からなければ空
		public string Reason()
		{
			// The unexpected stop takes precedence, then Windows Update, then a user or process. A
			// clean shutdown alone gives "".
			if (Unexpected) return "予期しない停止（電源断・強制リセット・フリーズなど）";
			if (Planned && WindowsUpdate) return "Windows Update による" + KindWord;
			if (Planned)
				return (User.Length > 0 ? User + " による" : "") + KindWord + "の操作"
					+ (User.Length == 0 && Process.Length > 0 ? "（" + Process + "）" : "");
			return "";
		}
	}
}
