/*
 * Loads publisher settings from the settings file when constructed. If the file never named an
 * update channel and the running version is a prerelease, it picks the Beta channel. The channel
 * is normalized both on load and on every save.
 */
using System.IO;
using ReleasePublisher.Models;

namespace ReleasePublisher.Services;

public sealed record UpdateDecision(
    bool ShouldInstall,
    bool ReturningToStable,
    bool IsDowngrade,
    string Title)
{
    public static UpdateDecision None(string title) => new(false, false, false, title);
}

public sealed class SettingsService
{
    public PublisherSettings Current { get; private set; }

    public SettingsService()
    {
        // This check runs before loading, because the loaded object can't tell a missing channel
        // from a default one. Any read error counts as not explicit.
        var hasExplicitChannel = HasExplicitUpdateChannel(AppPaths.SettingsFile);
        Current = JsonStore.LoadOrDefault(AppPaths.SettingsFile, () => new PublisherSettings());
        // A hyphen in the running version, as in 2.1.0-rc1, marks a prerelease. The file check is
        // a plain substring search, so the key appearing anywhere in the text counts as explicit.
        if (!hasExplicitChannel &&
            ReleaseNotesService.CurrentVersion.Contains('-', StringComparison.Ordinal))
            Current.UpdateChannel = "Beta";
        Current.UpdateChannel = SelfUpdateService.NormalizeChannel(Current.UpdateChannel);
    }

    public void Save(PublisherSettings value)
    {
        value.UpdateChannel = SelfUpdateService.NormalizeChannel(value.UpdateChannel);
        Current = value;
        JsonStore.SaveAtomic(AppPaths.SettingsFile, value);
    }

    private static bool HasExplicitUpdateChannel(string path)
    {
        try
        {
            return File.Exists(path) &&
                File.ReadAllText(path).Contains("\"UpdateChannel\"", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
