/*
 * Copies the icon embedded in the running assembly into an Assets folder under AppPaths.Root and
 * returns that path. If the resource is missing or any step fails, it returns an Assets copy
 * beside the application's base directory, or null when that file is also absent. The embedded
 * bytes are compared with any existing file first, so the file is rewritten only when its contents
 * differ.
 */
using System;
using System.IO;
using System.Reflection;

namespace ReleasePublisher.Services;

/// <summary>
/// Materializes the embedded app .ico to disk so it can be read via file IO.
/// Returns the on-disk path, or null if no icon is available.
/// </summary>
public static class AppIconService
{
    private const string ResourceName = "AppIcon.ico";

    public static string? GetIconPath()
    {
        try
        {
            string assetDir = Path.Combine(AppPaths.Root, "Assets");
            Directory.CreateDirectory(assetDir);
            string outPath = Path.Combine(assetDir, ResourceName);

            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream is null)
                return ExistingBundledPath();

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();

            if (File.Exists(outPath))
            {
                try
                {
                    // A read error while comparing is ignored and falls through to rewriting the
                    // file.
                    if (File.ReadAllBytes(outPath).AsSpan().SequenceEqual(bytes))
                        return outPath;
                }
                catch { }
            }

            File.WriteAllBytes(outPath, bytes);
            return outPath;
        }
        catch
        {
            return ExistingBundledPath();
        }
    }

    private static string? ExistingBundledPath()
    {
        string fallback = Path.Combine(AppContext.BaseDirectory, "Assets", ResourceName);
        return File.Exists(fallback) ? fallback : null;
    }
}
