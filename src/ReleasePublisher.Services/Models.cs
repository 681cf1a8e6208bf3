using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ReleasePublisher.Models;

public sealed record ExecutableMetadata(
    string FilePath,
    string FileName,
    long SizeBytes,
    string ProductName,
    string InternalName,
    string ProductVersion,
    string FileVersion,
    string CompanyName,
    string OriginalFilename,
    string FileDescription,
    string Sha256);

/// <summary>
/// Identity and version are fixed when built. GeneratedFilename, CanPublish and ValidationMessage
/// are settable because validation fills them in afterwards.
/// </summary>
public sealed class PublishCandidate
{
    public required ExecutableMetadata Metadata { get; init; }
    public ProgramRegistration? Registration { get; init; }
    public SemanticVersion? Version { get; init; }
    public string Channel { get; init; } = "Unknown";
    public bool UsesLegacyFallback { get; init; }
    public string DetectionSummary { get; init; } = "";
    public string GeneratedFilename { get; set; } = "";
    public bool CanPublish { get; set; }
    public string ValidationMessage { get; set; } = "";
}

public sealed class ProgramRegistration
{
    public string Id { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string FilenamePrefix { get; set; } = "";
    public string FilenameTemplate { get; set; } = "";
    public string PublicVersionUrl { get; set; } = "";
    public string RemoteDirectory { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public List<string> InternalNameAliases { get; set; } = [];
    public List<string> ProductNameAliases { get; set; } = [];
}

/// <summary>
/// major.minor.patch with an optional prerelease; a leading v/V is allowed and "+build" metadata
/// is dropped. Inside free text the patch may be missing ("V1.2" is 1.2.0).
/// </summary>
public sealed record SemanticVersion(int Major, int Minor, int Patch, string Prerelease = "") : IComparable<SemanticVersion>
{
    /// <summary>
    /// Each number is limited to 9 digits, so int.Parse cannot overflow (999,999,999 fits in an
    /// int). Build metadata after "+" is matched but not captured.
    /// </summary>
    private const string Token = @"[vV]?(\d{1,9})\.(\d{1,9})(?:\.(\d{1,9}))?(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?";
    private static readonly Regex Exact = new($"^{Token}$");
    private static readonly Regex InText = new($@"(?<![0-9A-Za-z.]){Token}(?![0-9A-Za-z.])");

    public bool IsPrerelease => Prerelease.Length > 0;
    public string Channel => IsPrerelease ? "Beta" : "Stable";

    public static bool TryParse(string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        var match = Exact.Match(text?.Trim() ?? "");
        // Token makes the patch optional, but TryParse rejects a value without one: "3.1" fails.
        version = match.Success && match.Groups[3].Success ? From(match) : null;
        return version is not null;
    }

    public static bool TryExtractFromText(string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        var match = InText.Match(text ?? "");
        version = match.Success ? From(match) : null;
        return version is not null;
    }

    /// <summary>
    /// Every token in the text is removed, not only the first.
    /// </summary>
    public static string RemoveVersionToken(string? text) => InText.Replace(text ?? "", "").Trim();

    private static SemanticVersion From(Match match) => new(
        int.Parse(match.Groups[1].Value),
        int.Parse(match.Groups[2].Value),
        match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0,
        match.Groups[4].Value);

    /// <summary>
    /// Semantic-version precedence: a release ranks above its prereleases; prerelease identifiers
    /// compare numerically when both are numbers, numbers rank below words, and more identifiers
    /// rank higher when all before them are equal.
    /// </summary>
    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        int result = Major != other.Major ? Major.CompareTo(other.Major)
            : Minor != other.Minor ? Minor.CompareTo(other.Minor)
            : Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        // When at least one side is a release, the release ranks higher, and two releases compare
        // equal. Example: 1.0.0 ranks above 1.0.0-rc.1.
        if (!IsPrerelease || !other.IsPrerelease) return other.IsPrerelease.CompareTo(IsPrerelease);

        var left = Prerelease.Split('.');
        var right = other.Prerelease.Split('.');
        for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            result = CompareIdentifier(left[i], right[i]);
            if (result != 0) return Math.Sign(result);
        }
        // With all shared identifiers equal, the longer one ranks higher: "1.0.0-beta" ranks below
        // "1.0.0-beta.1".
        return left.Length.CompareTo(right.Length);
    }

    private static int CompareIdentifier(string left, string right) =>
        (left.All(char.IsAsciiDigit), right.All(char.IsAsciiDigit)) switch
        {
            (true, true) => BigInteger.Parse(left).CompareTo(BigInteger.Parse(right)),
            (true, false) => -1,
            (false, true) => 1,
            _ => string.CompareOrdinal(left, right),
        };

    /// <summary>
    /// Build metadata is not reproduced: "v1.2.3+abc" prints as "1.2.3".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (IsPrerelease ? "-" + Prerelease : "");
}

public enum PublishResultKind { Uploaded, AlreadyPublished, VersionCollision, Failed }

public sealed record PublishResult(PublishResultKind Kind, string Message, string RemotePath = "");

public sealed class PublisherSettings
{
    public string SftpHost { get; set; } = "";
    /// <summary>
    /// 22 is the standard SSH port, which SFTP uses.
    /// </summary>
    public int SftpPort { get; set; } = 22;
    public string SftpUsername { get; set; } = "";
    public string UpdateChannel { get; set; } = "Stable";
}

/// <summary>The release record written beside each published file (snake_case JSON).</summary>
public sealed class ReleaseMetadata
{
    public string ProgramId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public string File { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTimeOffset PublishedAtUtc { get; set; }
    public string ReleaseNotesMarkdown { get; set; } = "";
}

/// <summary>A channel manifest (stable.json / beta.json): the release record under its JSON names.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("program_id")] public string ProgramId { get; set; } = "";
    [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("release_notes_markdown")] public string ReleaseNotesMarkdown { get; set; } = "";
}

public sealed class PublishHistoryEntry
{
    public DateTimeOffset Timestamp { get; set; }
    public string ProgramId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public string LocalFile { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Result { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public string Message { get; set; } = "";
}
