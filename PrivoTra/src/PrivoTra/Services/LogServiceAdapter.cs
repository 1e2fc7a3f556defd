/*
 * Forwards ILogService calls to the static LogService; Debug messages and their exceptions are
 * discarded.
 */
using PrivoTra.Core.Interfaces;

namespace PrivoTra.Services;

/// <summary>
/// 将 WPF 层的 LogService 适配为跨平台 ILogService 接口
/// </summary>
public sealed class LogServiceAdapter : ILogService
{
    public void Debug(string message, Exception? ex = null) { }
    public void Info(string message) => LogService.Info(message);
    public void Warning(string message, Exception? ex = null) => LogService.Warning(message, ex);
    public void Error(string message, Exception? ex = null) => LogService.Error(message, ex);

    /// <summary>
    /// Builds the name from the local date in yyyy-MM-dd form without checking that the file
    /// exists; any exception, for example from LogDirectory, yields null.
    /// </summary>
    public string? GetLogFilePath()
    {
        try
        {
            return Path.Combine(LogService.LogDirectory, $"log_{DateTime.Now:yyyy-MM-dd}.txt");
        }
        catch
        {
            return null;
        }
    }
}
