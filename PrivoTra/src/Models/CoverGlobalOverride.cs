namespace PrivoTra;

/// <summary>
/// 封面来源的全局覆盖设置。
/// </summary>
public enum CoverGlobalOverride
{
    /// <summary>
    /// None is the zero default, held by any unassigned field.
    /// </summary>
    None,
    ForceSmtcFirst,
    ForceNetworkFirst,
}
