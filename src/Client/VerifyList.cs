/*
 * Parses verify.txt into top-level VerifyEntry items, each .rar carrying the '>' lines after it as
 * Children, and answers lookups by top-level path. Parse reads line by line and hands each record
 * to ParseEntry for its field checks. It then attaches the entry either to the latest top-level
 * entry, which must be a .rar, or to the top-level list. Any malformed, duplicate or orphaned
 * line, and any archive with no listed contents, raises FormatException, so a VerifyList only
 * comes back for a fully consistent file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObnoRel.Client
{
    /// <summary>
    /// verify.txt 中的一行: 應該存在的檔案與它的大小、MD5；.rar 下一層以 > 開頭的是壓縮檔內容。
    ///
    /// 格式:
    ///     Data/MapUnLimit.rar|27179822|7a5aa871de4fedf4e0b7cd3e835c2f52
    ///     >MapUnLimit/a.txt|29580|f5780d5a8370bc68ac38285d9e5c22ad
    /// 每一行都是 檔名|大小|MD5。
    /// </summary>
    public class VerifyEntry
    {
        public string Path;       // 斜線格式的相對路徑
        public long Size;         // 位元組數
        public string Md5;        // 小寫 32 位十六進位
        public int LineNo;
        public List<VerifyEntry> Children;  // 壓縮檔的內容 (以 > 開頭的行)，一般檔案為 null

        public bool IsRar
        {
            get { return Path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// 對應到磁碟上檔案的條目。一般檔案就是它自己；壓縮檔要用內含清單逐一
        /// 對照遊戲目錄的列表，所以這裡回傳子項 (清單裡一定會列出內容)。
        /// </summary>
        public IList<VerifyEntry> DiskFiles
        {
            get
            {
                // Parse rejects a .rar without children, so in parsed lists only plain files fall
                // through to the one-item array, which is built anew on each call.
                if (Children != null && Children.Count > 0)
                {
                    return Children;
                }
                return new VerifyEntry[] { this };
            }
        }
    }

    public class VerifyList
    {
        public readonly List<VerifyEntry> Entries = new List<VerifyEntry>(); // 只有頂層，壓縮檔內容在 Children
        private readonly Dictionary<string, VerifyEntry> _byPath = new Dictionary<string, VerifyEntry>(StringComparer.OrdinalIgnoreCase); // 只記頂層
        public string Version = ""; // #ver=X.XX.XX

        public VerifyEntry Find(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }
            // Backslashes become slashes, and _byPath ignores case, so Find("data\a.rar") returns
            // the entry stored as 'Data/a.rar'. Archive contents are not indexed and give null.
            string key = path.Replace('\\', '/');
            VerifyEntry e;
            return _byPath.TryGetValue(key, out e) ? e : null;
        }

        /// <summary>清單實際會驗到的檔案數 (頂層一般檔案 + 壓縮檔內含的每個檔案)，統計畫面進度用</summary>
        public int DiskFileCount
        {
            get
            {
                int n = 0;
                foreach (VerifyEntry e in Entries)
                {
                    // A plain file adds 1 and an archive adds its child count: one plain file plus
                    // an archive with 3 children gives 4.
                    n += e.DiskFiles.Count;
                }
                return n;
            }
        }

        public static VerifyList Parse(string text)
        {
            VerifyList list = new VerifyList();
            // seen covers top-level and child paths together, case-insensitively. A child that
            // repeats a top-level path, or the same path listed under two archives, therefore
            // counts as a duplicate.
            Dictionary<string, VerifyEntry> seen = new Dictionary<string, VerifyEntry>(StringComparer.OrdinalIgnoreCase);
            VerifyEntry lastParent = null;

            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string line = raw.Trim().Trim('\uFEFF').Trim();
                int lineNo = i + 1;
                if (line.Length == 0)
                {
                    continue;
                }
                // This check must run before the general '#' comment rule, or the version line
                // would be skipped as a comment. A later #ver= line overwrites an earlier one.
                if (line.StartsWith("#ver=", StringComparison.OrdinalIgnoreCase))
                {
                    list.Version = line.Substring(5).Trim();
                    continue;
                }
                if (line.StartsWith("#") || line.StartsWith("//"))
                {
                    continue;
                }

                bool child = line.StartsWith(">");
                if (child)
                {
                    line = line.Substring(1).Trim();
                }

                VerifyEntry e = ParseEntry(line, lineNo, raw);

                VerifyEntry dup;
                if (seen.TryGetValue(e.Path, out dup))
                {
                    throw new FormatException("verify.txt 路徑 " + e.Path + " 重複 (第 " + dup.LineNo + " 行與第 " + e.LineNo + " 行)");
                }
                seen[e.Path] = e;

                if (child)
                {
                    // lastParent is the latest top-level entry, not the latest .rar. So '>' lines
                    // directly after a plain file are rejected even if an archive appeared
                    // earlier.
                    if (lastParent == null || !lastParent.IsRar)
                    {
                        throw new FormatException("verify.txt 第 " + lineNo + " 行的 '>' 子項前面沒有對應的 .rar 項目: " + raw);
                    }
                    lastParent.Children.Add(e);
                    continue;
                }

                if (e.IsRar)
                {
                    // Only archives get a Children list; plain entries keep null, which DiskFiles
                    // checks for.
                    e.Children = new List<VerifyEntry>();
                }
                list.Entries.Add(e);
                list._byPath[e.Path] = e;
                lastParent = e;
            }

            // 壓縮檔一定要列出內容，否則解壓後被改過的檔案會驗證通過。
            foreach (VerifyEntry e in list.Entries)
            {
                if (e.IsRar && e.Children.Count == 0)
                {
                    throw new FormatException("verify.txt 第 " + e.LineNo + " 行的 " + e.Path + " 沒有列出壓縮檔內容 (以 '>' 開頭的子項)。少了內容清單就無法判斷解壓後的檔案是否被改過。");
                }
            }
            return list;
        }

        private static VerifyEntry ParseEntry(string line, int lineNo, string raw)
        {
            // Exactly three fields are required, so a path containing '|' or an extra trailing
            // field fails here instead of being cut short.
            string[] parts = line.Split('|');
            if (parts.Length != 3)
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行格式應為 檔案名稱|大小|MD5: " + raw);
            }

            string path = parts[0].Trim().Replace('\\', '/');
            string sizeText = parts[1].Trim();
            // Lower-casing happens before Md5Util.IsValid, so the stored value is lower case
            // whatever case the file used.
            string md5 = parts[2].Trim().ToLowerInvariant(); // 比對統一轉小寫

            if (path.Length == 0)
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行沒有檔案名稱: " + raw);
            }
            if (!SafePath.IsSafeRelative(path))
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行檔案路徑不合法: " + raw);
            }

            long size;
            if (!Int64.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行大小不是數字: " + raw);
            }
            // Zero is accepted, so an empty file can be listed.
            if (size < 0)
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行大小不可為負數: " + raw);
            }
            if (!Md5Util.IsValid(md5))
            {
                throw new FormatException("verify.txt 第 " + lineNo + " 行的 MD5 不是 32 位十六進位字串: " + raw);
            }

            VerifyEntry e = new VerifyEntry();
            e.Path = path;
            e.Size = size;
            e.Md5 = md5;
            e.LineNo = lineNo;
            return e;
        }
    }
}
