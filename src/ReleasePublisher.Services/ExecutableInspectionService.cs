/*
 * Gathers an executable's version-resource fields, size, full path and SHA-256 hash into
 * ExecutableMetadata. Every text field is trimmed and a null becomes an empty string, so callers
 * test only for blank values. Only existence and a .exe extension are checked up front, and the
 * hash, computed last, can be cancelled through the token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ReleasePublisher.Models;

namespace ReleasePublisher.Services;

public sealed class ExecutableInspectionService
{
    public async Task<ExecutableMetadata> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The selected executable no longer exists.", path);
        // The extension comparison ignores case, so .EXE is accepted; file contents are not
        // checked here.
        if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Release Publisher accepts Windows .exe files only.");

        FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
        var info = new FileInfo(path);
        string hash = await HashService.Sha256Async(path, cancellationToken);

        return new ExecutableMetadata(
            FilePath: info.FullName,
            FileName: info.Name,
            SizeBytes: info.Length,
            ProductName: version.ProductName?.Trim() ?? "",
            InternalName: NormalizeInternalName(version.InternalName),
            ProductVersion: version.ProductVersion?.Trim() ?? "",
            FileVersion: version.FileVersion?.Trim() ?? "",
            CompanyName: version.CompanyName?.Trim() ?? "",
            OriginalFilename: version.OriginalFilename?.Trim() ?? "",
            FileDescription: version.FileDescription?.Trim() ?? "",
            Sha256: hash);
    }

    /// <summary>
    /// Keeps only the file name without extension, so Tool.exe is stored as Tool, and a blank value
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeInternalName(string? value)
    {
        string trimmed = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(trimmed))
            return "";
        return Path.GetFileNameWithoutExtension(trimmed);
    }
}
