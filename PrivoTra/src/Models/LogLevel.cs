namespace PrivoTra;

/// <summary>
/// 日志级别枚举，按严重级别从低到高排序。
/// </summary>
public enum LogLevel
{
    /// <summary>调试级别，最详细的跟踪信息。</summary>
    Debug = 0,

    /// <summary>信息级别，普通运行信息。</summary>
    Info = 1,

    /// <summary>警告级别，需要关注但不影响功能的状况。</summary>
    Warning = 2,

    /// <summary>错误级别，影响功能的严重问题。</summary>
    Error = 3,

    /// <summary>无日志，关闭所有日志输出。</summary>
    None = 4
}
