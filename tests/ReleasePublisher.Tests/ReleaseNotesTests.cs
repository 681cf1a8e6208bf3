using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

public class ReleaseNotesTests
{
    [Fact]
    public void FindsTheChangelogSectionOfTheVersionUnlessReleaseNotesStandBeside()
    {
        var folder = TestSupport.NewFolder();
        var exe = Path.Combine(folder, "Tool.exe");
        File.WriteAllText(Path.Combine(folder, "CHANGELOG.md"),
            "# Changelog\n\n## [2.1.0] - 2026-01-01\n- New export\n### Fixed\n- Crash\n## [2.0.0]\n- Old\n");

        var section = AdjacentReleaseNotesService.FindForExecutable(exe, "2.1.0");
        Assert.Equal(string.Join(Environment.NewLine, "- New export", "### Fixed", "- Crash"), section?.Notes);
        Assert.True(section?.FromVersionSection);
        Assert.Null(AdjacentReleaseNotesService.FindForExecutable(exe, "2.2.0"));

        File.WriteAllText(Path.Combine(folder, "RELEASE_NOTES.txt"), "\nEverything\nnew\n");
        var full = AdjacentReleaseNotesService.FindForExecutable(exe, "2.1.0");
        Assert.Equal(("Everything\r\nnew", false), (full?.Notes, full?.FromVersionSection));
        Assert.Equal(Path.Combine(folder, "RELEASE_NOTES.txt"), full?.SourcePath);
    }

    [Fact]
    public void WhatsNewShowsSavedNotesOfTheCurrentVersionOnly()
    {
        SelfUpdateService.SavePendingReleaseNotes(ReleaseNotesService.CurrentVersion, "  Saved notes\n");
        Assert.Equal("Saved notes", ReleaseNotesService.CurrentNotes);

        SelfUpdateService.SavePendingReleaseNotes("0.0.1", "Older notes");
        Assert.Equal(ReleaseNotesService.BuiltInNotes.Trim(), ReleaseNotesService.CurrentNotes);
    }
}
