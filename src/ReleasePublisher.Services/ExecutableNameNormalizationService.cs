/*
 * Runs at startup to detect that the executable was launched under a filename other than the
 * canonical one, and hands the rename off to SelfUpdateService, asking the user first where
 * needed. HandleBeforeUi hashes the running file. If a canonically named file already sits beside
 * it, the hashes and product names decide whether to refuse, ask, or proceed without prompting.
 * Message boxes go through a direct user32 call with no owner window. The result is false only
 * when the path is unusable or already canonical; every other outcome returns true.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ReleasePublisher.Services;

/// <summary>Schedules an explicit confirmation to restore the shipped executable filename before the UI starts.</summary>
public static class ExecutableNameNormalizationService
{
    /// <summary>
    /// Standard Win32 MessageBox return codes and style flags; any return other than IDYES or IDNO,
    /// such as Cancel or closing the dialog, is treated as cancel below.
    /// </summary>
    private const int IdYes = 6;
    private const int IdNo = 7;
    private const uint MbYesNoCancel = 0x00000003;
    private const uint MbIconQuestion = 0x00000020;
    private const uint MbIconError = 0x00000010;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
    public static bool HandleBeforeUi()
    {
        var processPath = Environment.ProcessPath;
        // With no usable process path nothing can be renamed, so this gives the same false result
        // as an already canonical name.
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath)) return false;
        var launchedFileName = Path.GetFileName(processPath);
        // The comparison ignores case, so a differently cased canonical name already counts as
        // normalized.
        if (string.Equals(launchedFileName, SelfUpdateService.CanonicalFileName, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var directory = Path.GetDirectoryName(processPath)
                ?? throw new InvalidOperationException("The executable directory could not be determined.");
            var target = Path.Combine(directory, SelfUpdateService.CanonicalFileName);
            var launchedHash = SelfUpdateService.Sha256File(processPath);
            bool force = false;
            // An existing canonical file with an identical hash falls through with force left
            // false; a differing one needs a decision first.
            if (File.Exists(target))
            {
                var targetHash = SelfUpdateService.Sha256File(target);
                if (!targetHash.Equals(launchedHash, StringComparison.OrdinalIgnoreCase))
                {
                    var targetVersionInfo = FileVersionInfo.GetVersionInfo(target);
                    // A differing file whose ProductName does not match is treated as foreign: an
                    // error is shown and true is returned with neither file touched.
                    if (!string.Equals(targetVersionInfo.ProductName?.Trim(), SelfUpdateService.ProductName, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBoxW(0,
                            $"Release Publisher was launched as:\n{launchedFileName}\n\n" +
                            $"But '{SelfUpdateService.CanonicalFileName}' already exists and does not identify as Release Publisher.\n\n" +
                            "Nothing was overwritten.",
                            "Release Publisher - Filename Collision",
                            MbIconError);
                        return true;
                    }
                    // Missing version strings are shown as unknown rather than failing.
                    var launchedVersion = FileVersionInfo.GetVersionInfo(processPath).ProductVersion?.Trim() ?? "unknown";
                    var installedVersion = targetVersionInfo.ProductVersion?.Trim() ?? "unknown";
                    var choice = MessageBoxW(0,
                        $"This copy was launched with a versioned or non-standard filename:\n\n{launchedFileName} ({launchedVersion})\n\n" +
                        $"A different '{SelfUpdateService.CanonicalFileName}' already exists ({installedVersion}).\n\n" +
                        "Yes = replace the installed copy with the one you just launched.\n" +
                        "No = keep and launch the existing installed copy.\n" +
                        "Cancel = exit without changing either file.",
                        "Release Publisher - Normalize Executable Name",
                        MbYesNoCancel | MbIconQuestion);
                    // No starts the existing canonical copy through the shell, in its own
                    // directory, and this process still returns true.
                    if (choice == IdNo)
                    {
                        Process.Start(new ProcessStartInfo(target) { WorkingDirectory = directory, UseShellExecute = true });
                        return true;
                    }
                    // Only Yes sets force, which allows the differing canonical copy to be
                    // replaced; everything else returns true with nothing changed.
                    if (choice != IdYes) return true;
                    force = true;
                }
            }
            // The precomputed hash is passed along, and absent or identical targets reach here
            // with force false.
            new SelfUpdateService().NormalizeRunningExecutable(processPath, target, launchedHash, force);
            AppLog.Write($"Executable filename normalization scheduled: '{launchedFileName}' -> '{SelfUpdateService.CanonicalFileName}'.");
            return true;
        }
        catch (Exception ex)
        {
            // Failures from hashing, version lookup, starting the other copy or normalization all
            // land here; the full exception text is logged, a message is shown, and true is still
            // returned.
            AppLog.Write("Executable filename normalization failed: " + ex);
            MessageBoxW(0,
                "Release Publisher was launched with a non-standard filename and could not normalize itself.\n\n" +
                ex.Message + "\n\nNo executable was overwritten.",
                "Release Publisher - Filename Normalization Failed",
                MbIconError);
            return true;
        }
    }
}
