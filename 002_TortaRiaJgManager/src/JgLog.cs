/*
 * Appends exception reports to a log file in the user's local application data folder, creating
 * the folder if needed. Every exception raised while writing is caught and ignored, so logging
 * never throws into the caller.
 */
using System;
using System.IO;

namespace TortaRia.JgManager
{
    /// <summary>加工管理器的诊断日志（不上传、不影响流程）。</summary>
    public static class JgLog
    {
        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HS_Toolbox", "HsJgManager.log");

        public static void Write(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Each entry records local time, the caller-supplied location, the runtime version
                // and the assembly path, followed by the full exception text and a blank line.
                File.AppendAllText(FilePath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where} (.NET {Environment.Version}, {typeof(JgLog).Assembly.Location})\r\n{ex}\r\n\r\n");
            }
            catch (Exception) { }
        }
    }
}
