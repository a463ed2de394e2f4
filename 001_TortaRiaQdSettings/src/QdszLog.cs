/*
 * Appends an error record to a log file under the user's local application data folder. Each
 * record holds a timestamp, a caller tag, the runtime version, the assembly location and the full
 * exception text. Any failure while logging is swallowed.
 */
using System;
using System.IO;

namespace TortaRia.QdSettings
{
    /// <summary>运行日志：写在 %LOCALAPPDATA%\HS_Toolbox\HsQdSettings.log，方便用户出问题时回传。</summary>
    public static class QdszLog
    {
        public static string FilePath
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HS_Toolbox", "HsQdSettings.log");

        public static void Write(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where} (.NET {Environment.Version}, {typeof(QdszLog).Assembly.Location})\r\n{ex}\r\n\r\n");
            }
            catch (Exception)
            {
                // 日志本身不能影响业务
            }
        }
    }
}
