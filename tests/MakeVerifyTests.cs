/*
 * End-to-end tests of MakeVerify.exe, started as a separate process in a fresh temporary folder
 * for each test. They check that plist.txt gets increasing 18-digit ids in path order, and that
 * the verify list gets path, size and MD5, with archive contents on '>' lines. They also check
 * that tool and list files are skipped, that a dropped file stands for its folder, and that each
 * refusal exits with 1 and leaves both old lists untouched. Run captures UTF-8 stdout and the exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ObnoRel.Tests
{
    /// <summary>
    /// MakeVerify.exe 的工作。測試主機沒有 entry assembly，所以和使用者一樣另外啟動 exe，
    /// 每個測試一個新的暫存資料夾。
    /// </summary>
    public class MakeVerifyTests : TempFolderTest
    {
        // sample.rar: b.txt = "abc", data/a.txt = "hello"
        private const string HelloMd5 = "5d41402abc4b2a76b9719d911017c592";
        private const string AbcMd5 = "900150983cd24fb0d6963f7d28e17f72";
        /// <summary>
        /// MD5 of zero bytes, expected for the empty sub/c.txt.
        /// </summary>
        private const string EmptyMd5 = "d41d8cd98f00b204e9800998ecf8427e";

        [Fact]
        public void FolderArgumentWritesBothLists()
        {
            Write("b.txt", "abc");
            Write("a.txt", "hello");
            Write("sub/c.txt", "");

            string output;
            // --ver adds a "#ver=" header and --out renames the verify list, so verify.txt must
            // not appear while plist.txt keeps its name.
            Assert.Equal(0, Run(Path.Combine(OutDir, "MakeVerify.exe"), "\"" + _dir + "\" --ver=1.2.3 --out=list.txt", out output));

            byte[] plist = File.ReadAllBytes(Path.Combine(_dir, "plist.txt"));
            // EF BB BF is the UTF-8 byte order mark.
            Assert.True(plist.Length > 3 && plist[0] == 0xEF && plist[1] == 0xBB && plist[2] == 0xBF, "plist.txt 沒有 BOM");
            // Multiline lets ^ and $ match at each line, and $ stops before LF, so the trailing \r
            // shows the lines end in CRLF.
            MatchCollection ids = Regex.Matches(Encoding.UTF8.GetString(plist), @"^(\d{18})\|(.*?)\r$", RegexOptions.Multiline);
            Assert.Equal(3, ids.Count);
            Assert.Equal(new string[] { "a.txt", "b.txt", "sub/c.txt" }, new string[] { ids[0].Groups[2].Value, ids[1].Groups[2].Value, ids[2].Groups[2].Value });
            // Ids strictly increase in the same order as the sorted paths.
            Assert.True(Int64.Parse(ids[0].Groups[1].Value) < Int64.Parse(ids[1].Groups[1].Value));
            Assert.True(Int64.Parse(ids[1].Groups[1].Value) < Int64.Parse(ids[2].Groups[1].Value));

            // The verify list has paths sorted, forward slashes, CRLF endings and no BOM.
            Assert.Equal("#ver=1.2.3\r\na.txt|5|" + HelloMd5 + "\r\nb.txt|3|" + AbcMd5 + "\r\nsub/c.txt|0|" + EmptyMd5 + "\r\n",
                Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_dir, "list.txt"))));
            Assert.False(File.Exists(Path.Combine(_dir, "verify.txt")));
        }

        [Fact]
        public void ArchiveListsItsContents()
        {
            File.Copy(Path.Combine(OutDir, "sample.rar"), Path.Combine(_dir, "sample.rar"));

            string output;
            // The captured output becomes the failure message, so a non-zero exit shows why.
            Assert.True(Run(Path.Combine(OutDir, "MakeVerify.exe"), "\"" + _dir + "\"", out output) == 0, output);
            // The archive's own line carries its size and hash and is followed by one '>' line per
            // file inside. There is no #ver header without --ver.
            Assert.Equal("sample.rar|114|84bba79d89e8f7c72fdd808a1bfb46a4\r\n>b.txt|3|" + AbcMd5 + "\r\n>data/a.txt|5|" + HelloMd5 + "\r\n",
                File.ReadAllText(Path.Combine(_dir, "verify.txt")));
        }

        [Fact]
        public void NoArgumentScansOwnFolderAndSkipsToolFiles()
        {
            // The tool is copied into the folder and run with no argument, so it scans its own
            // folder. Only real.txt may appear in either list.
            File.Copy(Path.Combine(OutDir, "MakeVerify.exe"), Path.Combine(_dir, "MakeVerify.exe"));
            File.Copy(Path.Combine(OutDir, "UnRAR.exe"), Path.Combine(_dir, "UnRAR.exe"));
            foreach (string name in new string[] { "patch.log", "update.cache", "plist.txt", "verify.txt", "data.yuep", "Thumbs.db" })
            {
                Write(name, "x");
            }
            Write("real.txt", "hello");

            string output;
            Assert.True(Run(Path.Combine(_dir, "MakeVerify.exe"), "", out output) == 0, output);
            Assert.Equal("real.txt|5|" + HelloMd5 + "\r\n", File.ReadAllText(Path.Combine(_dir, "verify.txt")));
            MatchCollection ids = Regex.Matches(File.ReadAllText(Path.Combine(_dir, "plist.txt")), @"^\d{18}\|(.*?)\r$", RegexOptions.Multiline);
            Assert.Single(ids);
            Assert.Equal("real.txt", ids[0].Groups[1].Value);
        }

        [Fact]
        public void DroppedFileMeansItsFolder()
        {
            Write("a.txt", "hello");

            string output;
            // Passing a file path makes the tool scan the file's folder; both lists land there.
            Assert.True(Run(Path.Combine(OutDir, "MakeVerify.exe"), "\"" + Path.Combine(_dir, "a.txt") + "\"", out output) == 0, output);
            Assert.Equal("a.txt|5|" + HelloMd5 + "\r\n", File.ReadAllText(Path.Combine(_dir, "verify.txt")));
            Assert.True(File.Exists(Path.Combine(_dir, "plist.txt")));
        }

        [Theory]
        [InlineData("missing", "找不到資料夾")]
        [InlineData("empty", "沒有可以更新的檔案")]
        [InlineData("space", "不能用於更新")]
        [InlineData("notrar", "UnRAR 代碼 2")]
        [InlineData("loose", "重複")]
        public void RefusalWritesNothing(string kind, string reason)
        {
            // Old lists are seeded so each case can show that nothing was overwritten.
            Write("plist.txt", "old plist");
            Write("verify.txt", "old verify");
            string target = _dir;
            // missing: no such folder. empty: only the seeded lists, which are skipped. space: a
            // name ending in a blank. notrar: an unreadable .rar. loose: b.txt both loose and
            // inside sample.rar.
            switch (kind)
            {
                case "missing":
                    target = Path.Combine(_dir, "missing");
                    break;
                case "space":
                    Write("bad.txt ", "x");
                    break;
                case "notrar":
                    Write("bad.rar", "no archive");
                    break;
                case "loose":
                    File.Copy(Path.Combine(OutDir, "sample.rar"), Path.Combine(_dir, "sample.rar"));
                    Write("b.txt", "abc");
                    break;
            }

            string output;
            Assert.Equal(1, Run(Path.Combine(OutDir, "MakeVerify.exe"), "\"" + target + "\"", out output));
            Assert.Contains(reason, output);
            Assert.Equal("old plist", File.ReadAllText(Path.Combine(_dir, "plist.txt")));
            Assert.Equal("old verify", File.ReadAllText(Path.Combine(_dir, "verify.txt")));
        }

        private void Write(string relative, string text)
        {
            string path = Path.Combine(_dir, relative);
            // Creates parent folders so names like sub/c.txt work; for a top-level name this is
            // _dir itself.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// 啟動 exe (Mono 底下透過 mono)，回傳結束代碼。輸入是空的，
        /// 所以自己開視窗時的「按任意鍵關閉」不會卡住。
        /// </summary>
        private static int Run(string exe, string args, out string output)
        {
            // The Mono.Runtime type exists only under Mono, where the exe must be launched through
            // the mono host.
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = mono ? "mono" : exe;
            psi.Arguments = mono ? ("\"" + exe + "\" " + args) : args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            // Mono writes Chinese as '?' unless the locale is UTF-8.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            // The working directory is the temp folder, not the exe's, so the folder scanned with
            // no argument comes from the exe's location, as the no-argument test needs.
            psi.WorkingDirectory = Path.GetTempPath();
            using (Process p = Process.Start(psi))
            {
                // Closing stdin at once makes any wait-for-key prompt read end of input and
                // return.
                p.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child while the test waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
