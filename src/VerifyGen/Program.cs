/*
 * Command-line tool that scans an update folder and writes plist.txt and a verify file for it. Run
 * parses the arguments, and BuildPlist lists the publishable files with numbers derived from the
 * current time. Each listed file is then hashed, and archives are extracted to a temporary folder
 * by ExpandArchive so their contents can be listed too. Nothing is written until the generated
 * plist passes PlistParser.Parse, every listed file is read without a problem, and the verify text
 * passes VerifyList.Parse; only then are both files overwritten. Main keeps the console open when
 * the tool owns its window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ObnoRel.Client;

namespace ObnoRel.VerifyGen
{
    /// <summary>
    /// 依更新資料夾的內容自動產生 plist.txt 和 verify.txt。
    ///
    /// plist.txt 是「這一版要更新哪些檔案」，verify.txt 是「每個檔案應該是什麼樣子」。
    /// 兩份檔案都由這個工具掃描資料夾產生，省掉逐檔計算大小與 MD5 的步驟。
    ///
    /// 用法: 把更新檔放進資料夾，雙擊 MakeVerify.exe (沒有引數時掃描 exe 所在的資料夾)
    ///       或把資料夾拖到 exe 上。
    /// </summary>
    public static class Program
    {
        private const string DefaultOutput = "verify.txt";

        // 同一秒內的累積上限。plist 編號是 時間 + 流水號，超過這個數就會比下一秒的大
        private const int MaxSeq = 9999;

        private static int Main(string[] rawArgs)
        {
            Console.Title = "產生更新驗證清單";
            bool ownWindow = StartedFromOwnWindow();

            // The code stays 1 when Run throws; the exception text is printed in red before the
            // key wait, so it stays visible.
            int code = 1;
            try
            {
                code = Run(rawArgs);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }

            if (ownWindow)
            {
                Console.WriteLine();
                Console.WriteLine("按任意鍵關閉...");
                // ReadKey throws when input is redirected, so ReadLine serves as the fallback
                // wait.
                try { Console.ReadKey(true); }
                catch { Console.ReadLine(); }
            }
            return code;
        }

        private static int Run(string[] rawArgs)
        {
            string dir = null;
            string outName = DefaultOutput;
            string version = "";

            // '--ver=' and '--out=' take the rest of the argument after their six-character
            // prefix. The first other argument is the folder, and any further ones are ignored.
            foreach (string raw in rawArgs)
            {
                if (raw.StartsWith("--ver=", StringComparison.OrdinalIgnoreCase))
                {
                    version = raw.Substring(6).Trim();
                }
                else if (raw.StartsWith("--out=", StringComparison.OrdinalIgnoreCase))
                {
                    outName = raw.Substring(6).Trim();
                }
                else if (dir == null)
                {
                    dir = raw;
                }
            }

            if (String.IsNullOrEmpty(dir))
            {
                dir = AppDir();
            }
            // Surrounding quotes are stripped before resolving. When a file rather than a folder
            // is dropped on the exe, its containing folder is used.
            dir = Path.GetFullPath(dir.Trim('"'));
            if (File.Exists(dir))
            {
                dir = Path.GetDirectoryName(dir);
            }
            if (!Directory.Exists(dir))
            {
                Error("找不到資料夾: " + dir);
                return 1;
            }
            if (outName.Length == 0)
            {
                outName = DefaultOutput;
            }

            Console.WriteLine("更新資料夾: " + dir);
            Console.WriteLine();

            // --- 1. 產生 plist.txt: 這一版要更新哪些檔案 ---
            string plist = BuildPlist(dir, outName);
            if (plist == null)
            {
                return 1;
            }
            // A bad generated line makes this throw FormatException; Main then reports it and
            // returns 1 before anything is written.
            List<PatchEntry> entries = PlistParser.Parse(plist); // 順便驗證產生的內容合法

            // --- 2. 掃描: 逐檔計算大小與 MD5，壓縮檔再列出內容 ---
            // 逐個確認目錄裡確實有對應的檔案，有任何問題就一個檔案都不寫，
            // 以免留下引用不存在檔案的清單。
            List<string> entryLines = new List<string>();
            List<string> problems = new List<string>();
            List<string> coveredFiles = new List<string>();
            int diskFileTotal = 0;

            if (version.Length > 0)
            {
                entryLines.Add("#ver=" + version);
            }

            foreach (PatchEntry e in entries)
            {
                string path = Path.Combine(dir, e.FileName.Replace('/', Path.DirectorySeparatorChar));
                // A missing file is recorded and the loop continues, so a single run reports every
                // problem instead of stopping at the first.
                if (!File.Exists(path))
                {
                    problems.Add("plist.txt 列了 " + e.FileName + "，但資料夾裡找不到這個檔案");
                    continue;
                }

                FileInfo info = new FileInfo(path);
                string md5 = Md5Util.OfFile(path);
                // An archive's own size and hash go in as a top-level line first, and its contents
                // follow as '>' lines.
                entryLines.Add(e.FileName + "|" + info.Length + "|" + md5);
                coveredFiles.Add(e.FileName);
                diskFileTotal++;

                if (!e.IsRar)
                {
                    Console.WriteLine("  " + e.FileName + "  (" + info.Length + " bytes)");
                    continue;
                }

                Console.WriteLine("  " + e.FileName + "  解壓中...");
                List<string> children = ExpandArchive(path, problems);
                // On failure ExpandArchive has already recorded a problem. The archive keeps its
                // own line with no children, and the run stops at the problems check below.
                if (children == null)
                {
                    continue;
                }

                foreach (string c in children)
                {
                    entryLines.Add(">" + c);
                    // Each child line is 'path|size|md5', so the text before the first '|' is the
                    // path inside the archive, relative to the archive root.
                    coveredFiles.Add(c.Substring(0, c.IndexOf('|')));
                    diskFileTotal++;
                }

                Console.WriteLine("    內含 " + children.Count + " 個檔案");
            }

            if (problems.Count > 0)
            {
                Console.WriteLine();
                foreach (string p in problems)
                {
                    Error(p);
                }
                Console.WriteLine();
                Console.WriteLine(NothingWritten(outName));
                Console.WriteLine("清單不完整的話更新器會停下來報錯，所以先修正上面的問題，再重新執行一次。");
                return 1;
            }

            // Lines are joined with CRLF and end with a final CRLF, the same format BuildPlist
            // produces.
            string text = String.Join("\r\n", entryLines.ToArray()) + "\r\n";

            // 寫出前先用更新器自己的解析器驗一次，確保產生出來的檔案一定讀得回去
            try
            {
                // This catches what the plist check cannot, such as a path inside an archive that
                // equals another listed path when case is ignored.
                VerifyList.Parse(text);
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Error("產生的清單無法通過驗證，已放棄寫入:");
                Console.WriteLine("  " + ex.Message);
                Console.WriteLine();
                Console.WriteLine(NothingWritten(outName));
                Console.WriteLine("最常見的原因是資料夾裡同時放了壓縮檔、和它解壓後的檔案。");
                return 1;
            }

            // plist.txt is written with a UTF-8 BOM and the verify file without one. Both parsers
            // trim a leading U+FEFF, so either form reads back.
            File.WriteAllText(Path.Combine(dir, "plist.txt"), plist, new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(dir, outName), text, new UTF8Encoding(false));

            Console.WriteLine();
            Console.WriteLine("已產生 plist.txt (" + entries.Count + " 個項目) 和 " + outName + " (" + diskFileTotal + " 個檔案的大小與 MD5)，舊的已覆蓋。");
            WarnAboutUnlisted(dir, outName, coveredFiles);
            Console.WriteLine();
            Console.WriteLine("把更新檔、plist.txt 和 " + outName + " 一起上傳即可。");
            return 0;
        }

        private static string NothingWritten(string outName)
        {
            return "plist.txt 和 " + outName + " 都沒有更新 (資料夾裡原本的檔案保持不變)。";
        }

        /// <summary>
        /// 掃描資料夾，依檔名排序後產生 plist.txt 的內容。編號 = 產生時間 + 流水號，
        /// 每次執行都會比上一次大，因此舊版更新器能靠它判斷有沒有新檔案。
        /// 有不合法的路徑、沒有檔案或檔案太多時回傳 null。
        /// </summary>
        private static string BuildPlist(string dir, string outName)
        {
            Console.WriteLine("掃描資料夾產生 plist.txt ...");

            List<string> names = new List<string>();
            List<string> bad = new List<string>();
            // Paths from GetFiles start with the full folder path, which Run has already made
            // absolute. Cutting prefix.Length characters therefore leaves the relative path.
            string prefix = dir.EndsWith("\\") ? dir : dir + "\\";
            string[] all = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            // Sorting ordinally while ignoring case fixes the order, and with it each file's
            // sequence number, regardless of how the file system returns entries.
            Array.Sort(all, StringComparer.OrdinalIgnoreCase);
            foreach (string full in all)
            {
                string rel = full.Substring(prefix.Length).Replace('\\', '/');
                if (ShouldSkip(rel, outName))
                {
                    continue;
                }
                if (!SafePath.IsSafeRelative(rel))
                {
                    bad.Add(rel);
                    continue;
                }
                names.Add(rel);
            }

            if (bad.Count > 0)
            {
                Console.WriteLine();
                Error("下列檔案的名稱或路徑不能用於更新 (含 : * ? \" < > | 或前後空白):");
                foreach (string b in bad)
                {
                    Console.WriteLine("  " + b);
                }
                Console.WriteLine();
                Console.WriteLine("請先改名，再重新執行一次。");
                return null;
            }
            if (names.Count == 0)
            {
                Error("資料夾裡沒有可以更新的檔案，無法產生 plist.txt。");
                Console.WriteLine("  請把要發布的檔案放進這個資料夾，或把正確的資料夾拖到工具上。");
                return null;
            }
            if (names.Count > MaxSeq)
            {
                Error("資料夾裡有 " + names.Count + " 個檔案，超過編號上限 " + MaxSeq + " 個。");
                Console.WriteLine("  請把零散的檔案打包成 rar，再重新執行一次。");
                return null;
            }

            DateTime now = DateTime.Now;
            // The 14-digit yyyyMMddHHmmss stamp is parsed as a number, so ids grow between runs
            // that are at least one second apart.
            long stamp = Int64.Parse(now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            List<string> lines = new List<string>();
            lines.Add("# 由 MakeVerify.exe 自動產生 " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            lines.Add("# 每次執行都會依資料夾內容整份重新產生，手動修改會被覆蓋。");
            lines.Add("# 編號 = 產生時間 + 流水號，每次都比上一次大 (舊版更新器靠它判斷有沒有新檔案)。");
            for (int i = 0; i < names.Count; i++)
            {
                // Id = stamp * 10000 + position. The first name gets the stamp followed by 0001
                // and the 12th by 0012. A 9999th name ends in 9999, still below the next second's
                // first id. The result has 18 digits and fits in a long.
                lines.Add((stamp * 10000 + i + 1).ToString(CultureInfo.InvariantCulture) + "|" + names[i]);
            }

            Console.WriteLine("plist.txt 共 " + names.Count + " 個項目:");
            List<string> exes = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                string n = names[i];
                if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    exes.Add(n);
                }
                // Only the first 15 names are echoed; the rest are summarised as a count.
                if (i < 15)
                {
                    Console.WriteLine("  " + n);
                }
            }
            if (names.Count > 15)
            {
                Console.WriteLine("  ... 另外還有 " + (names.Count - 15) + " 個");
            }

            List<string> nonAscii = new List<string>();
            foreach (string n in names)
            {
                if (HasNonAscii(n))
                {
                    nonAscii.Add(n);
                }
            }
            if (nonAscii.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("提醒: 下列檔名含有非英數字元:");
                foreach (string n in nonAscii)
                {
                    Console.WriteLine("  " + n);
                }
                Console.WriteLine();
                Console.WriteLine("      更新器會用 UTF-8 百分比編碼去要這些檔案 (樂 -> %E6%A8%82)，");
                Console.WriteLine("      一般網頁空間都沒問題，但請確認你的伺服器接受這種網址。");
                Console.WriteLine("      不確定就改成英數檔名最保險 (改好後再執行一次)。");
            }

            if (exes.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("提醒: 清單裡有 exe (" + String.Join(", ", exes.ToArray()) + ")。");
                Console.WriteLine("      如果其中某一顆就是更新器本身，玩家會自動更新成這一版。");
                Console.WriteLine("      不想發布的檔案請移出這個資料夾，再重新執行一次。");
            }
            Console.WriteLine();

            return String.Join("\r\n", lines.ToArray()) + "\r\n";
        }

        /// <summary>
        /// 不該列進 plist.txt 的檔案: verify.txt 本身、產生工具、UnRAR、
        /// 更新中斷時留下的暫存檔，以及不該更新到玩家電腦上的檔案。
        /// 暫存檔如果被發布，下次更新會把它當成遊戲檔案搬過去，還可能留下無法結案的紀錄。
        /// </summary>
        private static bool ShouldSkip(string rel, string outName)
        {
            // Temporary .yuep files and the two Windows shell metadata files are skipped at any
            // depth. The tool's own files and lists are skipped only at the top level.
            string name = Path.GetFileName(rel);

            // 更新中斷時留下的暫存檔永遠不該發布
            if (name.EndsWith(".yuep", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (Eq(name, "thumbs.db") || Eq(name, "desktop.ini"))
            {
                return true;
            }

            // 只在最上層略過，子目錄裡同名的檔案照常列出來
            if (rel.IndexOf('/') >= 0)
            {
                return false;
            }
            // This set of names is repeated in WarnAboutUnlisted. A name added here but not there
            // would be reported as unlisted after every run.
            return Eq(name, "plist.txt") || Eq(name, outName) || Eq(name, Path.GetFileName(SelfPath()))
                || Eq(name, "產生清單.bat") || Eq(name, "UnRAR.exe") || Eq(name, "UnRAR-license.txt")
                || Eq(name, "update.cache") || Eq(name, "update.dat") || Eq(name, PatchLog.FileName);
        }

        /// <summary>
        /// Any char above 127 counts, so every non-ASCII name gets the reminder about
        /// percent-encoded URLs.
        /// </summary>
        private static bool HasNonAscii(string text)
        {
            foreach (char c in text)
            {
                if (c > 127)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Eq(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 把壓縮檔解到暫存目錄，回傳每個檔案的 "路徑|大小|MD5"。失敗時把原因放進 problems 並回傳 null。
        /// </summary>
        private static List<string> ExpandArchive(string archivePath, List<string> problems)
        {
            // A random 8-character suffix gives each extraction its own folder under the temp
            // path. The finally block removes it whether extraction succeeds or fails.
            string work = Path.Combine(Path.GetTempPath(), "ObnoRel_verify_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // The embedded UnRAR bytes, or null when the resource is absent, are passed to
                // RarExtractor.ResolveUnrar. A null result is reported as a problem for this
                // archive.
                string unrar = RarExtractor.ResolveUnrar(EmbeddedUnrar());
                if (unrar == null)
                {
                    problems.Add("找不到 UnRAR.exe，無法讀取 " + Path.GetFileName(archivePath) + " 的內容");
                    return null;
                }

                Directory.CreateDirectory(work);
                RarExtractor.Extract(unrar, archivePath, work);

                List<string> lines = new List<string>();
                string prefix = work.EndsWith("\\") ? work : work + "\\";
                string[] files = Directory.GetFiles(work, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    string rel = f.Substring(prefix.Length).Replace('\\', '/');
                    // One unacceptable path inside the archive discards the whole listing, so a
                    // partial content list is never returned.
                    if (!SafePath.IsSafeRelative(rel))
                    {
                        problems.Add(Path.GetFileName(archivePath) + " 內的路徑不合法: " + rel);
                        return null;
                    }
                    lines.Add(rel + "|" + new FileInfo(f).Length + "|" + Md5Util.OfFile(f));
                }
                if (lines.Count == 0)
                {
                    problems.Add(Path.GetFileName(archivePath) + " 是空的壓縮檔，沒有任何檔案可驗證");
                    return null;
                }
                return lines;
            }
            catch (Exception ex)
            {
                problems.Add("讀取 " + Path.GetFileName(archivePath) + " 失敗: " + ex.Message);
                return null;
            }
            finally
            {
                // Cleanup errors are swallowed so that a leftover temp file cannot replace the
                // real result or the exception being reported.
                try
                {
                    if (Directory.Exists(work))
                    {
                        Directory.Delete(work, true);
                    }
                }
                catch {}
            }
        }

        /// <summary>
        /// 列出資料夾裡有、但不會出現在 plist.txt 的檔案。
        /// </summary>
        private static void WarnAboutUnlisted(string dir, string outName, List<string> covered)
        {
            // Everything written into the lists, plus the tool files ShouldSkip drops at the top
            // level, is marked as seen. Only exact relative paths match, so a skipped .yuep or
            // desktop.ini is still reported here.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string c in covered)
            {
                seen[c] = true;
            }
            seen["plist.txt"] = true;
            seen[outName] = true;
            seen[Path.GetFileName(SelfPath())] = true;
            seen["產生清單.bat"] = true;
            seen["UnRAR.exe"] = true;
            seen["UnRAR-license.txt"] = true;
            seen["update.cache"] = true;
            seen["update.dat"] = true;
            seen[PatchLog.FileName] = true;

            List<string> missed = new List<string>();
            string prefix = dir.EndsWith("\\") ? dir : dir + "\\";
            foreach (string full in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string rel = full.Substring(prefix.Length).Replace('\\', '/');
                if (!seen.ContainsKey(rel))
                {
                    missed.Add(rel);
                }
            }
            if (missed.Count == 0)
            {
                return;
            }

            Console.WriteLine();
            Console.WriteLine("提醒: 下列檔案在資料夾裡，但 plist.txt 沒有列 (不會被更新):");
            int shown = 0;
            foreach (string m in missed)
            {
                // shown is compared before it is incremented, so 12 names print and the 13th pass
                // prints the remainder. For example, 20 missed files show 12 names and a count of
                // 8 more.
                if (shown++ == 12)
                {
                    Console.WriteLine("  ... 另外還有 " + (missed.Count - 12) + " 個");
                    break;
                }
                Console.WriteLine("  " + m);
            }
        }

        private static byte[] EmbeddedUnrar()
        {
            try
            {
                // Reads the resource named UnRAR.exe fully into memory in 64 KB chunks. A missing
                // resource or any read error yields null.
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UnRAR.exe"))
                {
                    if (s == null)
                    {
                        return null;
                    }
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                    }
                    return ms.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        private static void Error(string message)
        {
            ConsoleColor old = Console.ForegroundColor;
            // Each colour change is wrapped separately, so a console that rejects them still
            // prints the message, and the old colour is restored when possible.
            try { Console.ForegroundColor = ConsoleColor.Red; } catch {}
            Console.WriteLine("錯誤: " + message);
            try { Console.ForegroundColor = old; } catch {}
        }

        private static string SelfPath()
        {
            // The entry assembly's location is used both to skip the tool's own exe by file name
            // and to find the default folder.
            return System.Reflection.Assembly.GetEntryAssembly().Location;
        }

        /// <summary>沒有引數時的預設目錄: exe 所在的資料夾。</summary>
        private static string AppDir()
        {
            return Path.GetDirectoryName(Path.GetFullPath(SelfPath()));
        }

        /// <summary>這個 exe 是從自己的視窗啟動的 (被拖檔案或雙擊) 時，跑完要按一下鍵才關窗。</summary>
        private static bool StartedFromOwnWindow()
        {
            try
            {
                // Only the returned count is used. A value of 1 means this process is alone on its
                // console, as when started by double-click or drag; a shell that started it adds
                // at least one more. A count larger than the buffer is still returned, so 4 slots
                // are enough.
                int[] pids = new int[4];
                return GetConsoleProcessList(pids, pids.Length) <= 1;
            }
            catch
            {
                // If the call fails, the tool assumes it was started from an existing console and
                // does not wait for a key.
                return false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetConsoleProcessList(int[] processList, int count);
    }
}
