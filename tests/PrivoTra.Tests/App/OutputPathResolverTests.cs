/*
 * Runs OutputPathResolver.TryResolve against real temporary folders, trying the configured,
 * default and safe candidates in turn and reporting whether it fell back.
 */
using Xunit;

namespace PrivoTra.Tests.App;

// Logs a warning for each unusable candidate, so it runs with the temporary application-data folder.
[Collection(AppDataCollection.Name)]
public sealed class OutputPathResolverTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, which Dispose removes with all its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("privotra-out-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Writable_configured_folder_is_created_probed_and_used_as_is()
    {
        // The path arrives with surrounding spaces and a "rec/.." step. It comes back trimmed and
        // normalized to root/music, is left empty after probing, and the default folder is never
        // created.
        var configured = Path.Combine(_root, "rec", "..", "music");

        Assert.True(OutputPathResolver.TryResolve($"  {configured}  ", Path.Combine(_root, "default"), null,
            out var resolved, out var usedFallback));

        Assert.Equal(Path.Combine(_root, "music"), resolved);
        Assert.False(usedFallback);
        Assert.Empty(Directory.EnumerateFileSystemEntries(resolved));
        Assert.False(Directory.Exists(Path.Combine(_root, "default")));
    }

    [Theory]
    [InlineData("blocked", "ok", "ok", "default", true)]
    [InlineData(null, "ok", "ok", "default", false)]
    [InlineData(null, null, "ok", "safe", true)]
    [InlineData("blocked", "blocked", "blocked", null, false)]
    public void Falls_back_through_default_and_safe_folders(
        string? configured, string? defaultKind, string? safeKind, string? expected, bool expectedFallback)
    {
        // A regular file named "file" makes any "blocked" path beneath it impossible to create as
        // a folder.
        File.WriteAllText(Path.Combine(_root, "file"), "");
        string? Candidate(string? kind, string name) => kind switch
        {
            "ok" => Path.Combine(_root, name),
            "blocked" => Path.Combine(_root, "file", name),
            _ => null
        };

        var ok = OutputPathResolver.TryResolve(Candidate(configured, "configured"), Candidate(defaultKind, "default"),
            Candidate(safeKind, "safe"), out var resolved, out var usedFallback);

        // A null configured folder is not counted as fallback, but a blocked one is; when every
        // candidate fails, the result is false with an empty path.
        Assert.Equal(expected != null, ok);
        Assert.Equal(expected == null ? string.Empty : Path.Combine(_root, expected), resolved);
        Assert.Equal(expectedFallback, usedFallback);
    }
}
