/*
 * Reports which of the given program names currently have a running process, matched by name
 * through Process.GetProcessesByName. The caller can use this to hold off updating while those
 * programs keep their files open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ObnoRel.Client
{
    /// <summary>
    /// 更新玩家電腦上的檔案時，遊戲必須已經結束 —— 正在執行的程式會鎖住自己的
    /// exe/dll，覆寫會失敗，而且已載入的地圖會卡住驗證。
    ///
    /// 只查呼叫端給的程式名稱 (依名稱比對)。
    /// </summary>
    public static class ProcessGuard
    {
        /// <summary>
        /// 回傳正在執行的清單內程式 (加上 .exe 的名稱)。清單中的名稱可寫成
        /// "enfiresys" 或 "enfiresys.exe"，空項目略過。
        /// </summary>
        public static List<string> FindRunning(IEnumerable<string> names)
        {
            List<string> running = new List<string>();
            if (names == null)
            {
                return running;
            }
            foreach (string raw in names)
            {
                if (String.IsNullOrEmpty(raw))
                {
                    continue;
                }
                // The name is trimmed and a trailing '.exe' removed because GetProcessesByName
                // takes the bare name. So ' game.EXE ' becomes 'game' and is reported as
                // 'game.exe', while a lone '.exe' leaves nothing and is skipped.
                string n = raw.Trim();
                if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    n = n.Substring(0, n.Length - 4);
                }
                if (n.Length == 0)
                {
                    continue;
                }
                try
                {
                    Process[] ps = Process.GetProcessesByName(n);
                    if (ps.Length > 0)
                    {
                        running.Add(n + ".exe");
                    }
                }
                catch
                {
                    // 查不到就當作沒在執行，不能因為查詢失敗就卡住更新
                }
            }
            return running;
        }
    }
}
