/*
 * Appends timestamped lines to the shared log file, with one lock serializing writers within this
 * process.
 */
using System;
using System.IO;

namespace ReleasePublisher.Services;

public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        AppPaths.Ensure();
        lock (Gate)
        {
            File.AppendAllText(AppPaths.LogFile, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
    }
}
