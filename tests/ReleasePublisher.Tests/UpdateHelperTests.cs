using System.Diagnostics;
using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

/// <summary>The update helper embedded in the services assembly, extracted and run as its own process.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class UpdateHelperTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder and its own
    /// "started" file.
    /// </summary>
    private readonly string _folder = TestSupport.NewFolder();

    private static int RunHelper(params string[] arguments)
    {
        // EnsureUpdateHelper gives the path of the helper extracted from the services assembly.
        var start = new ProcessStartInfo(new SelfUpdateService().EnsureUpdateHelper());
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var helper = Process.Start(start)!;
        // A helper that hangs fails the test after 60 seconds instead of blocking the run.
        Assert.True(helper.WaitForExit(60_000));
        return helper.ExitCode;
    }

    /// <summary>The helper's arguments; the process it waits for has already ended.</summary>
    private static string[] Arguments(string mode, string source, string target, string sha256, bool replaceExisting = false)
    {
        // "true" exits at once, so the helper finds its wait-pid process already gone.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        return ["--mode", mode, "--wait-pid", ended.Id.ToString(), "--source", source, "--target", target, "--restart", target,
            "--sha256", sha256, "--replace-existing", replaceExisting ? "true" : "false"];
    }

    /// <summary>A program that notes in "started" which build ran, then runs for a while or exits at once.</summary>
    private string Program(string name, string build, bool exitsAtOnce = false)
    {
        var path = Path.Combine(_folder, name);
        // "started" is a relative path, so Started only sees it when the program runs with this
        // folder as its working directory. "exit 3" ends the program early, while "sleep 6" keeps
        // it alive past the helper's check.
        File.WriteAllText(path, $"#!/bin/sh\necho {build} >> started\n{(exitsAtOnce ? "exit 3" : "sleep 6")}\n");
        // Without the execute bit the helper could not start the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private string Started => File.Exists(Path.Combine(_folder, "started")) ? File.ReadAllText(Path.Combine(_folder, "started")).Trim() : "";

    [Fact]
    public void TheEmbeddedHelperIsExtractedOnceAndRuns()
    {
        var service = new SelfUpdateService();
        var path = service.EnsureUpdateHelper();
        var written = File.GetLastWriteTimeUtc(path);
        // The pause lets a second extraction show up as a newer write time.
        Thread.Sleep(20);
        Assert.Equal(written, File.GetLastWriteTimeUtc(service.EnsureUpdateHelper()));

        // An existing file whose content does not match is written again.
        File.WriteAllText(path, "damaged");
        Assert.NotEqual("damaged", File.ReadAllText(service.EnsureUpdateHelper()));

        // With no arguments the helper exits with 1 and logs the fatal error to the update log.
        Assert.Equal(1, RunHelper());
        Assert.Contains("FATAL System.ArgumentException: Missing --wait-pid", File.ReadAllText(AppPaths.UpdateLogFile));
    }

    [Fact]
    public void ReplaceKeepsARollbackAndStartsTheNewBuild()
    {
        var target = Program("Release Publisher.exe", "old");
        var source = Program("download", "new");
        var newBuild = File.ReadAllText(source);

        Assert.Equal(0, RunHelper(Arguments("replace", source, target, SelfUpdateService.Sha256File(source))));

        Assert.Equal(newBuild, File.ReadAllText(target));
        // The old build is kept beside the target as .rollback, and the download itself is moved
        // away.
        Assert.Contains("echo old", File.ReadAllText(target + ".rollback"));
        Assert.False(File.Exists(source));
        Assert.Equal("new", Started);
    }

    [Fact]
    public void AReplacementThatExitsAtOnceIsRolledBack()
    {
        var target = Program("Release Publisher.exe", "old");
        var oldBuild = File.ReadAllText(target);
        var source = Program("download", "new", exitsAtOnce: true);

        // A replacement that exits at once makes the helper return 1 and restore the old build.
        Assert.Equal(1, RunHelper(Arguments("replace", source, target, SelfUpdateService.Sha256File(source))));

        Assert.Equal(oldBuild, File.ReadAllText(target));
        // The rolled-back build is relaunched just before the helper exits.
        Assert.True(SpinWait.SpinUntil(() => Started == "new\nold", 10_000), Started);
    }

    [Fact]
    public void NormalizeRemovesAnIdenticalVersionedCopy()
    {
        var target = Program("Release Publisher.exe", "same");
        var versioned = Path.Combine(_folder, "Release Publisher V0.4.1.exe");
        File.Copy(target, versioned);

        // The versioned copy matches the target, so it is only deleted, and no rollback is made.
        Assert.Equal(0, RunHelper(Arguments("normalize", versioned, target, SelfUpdateService.Sha256File(versioned))));

        Assert.False(File.Exists(versioned));
        Assert.True(File.Exists(target));
        Assert.False(File.Exists(target + ".rollback"));
    }

    [Fact]
    public void NormalizeRefusesADifferentTargetAndAHashMismatchChangesNothing()
    {
        var target = Program("Release Publisher.exe", "installed");
        var versioned = Program("Release Publisher V0.4.1.exe", "launched");
        var before = (File.ReadAllText(target), File.ReadAllText(versioned));

        // Content that differs from the target is refused even though the hash is correct.
        Assert.Equal(1, RunHelper(Arguments("normalize", versioned, target, SelfUpdateService.Sha256File(versioned))));
        // A sha256 that does not match the versioned file is refused even when replacing is
        // allowed.
        Assert.Equal(1, RunHelper(Arguments("normalize", versioned, target, new string('0', 64), replaceExisting: true)));

        Assert.Equal(before, (File.ReadAllText(target), File.ReadAllText(versioned)));
        // Neither refused run started any program.
        Assert.Equal("", Started);
    }
}
