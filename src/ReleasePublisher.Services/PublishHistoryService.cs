/*
 * Records each publish attempt as one JSON object per line, appended to the history file, and
 * reads the newest lines back as entries. The snake_case keys written by Append are the ones
 * LoadRecent looks up, so renaming either side breaks reading. LoadRecent uses the registry only
 * to fill in product names for lines written without one.
 */
using ReleasePublisher.Models;
using System.Text.Json;

namespace ReleasePublisher.Services;
public sealed class PublishHistoryService
{
    public void Append(PublishCandidate candidate, PublishResult result)
    {
        AppPaths.Ensure();
        var entry = new
        {
            timestamp = DateTimeOffset.Now,
            program = candidate.Registration?.Id,
            product_name = candidate.Registration?.ProductName,
            version = candidate.Version?.ToString(),
            channel = candidate.Channel,
            local_file = candidate.Metadata.FilePath,
            sha256 = candidate.Metadata.Sha256,
            result = result.Kind.ToString(),
            remote_path = result.RemotePath,
            message = result.Message
        };
        // Appending one line per attempt means earlier entries are never rewritten.
        File.AppendAllText(AppPaths.HistoryFile, JsonSerializer.Serialize(entry) + Environment.NewLine);
    }

    public List<PublishHistoryEntry> LoadRecent(ProgramRegistryService registry, int maximum = 250)
    {
        if (!File.Exists(AppPaths.HistoryFile)) return [];
        var output = new List<PublishHistoryEntry>();
        // Takes at most the last maximum lines, and at least one even when maximum is zero or
        // negative, then reverses them so the newest comes first. Blank lines count toward the
        // window even though they are skipped.
        foreach (var line in File.ReadLines(AppPaths.HistoryFile).TakeLast(Math.Max(1, maximum)).Reverse())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var entry = new PublishHistoryEntry
                {
                    Timestamp = GetDate(root, "timestamp"),
                    ProgramId = GetString(root, "program"),
                    ProductName = GetString(root, "product_name"),
                    Version = GetString(root, "version"),
                    Channel = GetString(root, "channel"),
                    LocalFile = GetString(root, "local_file"),
                    Sha256 = GetString(root, "sha256"),
                    Result = GetString(root, "result"),
                    RemotePath = GetString(root, "remote_path"),
                    Message = GetString(root, "message")
                };
                // Older lines without a product name get one here: the legacy publisher id maps to
                // the publisher's name, other ids are looked up in the registry, and the raw id is
                // the final fallback.
                if (string.IsNullOrWhiteSpace(entry.ProductName))
                    entry.ProductName = entry.ProgramId.Equals("SYRETIAProgramPublisher", StringComparison.OrdinalIgnoreCase)
                        ? "Release Publisher"
                        : registry.FindById(entry.ProgramId)?.ProductName ?? entry.ProgramId;
                output.Add(entry);
            }
            catch (Exception ex) { AppLog.Write($"Could not parse a history line: {ex.Message}"); }
        }
        return output;
    }

    public void Clear()
    {
        if (File.Exists(AppPaths.HistoryFile)) File.Delete(AppPaths.HistoryFile);
    }

    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString() : "";
    private static DateTimeOffset GetDate(JsonElement root, string name) =>
        DateTimeOffset.TryParse(GetString(root, name), out var value) ? value : default;
}
