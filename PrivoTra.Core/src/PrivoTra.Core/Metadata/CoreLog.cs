/*
 * Static logging entry point that forwards to whichever ILogService is assigned to Current. Every
 * call does nothing while Current is null.
 */
using PrivoTra.Core.Interfaces;

namespace PrivoTra;

public static class CoreLog
{
    public static ILogService? Current { get; set; }

    public static void Debug(string message, Exception? ex = null) => Current?.Debug(message, ex);
    public static void Info(string message) => Current?.Info(message);
    public static void Warning(string message, Exception? ex = null) => Current?.Warning(message, ex);
    public static void Error(string message, Exception? ex = null) => Current?.Error(message, ex);
}
