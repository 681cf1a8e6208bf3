/*
 * Supplies the running app's version and the release notes shown to the user. CurrentNotes prefers
 * notes stored by SelfUpdateService when they match the running version, and otherwise returns the
 * notes compiled into the app.
 */
using System.Reflection;

namespace ReleasePublisher.Services;

/// <summary>
/// Exposes the current notes and prefers notes bundled during a self-update.
/// </summary>
public static class ReleaseNotesService
{
    /// <summary>
    /// Read from the assembly's informational version, falling back to "0.0.0" when that attribute
    /// is absent.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            // Anything from '+' onward is dropped, so "1.4.2+a1b2c3" becomes "1.4.2". A version
            // without '+' is returned unchanged.
            int plus = version.IndexOf('+');
            return plus < 0 ? version : version[..plus];
        }
    }

    /// <summary>
    /// The closing quotes' indentation is stripped from every line of this raw string literal, so
    /// the bullets begin at column zero.
    /// </summary>
    public static string BuiltInNotes => """
    • Added the approved Release Publisher visual identity and production application icon across the executable, window/taskbar identity, and in-app header.
    • Added automatic release-note discovery from RELEASE_NOTES.md / RELEASE_NOTES.txt beside a selected executable.
    • Added CHANGELOG.md / CHANGELOG.txt fallback that extracts the section matching the executable's embedded version.
    • Added a standardized Update Channel setting: Stable or Beta.
    • Stable -> Beta checks the beta channel immediately; Beta -> Stable immediately offers the current stable release, including a safe downgrade when the stable build is older.
    • Added safe executable filename normalization. A downloaded versioned build such as Release Publisher V0.4.1.exe hands off before WinUI loads, becomes Release Publisher.exe, and restarts under the canonical name.
    • Filename collisions are never silently overwritten; a different existing canonical build requires an explicit choice and keeps rollback protection.
    • Added Check for Updates and SHA-256 validated self-update/replacement using Release Watcher manifests.
    • The external update helper is embedded inside the single Release Publisher EXE and is extracted outside the install folder only when needed.
    • Update release notes are preserved and shown through What's New after Release Publisher restarts.
    • Preserved program registration, SFTP publishing, collision protection, readable history, themes, single-instance activation, and window-state persistence.
    """;

    public static string CurrentNotes
    {
        get
        {
            var pending = SelfUpdateService.ReadPendingReleaseNotes();
            // Pending notes are used only when their version equals CurrentVersion, ignoring case,
            // and their text is not blank. Notes saved for any other version fall through to the
            // built-in text.
            if (pending is { } notes &&
                string.Equals(notes.Version, CurrentVersion, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(notes.Notes))
            {
                return notes.Notes.Trim();
            }
            return BuiltInNotes.Trim();
        }
    }
}
