using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ReleasePublisher.Models;
using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

public class SelfUpdateServiceTests
{
    /// <summary>An update server on 127.0.0.1 that the update address setting points at.</summary>
    private sealed class UpdateServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = [];
        private readonly HttpListener _listener = new();

        public UpdateServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(address);
            _listener.Start();
            Environment.SetEnvironmentVariable("RELEASE_PUBLISHER_UPDATE_URL", address);
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    if (Files.TryGetValue(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath[1..]), out var body))
                        await context.Response.OutputStream.WriteAsync(body);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RELEASE_PUBLISHER_UPDATE_URL", null);
            _listener.Close();
        }
    }

    private static UpdateManifest Manifest(string version, string sha256 = "", string file = "Release Publisher V0.4.1.exe") => new()
    {
        ProgramId = "ReleasePublisher", ProductName = "Release Publisher", Version = version, File = file, Sha256 = sha256,
    };

    [Fact]
    public async Task ReadsTheManifestOfTheChosenChannel()
    {
        using var server = new UpdateServer();
        server.Files["stable.json"] = Encoding.UTF8.GetBytes("""{"program_id":"ReleasePublisher","product_name":"Release Publisher","version":"1.0.0","file":"a.exe","sha256":"AB","size_bytes":12,"release_notes_markdown":"Stable notes"}""");
        server.Files["beta.json"] = Encoding.UTF8.GetBytes("""{"program_id":"ReleasePublisher","version":"1.1.0-beta.1"}""");
        var service = new SelfUpdateService();

        var stable = await service.GetAvailableAsync("stable");
        Assert.Equal(("ReleasePublisher", "Release Publisher", "1.0.0", "a.exe", "AB", 12L, "Stable notes"),
            (stable?.ProgramId, stable?.ProductName, stable?.Version, stable?.File, stable?.Sha256, stable?.SizeBytes, stable?.ReleaseNotesMarkdown));
        Assert.Equal("1.1.0-beta.1", (await service.GetAvailableAsync("Beta"))?.Version);

        server.Files.Remove("stable.json");
        Assert.Null(await service.GetAvailableAsync("Stable"));
    }

    [Fact]
    public void DecidesOnAReleaseBuild()
    {
        var service = new SelfUpdateService();

        Assert.Equal(new UpdateDecision(true, false, false, "Update Available"), service.Evaluate(Manifest("99.0.0"), "Stable"));
        Assert.False(service.Evaluate(Manifest(ReleaseNotesService.CurrentVersion), "Stable").ShouldInstall);
        Assert.False(service.Evaluate(Manifest("0.0.1"), "Beta").ShouldInstall);
        Assert.Equal(UpdateDecision.None("The current or available version could not be interpreted as semantic versioning."),
            service.Evaluate(Manifest("latest"), "Stable"));
    }

    /// <summary>tests/run.sh runs this one on a build whose version is a prerelease.</summary>
    [Fact, Trait("Build", "Prerelease")]
    public void APrereleaseBuildStartsOnBetaAndCanReturnToStable()
    {
        Assert.True(SemanticVersion.TryParse(ReleaseNotesService.CurrentVersion, out var current) && current.IsPrerelease, "needs a prerelease build");
        File.Delete(AppPaths.SettingsFile);
        Assert.Equal("Beta", new SettingsService().Current.UpdateChannel);
        File.WriteAllText(AppPaths.SettingsFile, """{ "UpdateChannel": "Stable" }""");
        Assert.Equal("Stable", new SettingsService().Current.UpdateChannel);

        var service = new SelfUpdateService();
        Assert.Equal(new UpdateDecision(true, true, true, "Return to Stable"), service.Evaluate(Manifest("0.0.1"), "Stable"));
        Assert.Equal(new UpdateDecision(true, true, false, "Return to Stable"), service.Evaluate(Manifest($"{current.Major}.{current.Minor}.{current.Patch}"), "Stable"));
        Assert.Equal("Already on the selected stable release.", service.Evaluate(Manifest(current.ToString()), "Stable").Title);
        Assert.Equal("Update Available", service.Evaluate(Manifest(current + ".1"), "Beta").Title);
    }

    [Fact]
    public async Task StagesAVerifiedUpdateAndKeepsItsNotesForWhatsNew()
    {
        using var server = new UpdateServer();
        var build = TestSupport.CopyServicesAsExe(TestSupport.NewFolder());
        server.Files["Release Publisher V0.4.1.exe"] = File.ReadAllBytes(build);
        var manifest = Manifest(ReleaseNotesService.CurrentVersion, SelfUpdateService.Sha256File(build));
        manifest.ReleaseNotesMarkdown = "Notes of the staged update";

        var staged = await new SelfUpdateService().DownloadAndStageAsync(manifest);

        Assert.Equal(File.ReadAllBytes(build), File.ReadAllBytes(staged));
        Assert.Equal("Notes of the staged update", ReleaseNotesService.CurrentNotes);
    }

    [Fact]
    public async Task RefusesAnUpdateThatIsNotTheExpectedBuild()
    {
        using var server = new UpdateServer();
        server.Files["Release Publisher V0.4.1.exe"] = Encoding.UTF8.GetBytes("tampered");
        server.Files["readme.exe"] = Encoding.UTF8.GetBytes("readme");
        var service = new SelfUpdateService();

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndStageAsync(Manifest("1.0.0", new string('0', 64))));
        Assert.Empty(Directory.GetFiles(AppPaths.UpdaterDirectory, "*.download"));
        var notReleasePublisher = Manifest("1.0.0", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("readme"u8)), "readme.exe");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndStageAsync(notReleasePublisher));
        var otherProgram = Manifest("1.0.0", new string('0', 64));
        otherProgram.ProgramId = "MFUU";
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndStageAsync(otherProgram));
        var otherProduct = Manifest("1.0.0", new string('0', 64));
        otherProduct.ProductName = "Other";
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndStageAsync(otherProduct));
    }
}
