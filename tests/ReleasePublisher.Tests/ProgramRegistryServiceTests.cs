using ReleasePublisher.Models;
using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

public class ProgramRegistryServiceTests
{
    internal static ProgramRegistryService FreshRegistry()
    {
        File.Delete(AppPaths.RegistryFile);
        return new ProgramRegistryService();
    }

    internal static ExecutableMetadata Metadata(string productName = "", string internalName = "", string fileName = "tool.exe",
        string productVersion = "", string fileVersion = "") =>
        new("/tmp/" + fileName, fileName, 10, productName, internalName, productVersion, fileVersion, "", "", "", new string('A', 64));

    [Fact]
    public void FirstRunSeedsTheProgramsAndWritesTheFile()
    {
        var registry = FreshRegistry();

        Assert.True(File.Exists(AppPaths.RegistryFile));
        Assert.Equal(["ERMD", "MFUU", "ReleasePublisher"], registry.Programs.Select(x => x.Id));
        Assert.Equal(["ERMD", "MFUU", "ReleasePublisher"], new ProgramRegistryService().Programs.Select(x => x.Id));
    }

    [Fact]
    public void LegacyEntriesAreMigratedAndSaved()
    {
        File.WriteAllText(AppPaths.RegistryFile, """
            [
              { "Id": "SYRETIAProgramPublisher", "ProductName": "SYRETIA Program Publisher", "Enabled": false,
                "RemoteDirectory": "/srv/ProgramVersionsDB/SYRETIAProgramPublisher/",
                "PublicVersionUrl": "https://host/ProgramVersionsDB/SYRETIAProgramPublisher",
                "InternalNameAliases": ["OldPublisher"] },
              { "Id": "MFUU", "ProductName": "Ollies FIKA Unified Updater V3.1", "FilenameTemplate": "MFUU_v{version}.exe" },
              { "Id": "ERMD", "ProductName": "ERMD Classic", "FilenamePrefix": "ERMD", "FilenameTemplate": "custom {version}.exe" }
            ]
            """);

        new ProgramRegistryService();
        var registry = new ProgramRegistryService();

        var publisher = Assert.Single(registry.Programs, x => x.Id.Contains("Publisher"));
        Assert.Equal(("ReleasePublisher", "Release Publisher", false), (publisher.Id, publisher.ProductName, publisher.Enabled));
        Assert.Equal("/srv/ProgramVersionsDB/ReleasePublisher/", publisher.RemoteDirectory);
        Assert.Equal("https://host/ProgramVersionsDB/ReleasePublisher", publisher.PublicVersionUrl);
        Assert.Contains("OldPublisher", publisher.InternalNameAliases);
        var mfuu = registry.FindById("mfuu")!;
        Assert.Equal(("Ollies FIKA Unified Updater", "MFUU", "{product} V{version}.exe"), (mfuu.ProductName, mfuu.FilenamePrefix, mfuu.FilenameTemplate));
        Assert.Contains("Ollie's FIKA Unified Updater", mfuu.ProductNameAliases);
        var ermd = registry.FindById("ERMD")!;
        Assert.Equal(("Elden Ring Modpack Downloader", "{product} V{version}.exe"), (ermd.ProductName, ermd.FilenameTemplate));
        Assert.Contains("ERMD Classic", ermd.ProductNameAliases);
    }

    [Fact]
    public void MatchesByMetadataOrLegacyFilename()
    {
        var registry = FreshRegistry();

        Assert.Equal("ERMD", registry.Match(Metadata(internalName: " ermd2 "))?.Id);
        Assert.Equal("MFUU", registry.Match(Metadata(productName: "Ollie's FIKA Unified Updater"))?.Id);
        Assert.Null(registry.Match(Metadata(productName: "Another Tool")));
        Assert.Null(registry.Match(Metadata()));
        Assert.Equal("ERMD", registry.MatchLegacyFilename("Elden Ring Modpack Downloader V1.2.exe")?.Id);
        Assert.Equal("MFUU", registry.MatchLegacyFilename("MFUU_v3.1.0.exe")?.Id);
        Assert.Null(registry.MatchLegacyFilename("v3.1.0.exe"));

        registry.FindById("ERMD")!.Enabled = false;
        Assert.Null(registry.Match(Metadata(internalName: "ERMD")));
        Assert.Null(registry.MatchLegacyFilename("ERMD_v1.0.0.exe"));
    }

    [Fact]
    public void UpsertAndRemovePersist()
    {
        var registry = FreshRegistry();
        registry.Upsert(new ProgramRegistration { Id = "TOOL", ProductName = "A Tool", RemoteDirectory = "/srv/tool" });
        registry.Upsert(new ProgramRegistration { Id = "tool", ProductName = "A Tool", RemoteDirectory = "/srv/tool2" });

        Assert.Equal("/srv/tool2", Assert.Single(new ProgramRegistryService().Programs, x => x.Id.Equals("tool", StringComparison.OrdinalIgnoreCase)).RemoteDirectory);
        Assert.Equal("A Tool", registry.Programs[0].ProductName);
        Assert.True(registry.Remove("Tool"));
        Assert.False(registry.Remove("Tool"));
        Assert.Null(new ProgramRegistryService().FindById("tool"));
    }
}
