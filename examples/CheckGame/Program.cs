/*
 * Checks, before patching, that none of the named programs is running and that each disk file in a
 * verify list exists in the game folder with the listed size and MD5. It prints every missing or
 * mismatched path. The list is parsed once. A hash cache kept in the game folder is loaded,
 * consulted and filled during the walk, then saved at the end. The summary line is printed and
 * also passed to PatchLog.Write, whose returned text is appended to it. Exit code 0 means every
 * file matched; usage errors, running programs, mismatches and format or path errors return 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObnoRel.Client;

namespace ObnoRel.Examples
{
    /// <summary>
    /// ObnoRel.Client 的範例: 更新器在修補之前做的檢查。遊戲沒有在執行，
    /// 而且遊戲資料夾裡的每個檔案都和 verify.txt 的大小與 MD5 相同時回傳 0。
    ///
    /// 用法: CheckGame.exe 遊戲資料夾 verify.txt [程式名稱 ...]
    /// </summary>
    public static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: CheckGame.exe 遊戲資料夾 verify.txt [程式名稱 ...]");
                return 1;
            }
            string gameDir = args[0];
            try
            {
                // GetRange(2, Length - 2) takes every argument after the folder and the list path;
                // with exactly two arguments it passes an empty list.
                List<string> running = ProcessGuard.FindRunning(new List<string>(args).GetRange(2, args.Length - 2));
                if (running.Count > 0)
                {
                    Console.WriteLine("請先關閉: " + String.Join(", ", running.ToArray()));
                    return 1;
                }

                VerifyList list = VerifyList.Parse(File.ReadAllText(args[1]));
                Console.WriteLine("版本: " + list.Version + "，共 " + list.DiskFileCount + " 個檔案");

                // 大小與修改時間都沒變的檔案直接用快取的 MD5，不必重讀
                HashCache cache = new HashCache(Path.Combine(gameDir, "update.cache"));
                cache.Load();
                int bad = 0;
                long bytes = 0;
                foreach (VerifyEntry entry in list.Entries)
                {
                    foreach (VerifyEntry f in entry.DiskFiles)
                    {
                        FileInfo info = new FileInfo(SafePath.Combine(gameDir, f.Path));
                        string md5 = null;
                        if (info.Exists)
                        {
                            // Every file that exists adds to the byte total for the summary, even
                            // a mismatched one.
                            bytes += info.Length;
                            // A hit needs the same relative path, length and UTC write ticks; the
                            // cache tests show that a change to either number alone returns null,
                            // which forces a fresh hash.
                            md5 = cache.Get(f.Path, info.Length, info.LastWriteTimeUtc.Ticks);
                            if (md5 == null)
                            {
                                md5 = Md5Util.OfFile(info.FullName);
                                cache.PutFromDisk(f.Path, info.FullName, md5);
                            }
                        }
                        // A missing file fails without being hashed. The comparison is plain
                        // string equality, so it relies on both the cache and the parser handing
                        // back lower-case hex, as the client tests expect.
                        if (!info.Exists || info.Length != f.Size || md5 != f.Md5)
                        {
                            Console.WriteLine((info.Exists ? "  不符: " : "  缺少: ") + f.Path);
                            bad++;
                        }
                    }
                }
                // Save reports failure as text instead of throwing, so a failed cache write only
                // prints a warning and leaves the exit code alone.
                string error = cache.Save();
                if (error != null)
                {
                    Console.WriteLine("update.cache 寫入失敗: " + error);
                }

                string summary = "檢查 " + list.DiskFileCount + " 個檔案 (" + Humanize.Bytes(bytes) + ")，"
                    + (bad == 0 ? "全部正確" : bad + " 個有問題");
                // In the log tests, PatchLog.Write returns "" on success and an error message on
                // failure, so that text is simply appended to the printed summary.
                Console.WriteLine(summary + PatchLog.Write(gameDir, summary));
                return bad == 0 ? 0 : 1;
            }
            catch (Exception ex) when (ex is FormatException || ex is UnauthorizedAccessException)
            {
                // 清單格式錯誤，或清單裡的路徑跳出遊戲資料夾
                Console.WriteLine("錯誤: " + ex.Message);
                return 1;
            }
        }
    }
}
