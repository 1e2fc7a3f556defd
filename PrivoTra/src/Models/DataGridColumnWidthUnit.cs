namespace PrivoTra;

/// <summary>
/// 表格列宽单位。
/// </summary>
public enum DataGridColumnWidthUnit
{
    /// <summary>
    /// Pixel is the zero default, held by any unassigned field.
    /// </summary>
    Pixel,
    Star,
}
