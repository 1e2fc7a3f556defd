using Xunit;

namespace PrivoTra.Tests;

/// <summary>
/// Tests that write below the application-data folder or change other process-wide state (CorePlatform,
/// the library database) run here, alone, with ApplicationData ($XDG_CONFIG_HOME on Linux) pointed at a temporary folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection : ICollectionFixture<TemporaryAppData>
{
    public const string Name = "App data";
}

public sealed class TemporaryAppData : IDisposable
{
    /// <summary>
    /// The previous value is captured before the constructor changes it, so Dispose can restore it.
    /// A null value removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// A GUID name keeps concurrent test processes from sharing one folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "privotra-app-" + Guid.NewGuid().ToString("N"));

    public TemporaryAppData()
    {
        Directory.CreateDirectory(Root);
        // The folder is created before the variable points at it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose()
    {
        // The variable is restored before its folder is deleted.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(Root, recursive: true);
    }
}
