using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReleasePublisher.Services;

/// <summary>
/// Reads release notes that traveled alongside a built executable.
///
/// Lookup order (case-insensitive):
///
/// 1. RELEASE_NOTES.md / .txt next to the exe — the full body is used verbatim.
/// 2. CHANGELOG.md / .txt next to the exe — only the section that matches the
///    version being published (e.g. `# v2.1.0` or `## [2.1.0]`) is used.
///
/// Returns null if no useful notes are found; caller should treat that as
/// "silence" rather than "empty notes."
/// </summary>
public static class AdjacentReleaseNotesService
{
    /// <summary>
    /// Both casings are listed because File.Exists follows the file system's case rules; on a
    /// case-sensitive folder only these exact spellings are found. The first match that is
    /// non-empty wins.
    /// </summary>
    private static readonly string[] PreferredNames =
    {
        "RELEASE_NOTES.md",
        "RELEASE_NOTES.txt",
        "release_notes.md",
        "release_notes.txt",
    };

    private static readonly string[] ChangelogNames =
    {
        "CHANGELOG.md",
        "CHANGELOG.txt",
        "changelog.md",
        "changelog.txt",
    };

    public sealed record Result(string Notes, string SourcePath, bool FromVersionSection);

    /// <summary>
    /// Returns null when the folder is missing, no notes file has text, or the changelog has no
    /// section for this version. A RELEASE_NOTES file that exists and has text always beats any
    /// CHANGELOG.
    /// </summary>
    public static Result? FindForExecutable(string executablePath, string version)
    {
        string? folder = Path.GetDirectoryName(executablePath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;

        foreach (string name in PreferredNames)
        {
            string candidate = Path.Combine(folder, name);
            if (!File.Exists(candidate))
                continue;
            string text = ReadSafe(candidate);
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Line endings become CRLF before trimming, so the reported length and line count
            // match what is stored.
            var normalized = NormalizeMultilineText(text).Trim();
            AppLog.Write($"Loaded full adjacent release notes from '{candidate}' ({normalized.Length} chars, {CountLines(normalized)} lines).");

            return new Result(normalized, candidate, FromVersionSection: false);
        }

        foreach (string name in ChangelogNames)
        {
            string candidate = Path.Combine(folder, name);
            if (!File.Exists(candidate))
                continue;
            string text = ReadSafe(candidate);
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // A changelog with no heading for this version is skipped, and the next changelog name
            // is tried.
            string section = ExtractVersionSection(text, version);
            if (!string.IsNullOrWhiteSpace(section))
                return new Result(section.Trim(), candidate, FromVersionSection: true);
        }

        return null;
    }

    /// <summary>
    /// Read failures are logged and turned into an empty string, so a locked or unreadable file is
    /// treated as if it were absent.
    /// </summary>
    private static string ReadSafe(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Could not read adjacent release-notes file '{path}': {ex.Message}");
            return "";
        }
    }

    private static string NormalizeMultilineText(string text) =>
        text.ReplaceLineEndings("\r\n");

    /// <summary>
    /// Counts newline characters plus one: "a\r\nb" gives 2, and a trailing newline adds one more.
    /// </summary>
    private static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        int count = 1;
        foreach (char c in text)
        {
            if (c == '\n')
                count++;
        }

        return count;
    }

    /// <summary>
    /// Pulls the body of the heading that names this version.
    /// Accepts forms like:
    /// <list type="bullet">
    ///   <item><c>## [2.1.0] - 2026-01-01</c></item>
    ///   <item><c># v2.1.0</c></item>
    ///   <item><c>## 2.1.0</c></item>
    /// </list>
    /// </summary>
    internal static string ExtractVersionSection(string changelog, string version)
    {
        if (string.IsNullOrWhiteSpace(changelog) || string.IsNullOrWhiteSpace(version))
            return "";

        // Splitting only on '\n' after folding CRLF and lone CR means mixed line endings all split
        // the same way.
        var lines = changelog.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        string escaped = Regex.Escape(version.Trim());
        var headerRegex = new Regex(
            $@"^\s*#{{1,6}}\s*(?:\[)?(?:v)?{escaped}(?:\])?(?:\s|$)",
            RegexOptions.IgnoreCase);
        // Unlike headerRegex, this requires whitespace after the hashes, so "#tag" lines inside a
        // section do not end it.
        var anyHeader = new Regex(@"^\s*#{1,6}\s+");

        int start = -1;
        int level = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (headerRegex.IsMatch(lines[i]))
            {
                start = i;
                // Count leading # to know how deep this heading is
                level = lines[i].TakeWhile(c => c == '#').Count();
                // headerRegex allows leading whitespace, and TakeWhile then counts zero hashes.
                // That indented heading is treated as level 2.
                level = level == 0 ? 2 : level;
                break;
            }
        }
        if (start < 0)
            return "";

        int end = lines.Length;
        for (int i = start + 1; i < lines.Length; i++)
        {
            if (!anyHeader.IsMatch(lines[i]))
                continue;
            int hdrLevel = lines[i].TakeWhile(c => c == '#').Count();
            // The section ends at the next heading of the same or a shallower depth, so deeper
            // subheadings stay in the body. An indented heading counts zero hashes and never ends
            // the section.
            if (hdrLevel > 0 && hdrLevel <= level)
            {
                end = i;
                break;
            }
        }

        // The range excludes the heading line itself. If the heading is the last line, the range
        // is empty and "" is returned.
        return string.Join(Environment.NewLine, lines[(start + 1)..end]).Trim();
    }
}
