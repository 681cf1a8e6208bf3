/*
 * Checks a remote manifest for a newer release of the running program, then downloads and verifies
 * that release and hands replacement of the executable to a separate helper process.
 * GetAvailableAsync reads the beta or stable manifest, and Evaluate compares its version with
 * ReleaseNotesService.CurrentVersion. DownloadAndStageAsync checks the manifest fields, streams
 * the file into the updater directory, checks its SHA-256 and version info, and stores the release
 * notes. ApplyStagedUpdate and NormalizeRunningExecutable both go through ApplyReplacement, which
 * extracts the embedded helper and starts it with this process id. The pending release notes file
 * is the state shared by SavePendingReleaseNotes and ReadPendingReleaseNotes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ReleasePublisher.Models;

namespace ReleasePublisher.Services;

public sealed class SelfUpdateService
{
    /// <summary>
    /// These identity strings are compared case-insensitively against the manifest fields and
    /// against the downloaded file's version info.
    /// </summary>
    public const string ProgramId = "ReleasePublisher";
    public const string ProductName = "Release Publisher";
    public const string CanonicalFileName = "Release Publisher.exe";

    /// <summary>
    /// This is read on every access, so a changed environment variable applies to the next request;
    /// file names are appended directly, so the value must end with a slash.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("RELEASE_PUBLISHER_UPDATE_URL") ?? "https://files.updates.example/downloads/ProgramVersionsDB/ReleasePublisher/";
    /// <summary>
    /// Static, so every instance shares one client and its connection pool for both manifest and
    /// release downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Any value other than "Beta" in some casing maps to "Stable", including null and empty:
    /// "beta" gives "Beta", "Nightly" gives "Stable".
    /// </summary>
    public static string NormalizeChannel(string? channel) =>
        string.Equals(channel, "Beta", StringComparison.OrdinalIgnoreCase) ? "Beta" : "Stable";

    /// <summary>
    /// Returns null instead of throwing on a non-success status or on any exception, cancellation
    /// included, so callers treat null as "no update information".
    /// </summary>
    public async Task<UpdateManifest?> GetAvailableAsync(string updateChannel, CancellationToken cancellationToken = default)
    {
        var channel = NormalizeChannel(updateChannel);
        var manifestFile = channel == "Beta" ? "beta.json" : "stable.json";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + manifestFile);
            request.Headers.UserAgent.ParseAdd("Release-Publisher-Updater/" + ReleaseNotesService.CurrentVersion);
            // ResponseHeadersRead lets the status be checked before any of the body is read.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Write($"{channel} update manifest returned HTTP {(int)response.StatusCode}.");
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
        }
        catch (Exception ex)
        {
            AppLog.Write($"{channel} update manifest read failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Returns None when either version fails to parse, so an unparseable manifest never produces
    /// an offer.
    /// </summary>
    public UpdateDecision Evaluate(UpdateManifest manifest, string updateChannel)
    {
        var channel = NormalizeChannel(updateChannel);
        if (!SemanticVersion.TryParse(ReleaseNotesService.CurrentVersion, out var current) ||
            !SemanticVersion.TryParse(manifest.Version, out var available))
        {
            return UpdateDecision.None("The current or available version could not be interpreted as semantic versioning.");
        }

        // A prerelease build on the Stable channel is offered the stable release even when it is
        // older; the third argument is whether the available version sorts below the current one,
        // e.g. current 2.1.0-beta.3 and available 2.0.5 gives true.
        if (channel == "Stable" && current.IsPrerelease)
        {
            if (string.Equals(current.ToString(), available.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return UpdateDecision.None("Already on the selected stable release.");
            }

            return new UpdateDecision(true, true, available.CompareTo(current) < 0, "Return to Stable");
        }

        // Otherwise only a strictly newer version counts: available 1.4.0 over current 1.3.9 is
        // offered, while an equal or older version yields None.
        if (available.CompareTo(current) > 0)
        {
            return new UpdateDecision(true, false, false, "Update Available");
        }

        return UpdateDecision.None("No newer release is available on the selected channel.");
    }

    public async Task<string> DownloadAndStageAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // All manifest checks run before any file is created or deleted.
        if (!string.Equals(manifest.ProgramId, ProgramId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Update manifest is for '{manifest.ProgramId}', not '{ProgramId}'.");
        }

        if (!string.Equals(manifest.ProductName, ProductName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Update manifest product is '{manifest.ProductName}', not '{ProductName}'.");
        }

        // A SHA-256 digest is 32 bytes, so its hex form must be exactly 64 hex digits.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Update manifest SHA-256 is invalid.");
        }

        if (string.IsNullOrWhiteSpace(manifest.File))
        {
            throw new InvalidDataException("Update manifest does not contain a release filename.");
        }

        Directory.CreateDirectory(AppPaths.UpdaterDirectory);
        var staged = Path.Combine(AppPaths.UpdaterDirectory, "Release Publisher.update.download");
        // A leftover download from an earlier attempt is removed; a failed delete is ignored
        // because FileMode.Create below truncates the file anyway.
        try
        {
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
        }
        catch
        {
        }

        // Escaping keeps a file name with spaces or reserved characters as one path segment under
        // BaseUrl.
        var fileUrl = BaseUrl + Uri.EscapeDataString(manifest.File);
        using var request = new HttpRequestMessage(HttpMethod.Get, fileUrl);
        request.Headers.UserAgent.ParseAdd("Release-Publisher-Updater/" + ReleaseNotesService.CurrentVersion);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // The total falls back to the manifest size with a floor of 1; if Content-Length is
        // missing and SizeBytes is 0, total is 1 and the first chunk reports 1.0.
        var total = response.Content.Headers.ContentLength ?? Math.Max(1L, manifest.SizeBytes);
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[1024 * 1024];
            long received = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // Guards against a Content-Length header of 0, which would otherwise divide by
                // zero.
                if (total > 0)
                {
                    // Clamping keeps the fraction within 0 to 1 even when more bytes arrive than
                    // announced.
                    progress?.Report(Math.Clamp((double)received / total, 0, 1));
                }
            }
        }

        // The hash is taken after the using block has closed the output stream, so every written
        // byte is included.
        var hash = await Sha256Async(staged, cancellationToken);
        // Case-insensitive because Convert.ToHexString yields uppercase while the manifest may use
        // lowercase.
        if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                File.Delete(staged);
            }
            catch
            {
            }

            throw new InvalidDataException($"Downloaded update failed SHA-256 validation ({hash} != {manifest.Sha256}).");
        }

        // Release notes are saved only after the file passes both the hash and the identity
        // checks; the returned path is what ApplyStagedUpdate takes as its source.
        ValidateExecutableIdentity(staged, manifest.Version);
        SavePendingReleaseNotes(manifest.Version, manifest.ReleaseNotesMarkdown);
        progress?.Report(1);
        return staged;
    }

    /// <summary>
    /// The helper on disk is rewritten only when its SHA-256 differs from the embedded copy; any
    /// error while reading the existing file forces a rewrite.
    /// </summary>
    public string EnsureUpdateHelper()
    {
        Directory.CreateDirectory(AppPaths.UpdaterDirectory);
        var helperPath = Path.Combine(AppPaths.UpdaterDirectory, "ReleasePublisher.UpdateHelper.exe");
        using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReleasePublisher.UpdateHelper.exe")
                             ?? throw new InvalidOperationException("Embedded Release Publisher update helper was not found. Rebuild with build_release.bat.");
        using var memory = new MemoryStream();
        embedded.CopyTo(memory);
        var bytes = memory.ToArray();

        var shouldWrite = true;
        try
        {
            if (File.Exists(helperPath))
            {
                var existingHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(helperPath)));
                var embeddedHash = Convert.ToHexString(SHA256.HashData(bytes));
                shouldWrite = !existingHash.Equals(embeddedHash, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            shouldWrite = true;
        }

        if (shouldWrite)
        {
            // Writing to a ".new" file and then moving it over keeps a partly written file from
            // sitting at the helper path.
            var tempPath = helperPath + ".new";
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, helperPath, overwrite: true);
        }

        // Outside Windows the extracted helper only starts with its execute bit.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(helperPath, File.GetUnixFileMode(helperPath) | UnixFileMode.UserExecute);
        }

        // Hiding the helper is best effort; failures are ignored.
        try
        {
            File.SetAttributes(helperPath, File.GetAttributes(helperPath) | FileAttributes.Hidden);
        }
        catch
        {
        }

        return helperPath;
    }

    /// <summary>
    /// Target and restart are both the running executable, so the staged file replaces the current
    /// program in place.
    /// </summary>
    public void ApplyStagedUpdate(string stagedPath, string expectedSha256)
    {
        var currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
        {
            throw new InvalidOperationException("Release Publisher could not determine its running executable path.");
        }

        ApplyReplacement(stagedPath, currentPath, currentPath, expectedSha256, "replace", replaceExisting: true);
    }

    /// <summary>
    /// Here the running file is the source and the canonical path is both the target and the one to
    /// restart.
    /// </summary>
    public void NormalizeRunningExecutable(string currentPath, string canonicalPath, string expectedSha256, bool replaceExisting)
    {
        ApplyReplacement(currentPath, canonicalPath, canonicalPath, expectedSha256, "normalize", replaceExisting);
    }

    private void ApplyReplacement(string source, string target, string restart, string expectedSha256, string mode, bool replaceExisting)
    {
        var helper = EnsureUpdateHelper();
        // Paths go through Quote because they may contain spaces; the pid, hash and flag values
        // contain none and are passed bare.
        var args = string.Join(' ',
            "--mode", mode,
            "--wait-pid", Environment.ProcessId.ToString(),
            "--source", Quote(source),
            "--target", Quote(target),
            "--restart", Quote(restart),
            "--sha256", expectedSha256,
            "--replace-existing", replaceExisting ? "true" : "false",
            "--log", Quote(AppPaths.UpdateLogFile));

        var startInfo = new ProcessStartInfo(helper, args)
        {
            WorkingDirectory = AppPaths.UpdaterDirectory,
            UseShellExecute = true,
        };
        // Process.Start returns null when no new process was started; the helper is not waited on,
        // so this method returns as soon as it is launched.
        var proc = Process.Start(startInfo);
        if (proc == null)
        {
            throw new InvalidOperationException("Windows did not start the Release Publisher update helper.");
        }
    }

    /// <summary>
    /// Failures are only logged, so a problem writing notes does not fail an otherwise valid
    /// download.
    /// </summary>
    public static void SavePendingReleaseNotes(string version, string notes)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            // The property names "version" and "release_notes_markdown" must match the names
            // ReadPendingReleaseNotes looks up; null notes are stored as an empty string.
            var payload = new { version, release_notes_markdown = notes ?? "" };
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(AppPaths.PendingReleaseNotesFile, json);
        }
        catch (Exception ex)
        {
            AppLog.Write("Could not save pending update release notes: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON; a missing or null
    /// property becomes an empty string, and the file is left in place.
    /// </summary>
    public static (string Version, string Notes)? ReadPendingReleaseNotes()
    {
        try
        {
            if (!File.Exists(AppPaths.PendingReleaseNotesFile))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(AppPaths.PendingReleaseNotesFile));
            var root = document.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var notes = root.TryGetProperty("release_notes_markdown", out var n) ? n.GetString() ?? "" : "";
            return (version, notes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The synchronous counterpart of Sha256Async, also returning uppercase hex.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    private static void ValidateExecutableIdentity(string path, string expectedVersion)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        if (!string.Equals(info.ProductName?.Trim(), ProductName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Downloaded update ProductName is '{info.ProductName}', expected '{ProductName}'.");
        }

        var productVersion = info.ProductVersion?.Trim() ?? "";
        // A prefix match, so expected "2.3.0" accepts a ProductVersion of "2.3.0+abc123" carrying
        // extra build text; both values are trimmed before comparing.
        if (!productVersion.StartsWith(expectedVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Downloaded update ProductVersion is '{productVersion}', expected '{expectedVersion}'.");
        }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Wraps the value in double quotes and puts a backslash before each embedded quote, so C:\My
    /// Apps\a.exe becomes "C:\My Apps\a.exe".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
