using System;
using System.IO;

namespace ObnoRel.Tests
{
    /// <summary>
    /// 每個測試一個新的暫存資料夾，測試結束時刪掉。
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        // xunit may shadow-copy the test dll; the base directory is still the build output, where
        // MakeVerify.exe, UnRAR.exe and sample.rar are.
        protected static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly string _dir = Path.Combine(Path.GetTempPath(), "ObnoRelTest_" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); }
            catch {}
        }
    }
}
