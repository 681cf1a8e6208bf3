using ReleasePublisher.Models;
using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

public class LocalDataTests
{
    [Fact]
    public void DataFolderTakesTheLegacyLogOnceAndTheLogAppends()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        Assert.Equal(Path.Combine(data, "Release Publisher"), AppPaths.Root);

        AppLog.Write("appended entry");

        var lines = File.ReadAllLines(AppPaths.LogFile);
        Assert.Equal(TestSupport.LegacyLogLine, lines[0]);
        Assert.EndsWith("] appended entry", lines[^1]);
    }

    [Fact]
    public void HistoryIsNewestFirstSkipsBadLinesMapsTheOldIdAndClears()
    {
        var history = new PublishHistoryService();
        history.Clear();
        var metadata = ProgramRegistryServiceTests.Metadata(productName: "Release Publisher", productVersion: "0.4.1");
        var candidate = new CandidateService(ProgramRegistryServiceTests.FreshRegistry()).Build(metadata);
        File.WriteAllText(AppPaths.HistoryFile, """{"timestamp":"2020-01-02T03:04:05+00:00","program":"SYRETIAProgramPublisher","version":"0.1.0"}""" + "\nnot json\n");
        history.Append(candidate, new PublishResult(PublishResultKind.Uploaded, "Published.", "/srv/a.exe"));
        history.Append(candidate, new PublishResult(PublishResultKind.VersionCollision, "Collision.", "/srv/a.exe"));

        var entries = history.LoadRecent(new ProgramRegistryService());

        Assert.Equal(["VersionCollision", "Uploaded", ""], entries.Select(x => x.Result));
        Assert.Equal(("ReleasePublisher", "Release Publisher", "0.4.1", "Stable", "/tmp/tool.exe", "/srv/a.exe", "Published."),
            (entries[1].ProgramId, entries[1].ProductName, entries[1].Version, entries[1].Channel, entries[1].LocalFile, entries[1].RemotePath, entries[1].Message));
        Assert.Equal(("Release Publisher", new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero)), (entries[2].ProductName, entries[2].Timestamp));
        Assert.Single(history.LoadRecent(new ProgramRegistryService(), maximum: 1));

        history.Clear();
        Assert.Empty(history.LoadRecent(new ProgramRegistryService()));
    }

    [Fact]
    public void SettingsSaveAndLoadWithTheChannelNormalised()
    {
        new SettingsService().Save(new PublisherSettings { SftpHost = "sftp.example", SftpPort = 2222, SftpUsername = "me", UpdateChannel = "beta" });

        var loaded = new SettingsService().Current;
        Assert.Equal(("sftp.example", 2222, "me", "Beta"), (loaded.SftpHost, loaded.SftpPort, loaded.SftpUsername, loaded.UpdateChannel));

        File.WriteAllText(AppPaths.SettingsFile, """{ "SftpHost": "h", "UpdateChannel": "nightly" }""");
        Assert.Equal((22, "Stable"), (new SettingsService().Current.SftpPort, new SettingsService().Current.UpdateChannel));
    }

    [Fact]
    public void AppIconIsWrittenToDiskFromTheEmbeddedResource()
    {
        using var embedded = typeof(AppIconService).Assembly.GetManifestResourceStream("AppIcon.ico")!;
        using var bytes = new MemoryStream();
        embedded.CopyTo(bytes);

        var path = AppIconService.GetIconPath();

        Assert.Equal(Path.Combine(AppPaths.Root, "Assets", "AppIcon.ico"), path);
        Assert.Equal(bytes.ToArray(), File.ReadAllBytes(path!));
    }
}
