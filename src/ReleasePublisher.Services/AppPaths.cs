/*
 * Defines the per-user storage root under the local application data folder and the fixed file
 * names inside it. The static constructor runs before any member is first used, creates the root,
 * then copies four files from an older folder so existing settings, program registry, history and
 * log carry over. Other services get every storage path through these properties rather than
 * building their own.
 */
using System;
using System.IO;

namespace ReleasePublisher.Services;

public static class AppPaths
{
    public static string Root { get; }
    public static string LegacyRoot { get; }

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string RegistryFile => Path.Combine(Root, "programs.json");
    public static string HistoryFile => Path.Combine(Root, "publish-history.jsonl");
    public static string KnownHostsFile => Path.Combine(Root, "known-hosts.json");
    public static string LogFile => Path.Combine(Root, "publisher.log");
    public static string UpdaterDirectory => Path.Combine(Root, "Updater");
    public static string UpdateLogFile => Path.Combine(Root, "self-update.log");
    public static string PendingReleaseNotesFile => Path.Combine(Root, "pending-release-notes.json");

    static AppPaths()
    {
        Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Release Publisher");

        // Legacy location from before the rename.
        LegacyRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SYRETIA Productions",
            "Program Publisher");

        // The root must exist before File.Copy can place migrated files in it.
        Directory.CreateDirectory(Root);
        MigrateLegacyFile("settings.json");
        MigrateLegacyFile("programs.json");
        MigrateLegacyFile("publish-history.jsonl");
        MigrateLegacyFile("publisher.log");
    }

    /// <summary>
    /// Re-creates the root in case it was deleted after the static constructor ran; AppLog calls
    /// this before every write.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
    }

    private static void MigrateLegacyFile(string fileName)
    {
        try
        {
            string oldPath = Path.Combine(LegacyRoot, fileName);
            string newPath = Path.Combine(Root, fileName);
            // Copies only when the new file is missing, so current data is never overwritten;
            // known-hosts, pending notes and update files are not migrated.
            if (!File.Exists(newPath) && File.Exists(oldPath))
                File.Copy(oldPath, newPath, overwrite: false);
        }
        catch
        {
        }
    }
}
