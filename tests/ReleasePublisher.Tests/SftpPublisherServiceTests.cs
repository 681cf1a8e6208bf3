using System.Reflection;
using System.Text.Json;
using ReleasePublisher.Models;
using ReleasePublisher.Services;
using Renci.SshNet;
using Xunit;

namespace ReleasePublisher.Tests;

/// <summary>Runs against the OpenSSH server on 127.0.0.1 that tests/run.sh starts.</summary>
public class SftpPublisherServiceTests
{
    /// <summary>
    /// Every server detail comes from the environment, so running outside tests/run.sh fails at
    /// once and names the missing variable.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh.");

    /// <summary>
    /// This is read once for the class, so one missing variable makes every test here fail.
    /// </summary>
    private static readonly PublisherSettings Settings = new()
    {
        SftpHost = Setting("RP_SFTP_HOST"), SftpPort = int.Parse(Setting("RP_SFTP_PORT")), SftpUsername = Setting("RP_SFTP_USER"),
    };

    private static readonly CredentialManagerService Credentials = new();

    /// <summary>
    /// This connects with the password from the environment, not the stored one, so what it reads
    /// back does not depend on what the publisher saved.
    /// </summary>
    private static SftpClient Connect()
    {
        var client = new SftpClient(Settings.SftpHost, Settings.SftpPort, Settings.SftpUsername, Setting("RP_SFTP_PASSWORD"));
        client.Connect();
        return client;
    }

    [Fact]
    public async Task PublishesThenRecognisesTheSameBuildAndRefusesOtherBytesUnderItsVersion()
    {
        // The publisher reads its password from the credential store.
        // ConnectionTestUsesTheStoredPassword can leave a wrong one there, so the real one is
        // saved again here.
        Credentials.SavePassword(Settings.SftpHost, Settings.SftpPort, Settings.SftpUsername, Setting("RP_SFTP_PASSWORD"));
        // A new directory per run keeps uploads from earlier runs from turning the first publish
        // into AlreadyPublished or VersionCollision.
        var remote = $"{Setting("RP_SFTP_ROOT")}/releases/{Guid.NewGuid():N}";
        var registry = ProgramRegistryServiceTests.FreshRegistry();
        // Even with the trailing slash, finalPath below has a single slash, so the publisher must
        // join the two without doubling it.
        registry.FindById("ReleasePublisher")!.RemoteDirectory = remote + "/";
        var folder = TestSupport.NewFolder();
        var metadata = await new ExecutableInspectionService().InspectAsync(TestSupport.CopyServicesAsExe(folder));
        var candidate = new CandidateService(registry).Build(metadata);
        var publisher = new SftpPublisherService(Credentials);
        var history = new PublishHistoryService();

        var uploaded = await publisher.PublishAsync(candidate, Settings, "First notes");
        history.Append(candidate, uploaded);

        var finalPath = $"{remote}/{candidate.GeneratedFilename}";
        Assert.Equal((PublishResultKind.Uploaded, finalPath), (uploaded.Kind, uploaded.RemotePath));
        Assert.Equal(PublishResultKind.Uploaded.ToString(), history.LoadRecent(registry)[0].Result);
        using (var sftp = Connect())
        {
            var copy = Path.Combine(folder, "remote.exe");
            using (var output = File.Create(copy)) sftp.DownloadFile(finalPath, output);
            // The downloaded copy hashes like the local build, so the upload arrived intact.
            Assert.Equal(metadata.Sha256, SelfUpdateService.Sha256File(copy));
            using var sidecar = JsonDocument.Parse(sftp.ReadAllText($"{remote}/.vmvmeta/{candidate.GeneratedFilename}.json"));
            var root = sidecar.RootElement;
            Assert.Equal(("ReleasePublisher", "Release Publisher", ReleaseNotesService.CurrentVersion, "stable", candidate.GeneratedFilename),
                (root.GetProperty("program_id").GetString(), root.GetProperty("product_name").GetString(), root.GetProperty("version").GetString(),
                 root.GetProperty("channel").GetString(), root.GetProperty("file").GetString()));
            Assert.Equal((metadata.SizeBytes, metadata.Sha256, "First notes"),
                (root.GetProperty("size_bytes").GetInt64(), root.GetProperty("sha256").GetString(), root.GetProperty("release_notes_markdown").GetString()));
            Assert.True(root.TryGetProperty("published_at_utc", out _));
            // No file ending in .uploading may be left in either folder once publishing returns.
            Assert.DoesNotContain(sftp.ListDirectory(remote).Concat(sftp.ListDirectory(remote + "/.vmvmeta")), x => x.Name.EndsWith(".uploading"));
        }

        // The same bytes published again count as already published, yet the new notes still reach
        // the sidecar, as checked further down.
        var again = await publisher.PublishAsync(candidate, Settings, "Edited notes");
        Assert.Equal((PublishResultKind.AlreadyPublished, finalPath), (again.Kind, again.RemotePath));

        var other = Path.Combine(folder, "other.exe");
        File.WriteAllText(other, "other bytes");
        // The version and product are kept, so the generated filename is the same. SizeBytes is 11
        // because "other bytes" is 11 ASCII characters.
        var otherMetadata = metadata with { FilePath = other, SizeBytes = 11, Sha256 = SelfUpdateService.Sha256File(other) };
        var collision = await publisher.PublishAsync(new CandidateService(registry).Build(otherMetadata), Settings);
        Assert.Equal((PublishResultKind.VersionCollision, finalPath), (collision.Kind, collision.RemotePath));

        using (var sftp = Connect())
        {
            Assert.Contains("Edited notes", sftp.ReadAllText($"{remote}/.vmvmeta/{candidate.GeneratedFilename}.json"));
            // The collision left the first upload in place, so the remote size is still the
            // original build's.
            Assert.Equal(metadata.SizeBytes, sftp.GetAttributes(finalPath).Size);
        }
    }

    [Fact]
    public async Task ACandidateThatCannotPublishFails()
    {
        // With productName "Another Tool" the candidate is refused before anything is uploaded,
        // and RemotePath stays empty.
        var candidate = new CandidateService(ProgramRegistryServiceTests.FreshRegistry()).Build(ProgramRegistryServiceTests.Metadata(productName: "Another Tool"));

        var result = await new SftpPublisherService(Credentials).PublishAsync(candidate, Settings);

        Assert.Equal((PublishResultKind.Failed, "Candidate is not valid for publishing.", ""), (result.Kind, result.Message, result.RemotePath));
    }

    [Fact]
    public async Task ConnectionTestUsesTheStoredPassword()
    {
        var publisher = new SftpPublisherService(Credentials);
        // A wrong stored password must fail authentication, which proves the stored password is
        // used rather than the environment one.
        Credentials.SavePassword(Settings.SftpHost, Settings.SftpPort, Settings.SftpUsername, "not the password");
        await Assert.ThrowsAsync<Renci.SshNet.Common.SshAuthenticationException>(() => publisher.TestConnectionAsync(Settings));

        Credentials.SavePassword(Settings.SftpHost, Settings.SftpPort, Settings.SftpUsername, Setting("RP_SFTP_PASSWORD"));
        await publisher.TestConnectionAsync(Settings);

        // The server's key is remembered at first connection; another key under that host is refused.
        var knownHosts = File.ReadAllText(AppPaths.KnownHostsFile);
        // The known-hosts file is a JSON map from "host:port" to a key fingerprint.
        var changed = JsonSerializer.Deserialize<Dictionary<string, string>>(knownHosts)!;
        changed[$"{Settings.SftpHost}:{Settings.SftpPort}"] = "SHA256:a key this server does not have";
        File.WriteAllText(AppPaths.KnownHostsFile, JsonSerializer.Serialize(changed));
        var impostor = await Assert.ThrowsAsync<Renci.SshNet.Common.SshConnectionException>(() => publisher.TestConnectionAsync(Settings));
        Assert.Equal("Host key could not be verified.", impostor.Message);
        // The real entry is put back so later connections in this run still verify.
        File.WriteAllText(AppPaths.KnownHostsFile, knownHosts);

        // A missing host is reported before any credential lookup.
        var noHost = await Assert.ThrowsAsync<InvalidOperationException>(() => publisher.TestConnectionAsync(new PublisherSettings { SftpUsername = "me" }));
        Assert.Equal("Configure the SFTP host and username first.", noHost.Message);
        // The fresh username is sure to have no stored password.
        var noPassword = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            publisher.TestConnectionAsync(new PublisherSettings { SftpHost = Settings.SftpHost, SftpUsername = "nobody-" + Guid.NewGuid() }));
        Assert.Equal("No SFTP password is stored in Windows Credential Manager.", noPassword.Message);
    }

    [Fact]
    public void PasswordsAreStoredAndTheLegacyTargetIsReadAndCopied()
    {
        var host = Guid.NewGuid() + ".example";
        Credentials.SavePassword(host, 22, "me", "first");
        Credentials.SavePassword(host, 22, "me", "second ü");
        // Lookup ignores surrounding spaces and the host's letter case, and the later save
        // replaced the earlier one.
        Assert.Equal("second ü", Credentials.ReadPassword(" " + host.ToUpperInvariant(), 22, "me"));
        // The port is part of the credential target, so another port finds nothing.
        Assert.Null(Credentials.ReadPassword(host, 2222, "me"));

        // These private helpers read and write raw targets, which lets the test lay down a legacy
        // entry directly.
        var write = typeof(CredentialManagerService).GetMethod("WritePassword", BindingFlags.NonPublic | BindingFlags.Static)!;
        var read = typeof(CredentialManagerService).GetMethod("ReadPasswordTarget", BindingFlags.NonPublic | BindingFlags.Static)!;
        write.Invoke(null, [$"SYRETIAProductions.ProgramPublisher.SFTP:{host}:23:me", "me", "legacy"]);
        // Before the public read, nothing exists under the current target.
        Assert.Null(read.Invoke(null, [$"ReleasePublisher.SFTP:{host}:23:me"]));

        Assert.Equal("legacy", Credentials.ReadPassword(host, 23, "me"));
        // Reading through the legacy target also copied the password under the current one.
        Assert.Equal("legacy", read.Invoke(null, [$"ReleasePublisher.SFTP:{host}:23:me"]));
    }
}
