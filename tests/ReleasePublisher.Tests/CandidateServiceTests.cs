using ReleasePublisher.Models;
using ReleasePublisher.Services;
using Xunit;
using static ReleasePublisher.Tests.ProgramRegistryServiceTests;

namespace ReleasePublisher.Tests;

public class CandidateServiceTests
{
    [Fact]
    public async Task InspectsAnExecutable()
    {
        var exe = TestSupport.CopyServicesAsExe(TestSupport.NewFolder());

        var metadata = await new ExecutableInspectionService().InspectAsync(exe);

        Assert.Equal((exe, "Release Publisher V0.4.1.exe", new FileInfo(exe).Length), (metadata.FilePath, metadata.FileName, metadata.SizeBytes));
        Assert.Equal(("Release Publisher", "ReleasePublisher.Services"), (metadata.ProductName, metadata.InternalName));
        Assert.StartsWith(ReleaseNotesService.CurrentVersion, metadata.ProductVersion);
        Assert.Equal(SelfUpdateService.Sha256File(exe), metadata.Sha256);
    }

    [Fact]
    public async Task InspectionRejectsMissingFilesAndOtherExtensions()
    {
        var service = new ExecutableInspectionService();
        var dll = Path.Combine(TestSupport.NewFolder(), "tool.dll");
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.InspectAsync(dll));
        File.WriteAllText(dll, "x");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.InspectAsync(dll));
    }

    [Fact]
    public async Task BuildsAReadyCandidateFromEmbeddedMetadata()
    {
        var metadata = await new ExecutableInspectionService().InspectAsync(TestSupport.CopyServicesAsExe(TestSupport.NewFolder(), "anything.exe"));

        var candidate = new CandidateService(FreshRegistry()).Build(metadata);

        Assert.True(candidate.CanPublish, candidate.ValidationMessage);
        Assert.Equal("ReleasePublisher", candidate.Registration?.Id);
        Assert.Equal($"Release Publisher V{ReleaseNotesService.CurrentVersion}.exe", candidate.GeneratedFilename);
        Assert.Equal(("Stable", false, "Embedded executable metadata", "Ready to publish."),
            (candidate.Channel, candidate.UsesLegacyFallback, candidate.DetectionSummary, candidate.ValidationMessage));
    }

    [Fact]
    public void FallsBackToTheLegacyFilenameWithWarnings()
    {
        var registry = FreshRegistry();
        registry.FindById("MFUU")!.RemoteDirectory = "/srv/mfuu";
        var service = new CandidateService(registry);

        var legacy = service.Build(Metadata(fileName: "MFUU_v3.2.0-beta.1.exe"));
        Assert.True(legacy.CanPublish, legacy.ValidationMessage);
        Assert.Equal(("MFUU", "Beta", true, "Legacy filename: program + version"),
            (legacy.Registration?.Id, legacy.Channel, legacy.UsesLegacyFallback, legacy.DetectionSummary));
        Assert.Equal("Ollies FIKA Unified Updater V3.2.0-beta.1.exe", legacy.GeneratedFilename);
        Assert.StartsWith("Ready to publish.", legacy.ValidationMessage);
        Assert.Equal(2, legacy.ValidationMessage.Split(Environment.NewLine).Count(x => x.StartsWith("WARNING: ")));

        var identityOnly = service.Build(Metadata(fileName: "MFUU.exe", fileVersion: "3.1.0"));
        Assert.Equal(("Legacy filename: program identity", "3.1.0"), (identityOnly.DetectionSummary, identityOnly.Version?.ToString()));

        var versionOnly = service.Build(Metadata(productName: "Ollies FIKA Unified Updater", fileName: "Updater V3.3.0.exe", productVersion: "build 7"));
        Assert.Equal(("Embedded identity + filename version", "3.3.0"), (versionOnly.DetectionSummary, versionOnly.Version?.ToString()));
        Assert.Single(versionOnly.ValidationMessage.Split(Environment.NewLine), x => x.StartsWith("WARNING: "));
    }

    [Fact]
    public void ReportsWhatBlocksPublishing()
    {
        var registry = FreshRegistry();
        var service = new CandidateService(registry);

        // An identified program is not matched by its filename.
        var unregistered = service.Build(Metadata(productName: "Another Tool", fileName: "MFUU_v3.1.0.exe", productVersion: "1.0.0"));
        Assert.False(unregistered.CanPublish);
        Assert.Equal("Program is not registered. Use Add Program after confirming the executable identity.", unregistered.ValidationMessage);

        var unidentified = service.Build(Metadata(fileName: "Something.exe"));
        Assert.StartsWith("Program identity could not be determined.", unidentified.ValidationMessage);
        Assert.Contains("No semantic version was found", unidentified.ValidationMessage);
        Assert.Equal("Unknown", unidentified.Channel);

        var unconfigured = service.Build(Metadata(internalName: "MFUU", productVersion: "3.1.0"));
        Assert.Contains("directory has not been configured", unconfigured.ValidationMessage);

        registry.Upsert(new ProgramRegistration { Id = "TOOL", ProductName = "Tool", RemoteDirectory = "/srv/tool", FilenameTemplate = "{product} latest.exe" });
        var noVersionInName = service.Build(Metadata(productName: "Tool", productVersion: "1.0.0"));
        Assert.Equal("Server filename template must contain {version} so different releases cannot overwrite one another.", noVersionInName.ValidationMessage);
        Assert.Equal("", noVersionInName.GeneratedFilename);
    }
}
