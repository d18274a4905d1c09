/*
 * Gives tests that use the shared all-users NorsaVio folder a clean start and puts the folder back
 * afterwards; parallel test runs are turned off for the whole assembly because every such test
 * writes the same files.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorsaVio.Tests;

/// <summary>
/// The program's all-users folder is shared by every test: each starts without config.json and
/// leaves config.json and log.txt as it found them.
/// </summary>
public abstract class ConfigFolderTest : IDisposable
{
    protected static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorsaVio");
    protected static readonly string ConfigPath = Path.Combine(Dir, "config.json");
    protected static readonly string LogPath = Path.Combine(Dir, "log.txt");

    private readonly bool _dirExisted = Directory.Exists(Dir);
    /// <summary>
    /// Field initializers run before the constructor body, so config.json is copied before it is
    /// deleted; null marks a file that did not exist, which Dispose deletes instead of restoring.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _saved = new[] { ConfigPath, LogPath }
        .ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);

    protected ConfigFolderTest()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
    }

    protected static string LogText() => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    public void Dispose()
    {
        foreach (var (path, data) in _saved)
        {
            if (data != null) File.WriteAllBytes(path, data);
            else if (File.Exists(path)) File.Delete(path);
        }

        // The folder is removed only if this test created it and left it empty.
        if (!_dirExisted && Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any())
            Directory.Delete(Dir);
    }
}
