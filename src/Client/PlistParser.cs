/*
 * Parses plist.txt into PatchEntry items sorted by number, and supplies the path checks both list
 * parsers use: IsSafeRelative judges a relative path by its text alone, while Combine resolves it
 * against a base folder and throws if the result falls outside. Humanize formats byte counts and
 * rates in 1024-based units. Parse throws FormatException naming the first bad line, so a list is
 * accepted whole or not at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObnoRel.Client
{
    /// <summary>
    /// plist.txt 中的一行: 編號|檔名
    /// 例: 20260501000001061|Data/map/重量級/重量級_h3_m3.rar
    /// </summary>
    public class PatchEntry
    {
        public long Id;
        public string FileName;
        public int LineNo;

        public bool IsRar
        {
            get { return FileName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase); }
        }

        public override string ToString()
        {
            return Id.ToString() + "|" + FileName;
        }
    }

    public static class PlistParser
    {
        /// <summary>依編號由小到大排序後回傳。編號必須是數字、且不可重複。</summary>
        public static List<PatchEntry> Parse(string text)
        {
            List<PatchEntry> list = new List<PatchEntry>();
            Dictionary<long, PatchEntry> byId = new Dictionary<long, PatchEntry>();

            // CRLF and lone CR are normalised to LF so files with any line ending split the same
            // way. LineNo is the 1-based index into this array, with blank and comment lines still
            // counted.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                // U+FEFF is trimmed between two whitespace trims because a UTF-8 file saved with a
                // BOM leaves it at the start of the first line.
                string line = raw.Trim().Trim('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
                {
                    continue;
                }

                // Only the first '|' splits the line. Anything after it, including further bars,
                // becomes the name, and IsSafeRelative then rejects it because it contains '|'.
                int sep = line.IndexOf('|');
                if (sep < 0)
                {
                    throw new FormatException("plist.txt 第 " + (i + 1) + " 行缺少分隔符號 '|': " + raw);
                }

                string idPart = line.Substring(0, sep).Trim();
                string namePart = line.Substring(sep + 1).Trim();

                long id;
                if (!Int64.TryParse(idPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    throw new FormatException("plist.txt 第 " + (i + 1) + " 行編號不是數字: " + raw);
                }
                if (id < 0)
                {
                    throw new FormatException("plist.txt 第 " + (i + 1) + " 行編號不可為負數: " + raw);
                }
                if (namePart.Length == 0)
                {
                    throw new FormatException("plist.txt 第 " + (i + 1) + " 行沒有檔案名稱: " + raw);
                }

                // Backslashes become slashes before the check, so 'Data\map\a.rar' is stored as
                // 'Data/map/a.rar', the same separator verify.txt paths use.
                namePart = namePart.Replace('\\', '/');
                if (!SafePath.IsSafeRelative(namePart))
                {
                    throw new FormatException("plist.txt 第 " + (i + 1) + " 行檔案路徑不合法: " + raw);
                }

                PatchEntry e = new PatchEntry();
                e.Id = id;
                e.FileName = namePart;
                e.LineNo = i + 1;

                PatchEntry dup;
                if (byId.TryGetValue(id, out dup))
                {
                    throw new FormatException("plist.txt 編號 " + id + " 重複 (第 " + dup.LineNo + " 行與第 " + e.LineNo + " 行)");
                }
                byId[id] = e;
                list.Add(e);
            }

            // Sorting happens only after every line is read, so the file may list numbers in any
            // order; the returned list is ascending by Id.
            list.Sort(delegate(PatchEntry a, PatchEntry b) { return a.Id.CompareTo(b.Id); });
            return list;
        }
    }

    /// <summary>
    /// 驗證路徑不會跳出更新目錄。更新檔是從網路下載的，絕對不能相信裡面的路徑。
    /// </summary>
    public static class SafePath
    {
        public static bool IsSafeRelative(string relative)
        {
            if (String.IsNullOrEmpty(relative))
            {
                return false;
            }
            if (relative.IndexOfAny(new char[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                return false; // 絕對路徑 / 磁碟機 / 通配符 / 非法檔名字元
            }
            if (relative.StartsWith("/") || relative.StartsWith("\\"))
            {
                return false;
            }
            // Splitting on '/' turns leading, trailing or doubled slashes into empty parts, so
            // 'a//b' and 'a/' fail. 'a/../b' and './a' fail through the dot check.
            string[] parts = relative.Split('/');
            foreach (string p in parts)
            {
                if (p.Length == 0)
                {
                    return false;
                }
                if (p == "." || p == "..")
                {
                    return false;
                }
                // 名稱前後不能有空白，Windows 會自動去掉，結果會和清單比對不到
                if (p.Trim() != p)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>baseDir + relative，並再確認解析後的完整路徑仍在 baseDir 之下。</summary>
        public static string Combine(string baseDir, string relative)
        {
            // GetFullPath collapses any '..' still present, so the prefix test below sees where
            // the path really points.
            string combined = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(baseDir, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            string basePath = System.IO.Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath = basePath + System.IO.Path.DirectorySeparatorChar;
            }
            if (!combined.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.UnauthorizedAccessException("路徑超出更新目錄範圍: " + relative);
            }
            return combined;
        }

        public static void EnsureDirFor(string filePath)
        {
            string dir = System.IO.Path.GetDirectoryName(filePath);
            if (!String.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
        }
    }

    /// <summary>
    /// 位元組與傳輸速度的顯示。一律用 1024 為單位 —— 遊戲的 KB/MB 指的是 2 進位，
    /// 玩家拿工具顯示的數字去對照檔案多大時，用 1000 為單位會差 2.4%。
    /// </summary>
    public static class Humanize
    {
        public static string Bytes(long n)
        {
            // Each step divides by 1024 and moves up a unit while the value is still 1024 or more.
            // For example, 1536 gives 1.5 KB and 1048576 gives 1.0 MB. GB is the last unit and
            // keeps two decimals.
            if (n < 1024)
            {
                return n + " B";
            }
            double v = n / 1024.0;
            if (v < 1024)
            {
                return v.ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            v = v / 1024.0;
            if (v < 1024)
            {
                return v.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            v = v / 1024.0;
            return v.ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>0 或還沒量出來時回傳空字串，呼叫端就省略不印</summary>
        public static string Speed(double bytesPerSec)
        {
            if (bytesPerSec <= 0)
            {
                return "";
            }
            return Bytes((long)bytesPerSec) + "/s";
        }
    }
}
