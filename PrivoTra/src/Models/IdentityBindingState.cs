namespace PrivoTra;

/// <summary>
/// 身份绑定状态。
/// </summary>
public enum IdentityBindingState
{
    /// <summary>
    /// Unknown is the zero default, held by any unassigned field.
    /// </summary>
    Unknown,
    StartBound,
    RuntimeBound,
    Cleared,
}
