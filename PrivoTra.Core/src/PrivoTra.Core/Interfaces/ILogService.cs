/*
 * Logging contract with four levels; all but Info accept an optional exception, and it exposes the
 * log file's path.
 */
using System;

namespace PrivoTra.Core.Interfaces;

public interface ILogService
{
    void Debug(string message, Exception? ex = null);
    void Info(string message);
    void Warning(string message, Exception? ex = null);
    void Error(string message, Exception? ex = null);
    string GetLogFilePath();
}
