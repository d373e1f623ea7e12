/*
 * Appends one timestamped, single-line entry per call to patch.log in the given folder. Write
 * flattens the message with OneLine and never throws. It returns an empty string on success, or a
 * note carrying the exception text for the caller to append.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ObnoRel.Client
{
    /// <summary>
    /// 更新結果寫成檔案留給事後查看，一次一行、附時間。
    /// </summary>
    public static class PatchLog
    {
        public const string FileName = "patch.log";

        /// <summary>
        /// 結果寫進 patch.log，回傳附加在訊息後的提示語 (寫入失敗時會說明原因)。
        /// </summary>
        public static string Write(string dir, string message)
        {
            try
            {
                // The time uses local clock and an invariant-culture format, so the stamp reads
                // the same under any regional setting. The message is flattened first so that each
                // entry fills exactly one line.
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] " + OneLine(message) + "\r\n";
                File.AppendAllText(Path.Combine(dir, FileName), line, new System.Text.UTF8Encoding(true));
                return "";
            }
            catch (Exception ex)
            {
                // 記錄寫不進去 (目錄是唯讀、磁碟滿) 也不能因此中斷更新
                return "\r\n(patch.log 寫入失敗: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// 記錄一行一個項目，所以換行要壓成單行。驗證失敗之類的訊息是多行的，
        /// 留著換行會讓記錄變得忽長忽短、一眼看不出哪裡是開頭。
        /// </summary>
        private static string OneLine(string message)
        {
            List<string> lines = new List<string>();
            foreach (string raw in (message ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
            return lines.Count == 0 ? "(沒有錯誤訊息)" : String.Join(" | ", lines.ToArray());
        }
    }
}
