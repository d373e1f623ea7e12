/*
 * Computes lowercase hex MD5 digests and keeps a text cache of the MD5 last seen for each relative
 * path at a given size and UTC write time. A scan calls Load, asks Get per file, hashes only
 * misses (for example with OfFile), records them with Put or PutFromDisk, then calls Save. Get and
 * Put touch only the in-memory rows; Save rewrites the whole file, and only after a change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObnoRel.Client
{
    /// <summary>計算檔案的 MD5，回傳小寫 32 字元十六進位。</summary>
    public static class Md5Util
    {
        /// <summary>
        /// Accepts exactly 32 hex digits in either case, the hex length of a 16-byte MD5; null or
        /// any other character gives false.
        /// </summary>
        public static bool IsValid(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        public static string OfFile(string path)
        {
            // FileShare.ReadWrite lets the open succeed while another process has the file open
            // for writing; a missing or unreadable file throws to the caller.
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
                return Hex(md5.ComputeHash(fs));
        }

        public static string OfBytes(byte[] data)
        {
            using (MD5 md5 = MD5.Create()) return Hex(md5.ComputeHash(data));
        }

        private static string Hex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            // Each byte becomes two lowercase digits, e.g. 0x0A gives "0a", so 16 bytes yield the
            // 32 characters IsValid expects.
            foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    /// <summary>
    /// MD5 快取。以「相對路徑|大小|修改時間(UTC Ticks)|MD5」記錄已知 MD5，
    /// 掃描時若大小與修改時間都和快取完全相同 → 直接沿用，不重讀檔案算 MD5。
    /// </summary>
    public class HashCache
    {
        private const string Header = "#YPCACHE1";
        private readonly string _path;
        /// <summary>
        /// Keys use forward slashes and compare case-insensitively, so "A\b.txt" and "a/B.txt"
        /// share one row.
        /// </summary>
        private readonly Dictionary<string, Row> _rows = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        private bool _dirty;

        public HashCache(string path) { _path = path; }
        public string Path { get { return _path; } }

        private class Row { public long Size, Ticks; public string Md5; }

        public void Load()
        {
            _rows.Clear();
            _dirty = false;
            try
            {
                if (!File.Exists(_path)) return;
                string[] lines = File.ReadAllText(_path, Encoding.UTF8)
                                     .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                // The first line must equal the header after trimming spaces and a byte-order
                // mark; any other file leaves the cache empty.
                if (lines.Length == 0 || lines[0].Trim().Trim('\uFEFF').Trim() != Header) return;
                for (int i = 1; i < lines.Length; i++)
                {
                    // Rows without exactly four fields, with non-numeric size or ticks, a bad MD5
                    // or an empty path are skipped; a later duplicate path overwrites an earlier
                    // one.
                    string[] p = lines[i].Split('|');
                    if (p.Length != 4) continue;
                    long size, ticks;
                    if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
                    if (!long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                    string md5 = p[3].Trim().ToLowerInvariant();
                    if (!Md5Util.IsValid(md5)) continue;
                    string rel = p[0].Trim().Replace('\\', '/');
                    if (rel.Length == 0) continue;
                    _rows[rel] = new Row { Size = size, Ticks = ticks, Md5 = md5 };
                }
            }
            catch { _rows.Clear(); }
        }

        /// <summary>大小與修改時間都相同才沿用；否則回傳 null。</summary>
        public string Get(string relativePath, long size, long ticks)
        {
            Row r;
            if (!_rows.TryGetValue(Key(relativePath), out r)) return null;
            // A row stored as (100, T) answers only for size 100 and ticks T; the same size with a
            // newer time returns null, so the file must be rehashed.
            return (r.Size == size && r.Ticks == ticks) ? r.Md5 : null;
        }

        public void Put(string relativePath, long size, long ticks, string md5)
        {
            if (!Md5Util.IsValid(md5)) return;
            _rows[Key(relativePath)] = new Row { Size = size, Ticks = ticks, Md5 = md5.ToLowerInvariant() };
            _dirty = true;
        }

        /// <summary>用「剛剛算出來」的結果更新（會再 stat 一次取得大小與時間）。</summary>
        public void PutFromDisk(string relativePath, string fullPath, string md5)
        {
            try
            {
                // Size and time are read after hashing; a missing file or any I/O error adds
                // nothing.
                FileInfo fi = new FileInfo(fullPath);
                if (!fi.Exists) return;
                Put(relativePath, fi.Length, fi.LastWriteTimeUtc.Ticks, md5);
            }
            catch { }
        }

        /// <summary>若內容有變動才寫回；失敗時回傳錯誤訊息。</summary>
        public string Save()
        {
            // Returns null both when nothing changed and on success; on failure the message is
            // returned and the dirty flag stays set, so a later Save writes again.
            if (!_dirty) return null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Header).Append("\r\n");
                foreach (KeyValuePair<string, Row> kv in _rows)
                {
                    sb.Append(kv.Key).Append('|')
                      .Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(kv.Value.Md5).Append("\r\n");
                }
                SafePath.EnsureDirFor(_path);
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
                _dirty = false;
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static string Key(string relativePath)
        {
            // Only backslashes are converted here, with no trimming as Load does; null becomes the
            // empty key.
            return (relativePath ?? "").Replace('\\', '/');
        }
    }
}
