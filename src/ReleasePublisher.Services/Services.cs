/*
 * Two file helpers: a streaming SHA-256 hasher, and a JSON store that loads with a fallback and
 * saves through a temporary file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ReleasePublisher.Services;

public static class HashService
{
    public static async Task<string> Sha256Async(string path, CancellationToken cancellationToken = default)
    {
        // Opens the file read-only while letting other readers share it, using a 1 MiB buffer and
        // a sequential-scan hint for large files.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        // Returns uppercase hexadecimal: 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash);
    }
}

public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public static T LoadOrDefault<T>(string path, Func<T> factory)
    {
        // A missing file, JSON that deserializes to null, or any read or parse error all yield
        // factory(); errors are logged, not thrown.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? factory(); }
        catch (Exception ex) { AppLog.Write($"Failed to load {path}: {ex.Message}"); }
        return factory();
    }
    public static void SaveAtomic<T>(string path, T value)
    {
        AppPaths.Ensure();
        // Writing to a sibling .tmp file and then moving it over the target means an interrupted
        // write never leaves a truncated file at path.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
