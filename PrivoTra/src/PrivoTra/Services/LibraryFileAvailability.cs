/*
 * Reports a library file as missing only when its directory can be listed and holds no entry with
 * that path; any uncertainty answers false.
 */
namespace PrivoTra.Services;

internal static class LibraryFileAvailability
{
    /// <summary>
    /// Relative or blank paths, a root path with no parent, and I/O, permission or format errors
    /// all return false. A missing directory throws an IOException here, so it also counts as not
    /// missing. Entries are matched against the full path ignoring case.
    /// </summary>
    public static bool IsConfirmedMissing(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            if (!Path.IsPathFullyQualified(filePath))
            {
                return false;
            }

            var fullPath = Path.GetFullPath(filePath);
            var directoryPath = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(directoryPath))
            {
                return false;
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(directoryPath))
            {
                if (string.Equals(entry, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex) when (
            ex is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or ArgumentException
            or NotSupportedException)
        {
            return false;
        }
    }
}
