using Xunit;

// HOME is process-wide: tests that point it elsewhere must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorteFen.Tests;

/// <summary>
/// Points HOME (the user profile and, through XDG's defaults, the application-data folders) at a
/// fresh temporary folder for one test, and puts everything back on Dispose.
/// </summary>
public sealed class TestHome : IDisposable
{
    private static readonly string[] Variables = { "HOME", "USERPROFILE", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
    private readonly Dictionary<string, string?> _saved = new();

    public string Path { get; } = Directory.CreateTempSubdirectory("tortefen-home-").FullName;

    public TestHome()
    {
        foreach (var name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("USERPROFILE", Path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // GetFolderPath answers "" for a folder that doesn't exist.
        Dir(".config");
        Dir(".local/share");
    }

    /// <summary>A folder under this HOME, created.</summary>
    public string Dir(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
