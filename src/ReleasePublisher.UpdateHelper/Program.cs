/*
 * Runs as a separate process that moves a verified executable into a target path once a given
 * process has exited, then launches a restart path. Main parses "--key value" arguments, waits for
 * the process id, checks the source file's SHA-256 against the expected hex, and then runs
 * Normalize or Replace. Replace keeps the old target as a ".rollback" copy and puts it back if the
 * new program fails to start or exits within four seconds. Any exception is written to a fallback
 * log and gives exit code 1.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace ReleasePublisherUpdateHelper;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var map = Parse(args);
            // Any mode other than "normalize", in any letter case, takes the Replace path.
            var mode = map.GetValueOrDefault("mode") ?? "replace";
            var waitPid = int.Parse(Require(map, "wait-pid"));
            var source = Require(map, "source");
            var target = Require(map, "target");
            var restart = Require(map, "restart");
            var expectedHash = Require(map, "sha256");
            // A bare "--replace-existing" flag also enables this, because Parse stores "true" for
            // a key with no value.
            var replaceExisting = string.Equals(map.GetValueOrDefault("replace-existing"), "true", StringComparison.OrdinalIgnoreCase);
            var log = map.GetValueOrDefault("log") ?? Path.Combine(Path.GetTempPath(), "ReleasePublisher.UpdateHelper.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // Write errors are swallowed, so a bad log path never stops the update itself.
            void Log(string message)
            {
                try { File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}"); } catch { }
            }

            Log($"Helper starting. mode={mode} waitPid={waitPid} source={source} target={target}");
            // Continues after two minutes even if the process is still running, and continues at
            // once if the id is unknown.
            WaitForProcess(waitPid);
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("Replacement source was not found.", source);
            }

            var actualHash = Sha256(source);
            // Convert.ToHexString yields uppercase, so the comparison ignores case to accept
            // lowercase expected hashes.
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"SHA-256 mismatch: {actualHash} != {expectedHash}");
            }

            if (string.Equals(mode, "normalize", StringComparison.OrdinalIgnoreCase))
            {
                Normalize(source, target, restart, replaceExisting, Log);
            }
            else
            {
                Replace(source, target, restart, Log);
            }
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // This log does not depend on --log, because the failure may happen before that
                // argument was read.
                var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Release Publisher");
                Directory.CreateDirectory(fallback);
                File.AppendAllText(Path.Combine(fallback, "self-update.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FATAL {ex}{Environment.NewLine}");
            }
            catch { }
            return 1;
        }
    }

    private static void Normalize(string source, string target, string restart, bool replaceExisting, Action<string> log)
    {
        if (File.Exists(target))
        {
            // With identical hashes the versioned copy is deleted and the restart path started,
            // leaving the target untouched.
            var sourceHash = Sha256(source);
            var targetHash = Sha256(target);
            if (sourceHash.Equals(targetHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(source);
                log("Canonical executable already contained the same build; removed duplicate versioned copy.");
                Start(restart);
                return;
            }
            if (!replaceExisting)
            {
                throw new IOException("A different canonical executable already exists and replacement was not authorized.");
            }
        }

        // Passing true makes a failed attempt move the new file back to source instead of deleting
        // it.
        Replace(source, target, restart, log, restoreSourceOnFailure: true);
    }

    private static void Replace(string source, string target, string restart, Action<string> log, bool restoreSourceOnFailure = false)
    {
        var rollback = target + ".rollback";
        try { if (File.Exists(rollback)) File.Delete(rollback); } catch { }
        // From here until the next move succeeds, the target path holds no file.
        if (File.Exists(target)) File.Move(target, rollback, true);
        try
        {
            File.Move(source, target, true);
            log("Replacement moved into canonical location.");
            var process = Start(restart);
            // A program that exits within this four-second window is treated as failed, whatever
            // its exit code.
            Thread.Sleep(4000);
            if (process.HasExited)
            {
                throw new InvalidOperationException($"Replacement exited immediately with code {process.ExitCode}.");
            }
            log("Replacement appears to be running. Keeping rollback copy for safety.");
        }
        catch
        {
            try
            {
                // Undo order: clear the new file from target first, then return the rollback copy
                // to target.
                if (File.Exists(target))
                {
                    if (restoreSourceOnFailure)
                        File.Move(target, source, true);
                    else
                        File.Delete(target);
                }
                if (File.Exists(rollback)) File.Move(rollback, target, true);
                // Relaunches the restored target, not the restart path.
                if (File.Exists(target)) Start(target);
                log("Replacement failed; rollback restored and relaunched.");
            }
            catch (Exception rollbackEx)
            {
                log("Rollback failed: " + rollbackEx);
            }
            // Rethrown even after a successful rollback, so Main logs FATAL and returns 1.
            throw;
        }
    }

    private static Process Start(string path)
    {
        // Shell execution with the executable's own folder as working directory.
        var psi = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = true };
        return Process.Start(psi) ?? throw new InvalidOperationException("Windows did not start the replacement program.");
    }

    private static void WaitForProcess(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(120000);
        }
        catch { }
    }

    private static Dictionary<string, string> Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            var key = args[i][2..];
            // Example: "--mode normalize --force --x 1" gives mode=normalize, force=true, x=1.
            // Tokens without "--" that follow no key are skipped, and a repeated key keeps its
            // last value.
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            map[key] = value;
        }
        return map;
    }

    private static string Require(Dictionary<string, string> map, string key)
    {
        // A value of only whitespace counts as missing.
        if (!map.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"Missing --{key}");
        return value!;
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
