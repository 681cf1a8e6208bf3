using System.Runtime.CompilerServices;
using ReleasePublisher.Services;
using Xunit;

// AppPaths is one data folder per process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReleasePublisher.Tests;

internal static class TestSupport
{
    public const string LegacyLogLine = "line from the legacy log";

    /// <summary>
    /// AppPaths copies the legacy files once, when it is first touched, so a legacy log is laid
    /// down before any test runs. The data folder is the scratch one that tests/run.sh gives.
    /// </summary>
    [ModuleInitializer]
    internal static void SeedLegacyDataFolder()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
            ?? throw new InvalidOperationException("Run the tests through tests/run.sh: XDG_DATA_HOME must point at a scratch folder.");
        var legacy = Path.Combine(data, "SYRETIA Productions", "Program Publisher");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "publisher.log"), LegacyLogLine + Environment.NewLine);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "release-publisher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The services assembly carries the app's identity: a copy under a .exe name is a Release Publisher build.</summary>
    public static string CopyServicesAsExe(string folder, string fileName = "Release Publisher V0.4.1.exe")
    {
        var path = Path.Combine(folder, fileName);
        File.Copy(typeof(AppPaths).Assembly.Location, path, overwrite: true);
        return path;
    }
}
