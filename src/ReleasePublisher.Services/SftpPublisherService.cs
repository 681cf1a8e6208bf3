/*
 * Publishes a release file to an SFTP server under a fixed remote name, with a JSON sidecar in a
 * .vmvmeta folder beside it. Every connection checks the server's host key against keys pinned per
 * host and port, and takes its password from the credential store. An upload goes to a .uploading
 * temp name and is hashed on the server. Only when that hash matches the local SHA-256 is the
 * sidecar written and the temp file renamed into place. An existing final file with the same hash
 * is reported as already published; one with a different hash is a version collision.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Renci.SshNet;
using ReleasePublisher.Models;

namespace ReleasePublisher.Services;

public sealed class SftpPublisherService
{
    /// <summary>
    /// Snake-case naming, so ProgramId is written as program_id in the sidecar JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private CredentialManagerService _credentials;

    public SftpPublisherService(CredentialManagerService credentials)
    {
        _credentials = credentials;
    }

    public async Task TestConnectionAsync(PublisherSettings settings)
    {
        await Task.Run(() =>
        {
            var password = RequirePassword(settings);
            using var client = new SftpClient(settings.SftpHost, settings.SftpPort, settings.SftpUsername, password);
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
            TrustKnownHostKey(client, settings);
            client.Connect();
            client.Disconnect();
        });
    }

    public async Task<PublishResult> PublishAsync(
        PublishCandidate candidate,
        PublisherSettings settings,
        string releaseNotesMarkdown = "",
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Registration and Version are dereferenced with ! in the sidecar builder, so they are
        // checked here before any connection is made.
        if (!candidate.CanPublish || candidate.Registration is null || candidate.Version is null)
        {
            return new PublishResult(
                PublishResultKind.Failed,
                "Candidate is not valid for publishing.");
        }

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var password = RequirePassword(settings);
            var remoteDirectory = NormalizeRemoteDirectory(candidate.Registration.RemoteDirectory);
            var finalPath = $"{remoteDirectory}/{candidate.GeneratedFilename}";
            var tempPath = $"{finalPath}.uploading";
            var metadataDirectory = $"{remoteDirectory}/.vmvmeta";
            var metadataPath = $"{metadataDirectory}/{candidate.GeneratedFilename}.json";
            var metadataTempPath = $"{metadataPath}.uploading";
            using var sftp = new SftpClient(settings.SftpHost, settings.SftpPort, settings.SftpUsername, password);
            sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
            TrustKnownHostKey(sftp, settings);
            sftp.Connect();
            EnsureDirectory(sftp, remoteDirectory);
            EnsureDirectory(sftp, metadataDirectory);

            // The final name is never overwritten. An identical file only gets its sidecar
            // refreshed, and a different one stops the publish.
            if (sftp.Exists(finalPath))
            {
                var remoteSha = ComputeRemoteSha256(sftp, settings, password, finalPath);
                if (string.Equals(
                    remoteSha,
                    candidate.Metadata.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    UploadMetadataSidecar(
                        sftp, candidate, releaseNotesMarkdown, metadataTempPath, metadataPath);
                    return new PublishResult(
                        PublishResultKind.AlreadyPublished,
                        $"{candidate.GeneratedFilename} is already published and is byte-for-byte identical. Release metadata was refreshed.",
                        finalPath);
                }

                return new PublishResult(
                    PublishResultKind.VersionCollision,
                    $"VERSION COLLISION: {candidate.GeneratedFilename} already exists but has a different SHA-256. Increase the program version.",
                    finalPath);
            }

            // Leftovers from an interrupted earlier run are removed, so the new upload starts from
            // fresh temp files.
            if (sftp.Exists(tempPath))
                sftp.DeleteFile(tempPath);
            if (sftp.Exists(metadataTempPath))
                sftp.DeleteFile(metadataTempPath);

            using var source = new FileStream(
                candidate.Metadata.FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan);
            // Floored at 1 so an empty file doesn't divide by zero; with 50 MB of 200 MB uploaded,
            // the report is 0.25.
            var total = Math.Max(1L, source.Length);
            sftp.UploadFile(source, tempPath, uploaded =>
                progress?.Report(Math.Clamp((double)uploaded / total, 0, 1)));
            // Inside the task, cancellation is checked only before connecting and after the whole
            // upload, not during the transfer.
            cancellationToken.ThrowIfCancellationRequested();

            // Hashing the temp copy on the server catches a corrupted or truncated transfer before
            // anything takes the final name.
            var uploadedSha = ComputeRemoteSha256(sftp, settings, password, tempPath);
            if (!string.Equals(uploadedSha, candidate.Metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A cleanup failure is ignored, so the validation failure is still the result
                // returned.
                try { sftp.DeleteFile(tempPath); }
                catch { }
                return new PublishResult(
                    PublishResultKind.Failed,
                    "Remote SHA-256 validation failed. The temporary upload was removed.");
            }

            // The sidecar is placed before the rename, so by the time the release file appears
            // under its final name its metadata already exists.
            UploadMetadataSidecar(
                sftp, candidate, releaseNotesMarkdown, metadataTempPath, metadataPath);
            sftp.RenameFile(tempPath, finalPath);
            progress?.Report(1);
            return new PublishResult(
                PublishResultKind.Uploaded,
                $"Published {candidate.GeneratedFilename} successfully.",
                finalPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the sidecar by uploading to a temp path, then deleting any old final file so the
    /// rename has no existing target.
    /// </summary>
    private static void UploadMetadataSidecar(
        SftpClient sftp,
        PublishCandidate candidate,
        string releaseNotesMarkdown,
        string tempPath,
        string finalPath)
    {
        // The channel is lower-cased and the notes trimmed; a null notes string becomes empty.
        var metadata = new ReleaseMetadata
        {
            ProgramId = candidate.Registration!.Id,
            ProductName = candidate.Registration.ProductName,
            Version = candidate.Version!.ToString(),
            Channel = candidate.Channel.ToLowerInvariant(),
            File = candidate.GeneratedFilename,
            SizeBytes = candidate.Metadata.SizeBytes,
            Sha256 = candidate.Metadata.Sha256,
            PublishedAtUtc = DateTimeOffset.UtcNow,
            ReleaseNotesMarkdown = (releaseNotesMarkdown ?? "").Trim(),
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(metadata, JsonOptions);
        if (sftp.Exists(tempPath))
            sftp.DeleteFile(tempPath);
        using (var stream = new MemoryStream(bytes, writable: false))
            sftp.UploadFile(stream, tempPath, true);
        if (sftp.Exists(finalPath))
            sftp.DeleteFile(finalPath);
        sftp.RenameFile(tempPath, finalPath);
    }

    private string RequirePassword(PublisherSettings settings)
    {
        // Host and username are checked before the credential lookup, which is keyed by host, port
        // and username. A missing password throws rather than connecting without one.
        if (string.IsNullOrWhiteSpace(settings.SftpHost) || string.IsNullOrWhiteSpace(settings.SftpUsername))
            throw new InvalidOperationException("Configure the SFTP host and username first.");
        return _credentials.ReadPassword(settings.SftpHost, settings.SftpPort, settings.SftpUsername)
            ?? throw new InvalidOperationException("No SFTP password is stored in Windows Credential Manager.");
    }

    /// <summary>
    /// The first host key seen for a host and port is kept in known-hosts.json and trusted; a
    /// different key later is refused, so the connection fails before the password is sent.
    /// </summary>
    private static void TrustKnownHostKey(BaseClient client, PublisherSettings settings)
    {
        client.HostKeyReceived += (_, e) =>
        {
            // The file is reread on each handshake, so a pin saved by the SFTP connection is seen
            // by the SSH connection opened for hashing.
            var knownHosts = JsonStore.LoadOrDefault(AppPaths.KnownHostsFile, () => new Dictionary<string, string>());
            // The key is the trimmed, lower-cased host plus port, so Files.Local and 2222 become
            // files.local:2222, and each port is pinned separately.
            var host = $"{settings.SftpHost.Trim().ToLowerInvariant()}:{settings.SftpPort}";
            var fingerprint = "SHA256:" + e.FingerPrintSHA256;
            if (knownHosts.TryGetValue(host, out var known))
            {
                e.CanTrust = known == fingerprint;
                return;
            }
            // A first-seen key is saved, and the event's trust flag is left as it was.
            knownHosts[host] = fingerprint;
            JsonStore.SaveAtomic(AppPaths.KnownHostsFile, knownHosts);
        };
    }

    /// <summary>
    /// Backslashes become slashes and trailing slashes are dropped, so "\srv\rel\" gives /srv/rel.
    /// A bare / trims to empty and is rejected like a relative path.
    /// </summary>
    private static string NormalizeRemoteDirectory(string path)
    {
        var normalized = (path ?? "").Trim().Replace('\\', '/').TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized) || !normalized.StartsWith('/'))
            throw new InvalidOperationException("Remote directory must be an absolute Unix path beginning with '/'.");
        return normalized;
    }

    /// <summary>
    /// Creates each missing ancestor in turn: /srv/rel checks /srv, then /srv/rel.
    /// </summary>
    private static void EnsureDirectory(SftpClient client, string path)
    {
        var current = "";
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + segment;
            if (!client.Exists(current))
                client.CreateDirectory(current);
        }
    }

    // Prefer the remote sha256sum utility because it avoids streaming multi-GB objects back through SFTP reads.
    private static string ComputeRemoteSha256(
        SftpClient sftp,
        PublisherSettings settings,
        string password,
        string path)
    {
        try
        {
            using var ssh = new SshClient(settings.SftpHost, settings.SftpPort, settings.SftpUsername, password);
            ssh.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
            TrustKnownHostKey(ssh, settings);
            ssh.Connect();
            // A second, SSH session to the same host with the same credentials runs sha256sum. The
            // path is single-quoted so that spaces or shell characters reach the command
            // literally.
            using var command = ssh.CreateCommand("sha256sum -- " + QuotePosix(path));
            var output = command.Execute();
            if (command.ExitStatus == 0)
            {
                // sha256sum prints the hash, then the file name. The first whitespace-separated
                // token must be 64 hex digits, or the code falls through to SFTP hashing, as it
                // also does on a nonzero exit or any exception.
                var hash = output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault();
                if (hash?.Length == 64 && hash.All(Uri.IsHexDigit))
                    return hash.ToUpperInvariant();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"Remote sha256sum unavailable; falling back to SFTP hashing: {ex.Message}");
        }

        // The fallback streams the whole remote file through SFTP. Convert.ToHexString yields
        // upper case, matching the sha256sum branch.
        using var remote = sftp.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(remote));
    }

    private static string QuotePosix(string value)
    {
        // Each ' becomes '"'"' (close the quote, add a quoted quote, reopen), so it's becomes
        // 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'") + "'";
    }
}
