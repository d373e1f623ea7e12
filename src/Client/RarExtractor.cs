/*
 * Extracts .rar archives by running an external UnRAR tool as a child process. ResolveUnrar
 * locates the executable and keeps it in a static field: first the embedded bytes written to a
 * temp folder, then a copy beside the program, then WinRAR's UnRAR.exe or Rar.exe under Program
 * Files. Extract runs that tool into the target folder, gathers its output and turns any exit code
 * other than 0 or 1 into an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ObnoRel.Client
{
    /// <summary>
    /// 透過 UnRAR.exe 解壓縮 .rar。
    /// UnRAR.exe 由兩個來源提供（任一即可）：
    ///  1. 資源內嵌的 UnRAR.exe：自動解到 %TEMP%\ObnoRel 一次後快取。
    ///  2. 程式同目錄 / 系統已安裝的 WinRAR（UnRAR.exe 或 Rar.exe）。
    /// </summary>
    public static class RarExtractor
    {
        private static string _cachedExe;

        /// <summary>取得可用的 UnRAR 路徑；找不到回 null。embedded 為內嵌資源位元組（可為 null）。</summary>
        public static string ResolveUnrar(byte[] embedded)
        {
            // A cached path is reused only while the file still exists; otherwise the search runs
            // again.
            if (_cachedExe != null && File.Exists(_cachedExe)) return _cachedExe;

            if (embedded != null && embedded.Length > 0)
            {
                string dir = Path.Combine(Path.GetTempPath(), "ObnoRel");
                string exe = Path.Combine(dir, "UnRAR.exe");
                try
                {
                    Directory.CreateDirectory(dir);
                    bool write = true;
                    // An existing copy is compared by length alone: equal length keeps it, while a
                    // different length or an unreadable size rewrites it.
                    if (File.Exists(exe))
                    {
                        try { write = new FileInfo(exe).Length != embedded.Length; }
                        catch { write = true; }
                    }
                    if (write) File.WriteAllBytes(exe, embedded);
                    _cachedExe = exe;
                    return exe;
                }
                catch { }
            }

            // Reached when nothing is embedded or writing the temp copy fails; candidates are
            // tried in yielded order and the first existing one wins.
            foreach (string cand in InstalledCandidates())
            {
                if (File.Exists(cand)) { _cachedExe = cand; return cand; }
            }
            return null;
        }

        private static System.Collections.Generic.IEnumerable<string> InstalledCandidates()
        {
            string pf   = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string app  = AppDir();

            // The program folder comes first, then the ProgramFiles and ProgramFilesX86 WinRAR
            // folders for UnRAR.exe, and only then Rar.exe.
            yield return Path.Combine(app, "UnRAR.exe");
            if (!string.IsNullOrEmpty(pf))   yield return Path.Combine(pf,   @"WinRAR\UnRAR.exe");
            if (!string.IsNullOrEmpty(pf86)) yield return Path.Combine(pf86, @"WinRAR\UnRAR.exe");
            if (!string.IsNullOrEmpty(pf))   yield return Path.Combine(pf,   @"WinRAR\Rar.exe");
            if (!string.IsNullOrEmpty(pf86)) yield return Path.Combine(pf86, @"WinRAR\Rar.exe");
        }

        private static string AppDir()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// 將 archivePath 解壓到 targetDir。x 保留路徑；-y 全部是；
        /// -o+ 覆寫既有；-idcd 關閉畫面訊息。
        /// </summary>
        public static void Extract(string unrarExe, string archivePath, string targetDir)
        {
            // Throws before any folder is created when the tool path is empty or no longer exists.
            if (string.IsNullOrEmpty(unrarExe) || !File.Exists(unrarExe))
                throw new FileNotFoundException("找不到 UnRAR.exe，無法解壓縮 rar 檔案。");

            Directory.CreateDirectory(targetDir);
            string tgt = targetDir;
            // A trailing separator makes the tool treat the target as a folder. It is the
            // platform's own (a backslash on Windows), since a backslash before the closing quote
            // would escape it on other systems.
            if (!tgt.EndsWith(Path.DirectorySeparatorChar.ToString())) tgt += Path.DirectorySeparatorChar;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = unrarExe;
            // Quotes keep archive and target paths that contain spaces as single arguments.
            psi.Arguments = "x -y -o+ -idcd \"" + archivePath + "\" \"" + tgt + "\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = targetDir;
            // A failure to set the encodings is ignored, leaving the default stream encodings.
            try
            {
                psi.StandardOutputEncoding = System.Text.Encoding.Default;
                psi.StandardErrorEncoding = System.Text.Encoding.Default;
            }
            catch { }

            System.Text.StringBuilder output = new System.Text.StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = psi;
                // Both streams feed one buffer; the handlers can run on other threads, hence the
                // lock around each append and around the final read.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) { output.AppendLine(e.Data); } };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) { output.AppendLine(e.Data); } };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The timeout-free WaitForExit also waits for redirected output to be fully read,
                // so the buffer is complete before it is used.
                p.WaitForExit();
                int code = p.ExitCode;
                // Exit code 0 is success and 1 a warning, so both return normally; code 11, for
                // example, throws with the password-required text.
                if (code != 0 && code != 1)
                {
                    string detail;
                    lock (output) { detail = output.ToString().Trim(); }
                    // Only the tail is kept: 2000 characters of output become the last 800,
                    // starting at index 1200.
                    if (detail.Length > 800) detail = detail.Substring(detail.Length - 800);
                    throw new IOException("解壓縮失敗 (UnRAR 代碼 " + code + " - " + CodeText(code) + ")\r\n"
                        + Path.GetFileName(archivePath) + (detail.Length > 0 ? "\r\n" + detail : ""));
                }
            }
        }

        private static string CodeText(int code)
        {
            // Codes not listed fall to the generic unknown-error text.
            switch (code)
            {
                case 1:   return "警告";
                case 2:   return "嚴重錯誤";
                case 3:   return "CRC 校驗失敗，檔案可能損毀";
                case 4:   return "壓縮檔已鎖定";
                case 5:   return "寫入失敗，可能沒有權限或檔案被佔用";
                case 6:   return "無法開啟檔案";
                case 7:   return "命令列參數錯誤";
                case 8:   return "記憶體不足";
                case 9:   return "無法建立檔案";
                case 10:  return "壓縮檔內沒有符合的檔案";
                case 11:  return "需要密碼";
                case 255: return "使用者中斷";
                default:  return "未知錯誤";
            }
        }
    }
}
