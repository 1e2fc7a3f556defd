using System.Text;

namespace PrivoTra;

/// <summary>
/// 应用程序日志：每天一个 log_yyyy-MM-dd.txt，写入日志目录。
/// </summary>
public static class LogService
{
    /// <summary>
    /// Serializes directory creation and appends across threads of this process so lines never
    /// interleave.
    /// </summary>
    private static readonly object _lock = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrivoTraUltimate", "Logs");

    public static void Debug(string message, Exception? ex = null) => Write(LogLevel.Debug, message, ex);
    public static void Info(string message) => Write(LogLevel.Info, message, null);
    public static void Warning(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);
    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    private static void Write(LogLevel level, string message, Exception? ex)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
            .Append(message);
        // The exception text, with its stack trace, goes on its own lines under the message.
        if (ex != null) line.AppendLine().Append(ex);
        line.AppendLine();

        try
        {
            lock (_lock)
            {
                // Re-created on every write so logging resumes if the folder is deleted while
                // running.
                Directory.CreateDirectory(LogDirectory);
                // The file name takes the date at write time, so logs roll over at local midnight.
                File.AppendAllText(Path.Combine(LogDirectory, $"log_{DateTime.Now:yyyy-MM-dd}.txt"), line.ToString());
            }
        }
        catch
        {
            // 日志失败不得影响程序运行
        }
    }
}
