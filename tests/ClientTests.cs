/*
 * Unit tests that pin the client library's rules: plist and verify-list parsing, relative-path
 * checks, hash cache persistence, log lines, byte formatting, process lookup, RAR extraction and
 * MD5 helpers. Each test gets its own temporary folder from TempFolderTest. The extraction tests
 * also need UnRAR.exe and sample.rar in the build output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using ObnoRel.Client;
using Xunit;

namespace ObnoRel.Tests
{
    /// <summary>
    /// ObnoRel.Client 的規則: 解析器、路徑安全、MD5 快取、記錄、顯示、程式檢查、解壓縮。
    /// </summary>
    public class ClientTests : TempFolderTest
    {
        /// <summary>
        /// MD5 of ASCII "abc", which Md5OfBytesAndFileAgree checks directly; other tests use it as
        /// a known-good hash.
        /// </summary>
        private const string AbcMd5 = "900150983cd24fb0d6963f7d28e17f72";

        [Fact]
        public void PlistSortsByNumberAndSkipsComments()
        {
            // The input mixes a BOM, '#' and '//' comment lines, a blank line, CRLF and bare LF
            // endings, unsorted ids and a backslash path. The expected result is sorted by Id,
            // uses forward slashes and detects .rar.
            List<PatchEntry> list = PlistParser.Parse("\uFEFF# comment\r\n\r\n// note\r\n30|Data\\b.rar\r\n10|a.txt\n20|sub/c.txt");
            Assert.Equal(new long[] { 10, 20, 30 }, new long[] { list[0].Id, list[1].Id, list[2].Id });
            Assert.Equal("Data/b.rar", list[2].FileName);
            Assert.True(list[2].IsRar);
        }

        /// <summary>
        /// Each case must throw FormatException: no '|' separator, a non-numeric id, a negative id,
        /// an empty name, a parent-directory path, and the same id twice.
        /// </summary>
        [Theory]
        [InlineData("10 a.txt")]
        [InlineData("ten|a.txt")]
        [InlineData("-1|a.txt")]
        [InlineData("10|")]
        [InlineData("10|../a.txt")]
        [InlineData("10|a.txt\r\n10|b.txt")]
        public void PlistRefuses(string text)
        {
            Assert.Throws<FormatException>(() => PlistParser.Parse(text));
        }

        [Fact]
        public void VerifyListAttachesArchiveContents()
        {
            // Lines starting with '>' (a space after it is allowed) belong to the preceding .rar
            // entry, so only two top-level entries result. The upper-case MD5 comes back
            // lower-cased.
            VerifyList list = VerifyList.Parse("#ver=1.02.3\r\na.txt|3|" + AbcMd5 + "\r\nData\\Pack.rar|9|" + AbcMd5.ToUpperInvariant()
                + "\r\n>x/one.txt|3|" + AbcMd5 + "\r\n> x/two.txt|3|" + AbcMd5 + "\r\n");
            Assert.Equal("1.02.3", list.Version);
            Assert.Equal(2, list.Entries.Count);
            Assert.Equal(2, list.Entries[1].Children.Count);
            Assert.Equal("x/two.txt", list.Entries[1].Children[1].Path);
            Assert.Equal(AbcMd5, list.Entries[1].Md5);
            Assert.Equal(3, list.DiskFileCount);
            // Find ignores case and slash direction but only searches top-level entries, so a
            // child's path returns null.
            Assert.Same(list.Entries[1], list.Find("data\\pack.RAR"));
            Assert.Null(list.Find("x/one.txt"));
        }

        /// <summary>
        /// Rejected in turn: a child with no archive before it, an archive with no children, paths
        /// differing only in case, a child repeating a top-level path, a non-numeric size and a
        /// non-hex MD5.
        /// </summary>
        [Theory]
        [InlineData("a.txt|3|M\r\n>b.txt|3|M")]
        [InlineData("a.rar|3|M")]
        [InlineData("a.txt|3|M\r\nA.TXT|3|M")]
        [InlineData("a.txt|3|M\r\nb.rar|3|M\r\n>a.txt|3|M")]
        [InlineData("a.txt|three|M")]
        [InlineData("a.txt|3|900150983cd24fb0d6963f7d28e17f7g")]
        public void VerifyListRefuses(string text)
        {
            // M is replaced with a real hash, so each case fails only for its intended fault.
            Assert.Throws<FormatException>(() => VerifyList.Parse(text.Replace("M", AbcMd5)));
        }

        /// <summary>
        /// Only plain relative paths with forward slashes pass. Rooted, drive-relative, '..' and
        /// '.' segments, empty segments, wildcards and a segment with a leading space are all
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("data/a.txt", true)]
        [InlineData("/a.txt", false)]
        [InlineData("C:a.txt", false)]
        [InlineData("data/../a.txt", false)]
        [InlineData("./a.txt", false)]
        [InlineData("data//a.txt", false)]
        [InlineData("*.txt", false)]
        [InlineData("data/ a.txt", false)]
        public void SafeRelativePaths(string path, bool safe)
        {
            Assert.Equal(safe, SafePath.IsSafeRelative(path));
        }

        [Fact]
        public void CombineRefusesPathOutsideBase()
        {
            string game = Path.Combine(_dir, "game");
            Assert.Equal(Path.Combine(game, "data", "a.txt"), SafePath.Combine(game, "data/a.txt"));
            // Escaping the base throws UnauthorizedAccessException, the type CheckGame catches and
            // reports.
            Assert.Throws<UnauthorizedAccessException>(() => SafePath.Combine(game, "../x.txt"));
            // A sibling folder whose name starts with the base's name is outside too.
            Assert.Throws<UnauthorizedAccessException>(() => SafePath.Combine(game, "../game2/x.txt"));
        }

        [Fact]
        public void HashCacheSurvivesSaveAndLoad()
        {
            string path = Path.Combine(_dir, "cache", "update.cache");
            HashCache cache = new HashCache(path);
            // The entry is stored with a backslash and an upper-case hash, then read back with a
            // slash and different case. Keys therefore ignore case and separator, and hashes come
            // back lower-cased.
            cache.Put("Data\\a.txt", 3, 1000, AbcMd5.ToUpperInvariant());
            Assert.Null(cache.Save());

            HashCache loaded = new HashCache(path);
            loaded.Load();
            Assert.Equal(AbcMd5, loaded.Get("data/A.txt", 3, 1000));
            // A change of size alone, or of write ticks alone, is a miss.
            Assert.Null(loaded.Get("data/a.txt", 4, 1000));
            Assert.Null(loaded.Get("data/a.txt", 3, 1001));

            // After the file is rewritten with a different header line, Load leaves nothing, not
            // even the entry from the earlier load, so Load replaces the cache's contents.
            File.WriteAllText(path, "#OTHER\r\ndata/a.txt|3|1000|" + AbcMd5 + "\r\n");
            loaded.Load();
            Assert.Null(loaded.Get("data/a.txt", 3, 1000));
        }

        [Fact]
        public void PatchLogAppendsOneLinePerWrite()
        {
            Assert.Equal("", PatchLog.Write(_dir, "first"));
            // Line breaks and surrounding blanks collapse: empty parts drop, the rest are trimmed
            // and joined with " | ", giving one log line.
            Assert.Equal("", PatchLog.Write(_dir, "a\r\n\r\n  b \n"));
            // The log may begin with a BOM, so it is trimmed before splitting.
            string[] lines = File.ReadAllText(Path.Combine(_dir, PatchLog.FileName)).TrimStart('\uFEFF').Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] first$", lines[0]);
            Assert.EndsWith("] a | b", lines[1]);

            // Writing into a folder that does not exist returns the error text instead of
            // throwing.
            Assert.Contains("patch.log 寫入失敗", PatchLog.Write(Path.Combine(_dir, "missing"), "x"));
        }

        /// <summary>
        /// Below 1024 the value shows whole bytes; KB and MB get one decimal and GB two. Speed adds
        /// "/s" and gives "" for zero.
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023 B")]
        [InlineData(1536L, "1.5 KB")]
        [InlineData(1024L * 1024 * 5 / 2, "2.5 MB")]
        [InlineData(1024L * 1024 * 1024 * 3, "3.00 GB")]
        public void HumanizeSteps(long bytes, string text)
        {
            Assert.Equal(text, Humanize.Bytes(bytes));
            Assert.Equal(text + "/s", Humanize.Speed(bytes));
            Assert.Equal("", Humanize.Speed(0));
        }

        [Fact]
        public void ProcessGuardFindsChildByName()
        {
            // A real sleep process is started and killed in finally, so it never outlives the
            // test.
            using (Process child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    // The name is reported as "sleep.exe" whether asked with or without the
                    // extension and with surrounding spaces. Blank names, a bare ".exe" and a
                    // random name match nothing.
                    Assert.Equal(new string[] { "sleep.exe" }, ProcessGuard.FindRunning(new string[] { "sleep" }).ToArray());
                    Assert.Equal(new string[] { "sleep.exe" }, ProcessGuard.FindRunning(new string[] { " sleep.exe " }).ToArray());
                    Assert.Empty(ProcessGuard.FindRunning(new string[] { "", "  ", ".exe", "no_such_program_" + Guid.NewGuid().ToString("N") }));
                }
                finally
                {
                    child.Kill();
                }
            }
        }

        [Fact]
        public void RarExtractorExtractsFixture()
        {
            RarExtractor.Extract(Path.Combine(OutDir, "UnRAR.exe"), Path.Combine(OutDir, "sample.rar"), _dir);
            Assert.Equal("abc", File.ReadAllText(Path.Combine(_dir, "b.txt")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_dir, "data", "a.txt")));
        }

        [Fact]
        public void RarExtractorReportsFailures()
        {
            string notRar = Path.Combine(_dir, "bad.rar");
            File.WriteAllText(notRar, "no archive");
            // A file that is not an archive makes UnRAR exit with code 2, which surfaces as an
            // IOException carrying the code. A missing UnRAR.exe gives FileNotFoundException.
            IOException ex = Assert.Throws<IOException>(() => RarExtractor.Extract(Path.Combine(OutDir, "UnRAR.exe"), notRar, Path.Combine(_dir, "out")));
            Assert.Contains("UnRAR 代碼 2", ex.Message);

            Assert.Throws<FileNotFoundException>(() => RarExtractor.Extract(Path.Combine(_dir, "UnRAR.exe"), notRar, Path.Combine(_dir, "out")));
        }

        [Fact]
        public void Md5OfBytesAndFileAgree()
        {
            Assert.Equal(AbcMd5, Md5Util.OfBytes(Encoding.ASCII.GetBytes("abc")));
            File.WriteAllText(Path.Combine(_dir, "abc.txt"), "abc");
            Assert.Equal(AbcMd5, Md5Util.OfFile(Path.Combine(_dir, "abc.txt")));

            // IsValid accepts upper-case hex and rejects null, a 31-character string and a non-hex
            // 'g'.
            Assert.True(Md5Util.IsValid(AbcMd5.ToUpperInvariant()));
            Assert.False(Md5Util.IsValid(null));
            Assert.False(Md5Util.IsValid(AbcMd5.Substring(1)));
            Assert.False(Md5Util.IsValid(AbcMd5.Substring(1) + "g"));
        }
    }
}
