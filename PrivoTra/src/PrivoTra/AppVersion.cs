using System.Reflection;

namespace PrivoTra;

/// <summary>
/// The program's version as the title bar shows it: the informational version without build metadata.
/// </summary>
internal static class AppVersion
{
    public static string GetCurrentVersionString(bool withPrefix)
    {
        // Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3"; a missing attribute
        // gives an empty string.
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];
        if (string.IsNullOrWhiteSpace(version))
            return string.Empty;

        return withPrefix ? "v" + version : version;
    }
}
