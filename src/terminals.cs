/*
 * Describes the MT4/MT5 terminals and data folders being watched, and derives each terminal's
 * journal folder from its data folder or its MQL log folder.
 */
using System;
using System.IO;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 監視対象ターミナル。
    /// </summary>
    public class TerminalInfo
    {
        public string Id;         // 識別子
        public string Name;       // 表示名
        public string Kind;       // MT5 / MT4
        public string LogsDir;    // <Data>\MQL5\Logs または <Data>\MQL4\Logs
        /// <summary>
        /// May be empty. JournalDir then derives the folder from LogsDir.
        /// </summary>
        public string DataDir;    // ターミナルのデータフォルダ（不明なら LogsDir から推定）

        /// <summary>表示名（名前 (種別)）</summary>
        public string Label { get { return Name + " (" + Kind + ")"; } }

        /// <summary>設定の保存キー（Id/種別）</summary>
        public string Key { get { return Id + "/" + Kind; } }

        /// <summary>ターミナルのジャーナル（<Data>\logs）</summary>
        public string JournalDir
        {
            get
            {
                try
                {
                    // DataDir is preferred. Otherwise two levels up from LogsDir are taken, so
                    // "C:\X\MQL5\Logs" becomes "C:\X" and the result is "C:\X\logs".
                    string d = DataDir;
                    if (string.IsNullOrEmpty(d) && !string.IsNullOrEmpty(LogsDir))
                        d = Path.GetDirectoryName(Path.GetDirectoryName(LogsDir)); // <Data>\MQL5\Logs の 2 つ上
                    // Returns "" when neither folder is known or a path is malformed, never null.
                    return string.IsNullOrEmpty(d) ? "" : Path.Combine(d, "logs");
                }
                catch (Exception) { return ""; }
            }
        }
    }

    /// <summary>
    /// データフォルダ。
    /// </summary>
    public class DataFolder
    {
        public string Id;        // フォルダの識別子
        public string Name;      // 表示名
        public string Dir;       // データフォルダ
        /// <summary>
        /// Set for folders used in portable mode rather than from the standard data location.
        /// </summary>
        public bool   Portable;  // ポータブル
    }
}
