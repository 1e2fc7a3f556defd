/*
 * Picks the first output directory that can be created and written to. It tries the configured
 * path, then a folder under the user's Music directory, then one under local application data.
 * Each candidate is trimmed, made absolute, created, and tested by writing one byte to a uniquely
 * named file that is deleted on close. Expected I/O, permission and path errors are logged and the
 * next candidate is tried.
 */
namespace PrivoTra;

using System.IO;

/// <summary>
/// 输出目录可写性解析：配置路径 → 用户 Music 目录 → %LOCALAPPDATA% 安全目录，
/// 每一级先创建再做真实写探针，返回第一个可用路径；全部失败才返回 false。
/// </summary>
internal static class OutputPathResolver
{
    public static bool TryResolve(string? configuredPath, out string resolvedPath, out bool usedFallback)
    {
        var defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A special folder that resolves to empty drops that tier, and it is passed on as null.
        return TryResolve(
            configuredPath,
            string.IsNullOrWhiteSpace(defaultPath) ? null : Path.Combine(defaultPath, "Cinch Recordings"),
            string.IsNullOrWhiteSpace(localAppData) ? null : Path.Combine(localAppData, "PrivoTra", "Recordings"),
            out resolvedPath,
            out usedFallback);
    }

    /// <summary>
    /// 可测试的三级候选解析（configured → default → safe）。
    /// 每个候选先 CreateDirectory 再通过 CreateNew + DeleteOnClose 写探针确认可写；
    /// usedFallback = 选中 safe 级，或 configured 非空却选中了后续级。
    /// </summary>
    internal static bool TryResolve(
        string? configuredPath,
        string? defaultPath,
        string? safePath,
        out string resolvedPath,
        out bool usedFallback)
    {
        resolvedPath = string.Empty;
        usedFallback = false;

        string?[] candidates = [configuredPath, defaultPath, safePath];
        for (var index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            // Blank candidates are skipped without logging.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                var fullPath = Path.GetFullPath(candidate.Trim());
                Directory.CreateDirectory(fullPath);
                // CreateNew with a random name keeps the probe from touching an existing file, and
                // DeleteOnClose removes it once disposed.
                using (var probe = new FileStream(
                    Path.Combine(fullPath, $".cinch-write-test-{Guid.NewGuid():N}"),
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.DeleteOnClose))
                {
                    probe.WriteByte(0);
                    probe.Flush();
                }

                resolvedPath = fullPath;
                // The Music-folder default counts as a fallback only when a configured path was
                // given. The local-app-data tier always counts as one.
                usedFallback = index > 1 || (index > 0 && !string.IsNullOrWhiteSpace(configuredPath));
                return true;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or System.Security.SecurityException)
            {
                LogService.Warning($"[Startup] Output directory unavailable '{candidate}': {ex.Message}");
            }
        }

        return false;
    }
}
