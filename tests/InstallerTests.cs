/*
 * Tests the built installer end to end by launching it through bash with ProgramW6432 set to a
 * fresh temporary folder, then checking exit codes, output and what is left in that folder. xUnit
 * builds a new instance for each test, so each test gets its own folder, which Dispose deletes.
 * Start launches, Exit waits with a time limit, and tests that expect a message box must call
 * CloseMessageBox before Exit, or the installer keeps waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

// Runs the built installer as a user would, through stubs/windows-host.sh under Mono.
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the build output folder, so the relative stub path in Start resolves
    /// from this root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string programFiles = Directory.CreateTempSubdirectory("ProgramFiles").FullName;

    public void Dispose() => Directory.Delete(programFiles, true);

    [Fact]
    public void VerifyPackagePrintsTheHashOfTheScript()
    {
        Process installer = Start("--verify-package");
        // ToHexString gives uppercase hex, so the printed hash must be uppercase too.
        string expected = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Root, "src", "3£Windows.ps1"))));
        Assert.Equal(0, Exit(installer));
        Assert.Equal(expected, installer.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void InstallRunsTheScriptAndRemovesTheStagingFolder()
    {
        Assert.Equal(0, Exit(Start("")));
        Assert.True(Directory.Exists(Path.Combine(programFiles, "3£")));
        Assert.Empty(Directory.GetDirectories(programFiles, "3EWindows-Setup-*"));
    }

    [Fact]
    public void FailedScriptShowsAMessageBoxAndExitsOne()
    {
        string bin = Directory.CreateDirectory(Path.Combine(programFiles, "bin")).FullName;
        // /bin/false exits nonzero, and putting bin first on PATH makes the installer find this
        // pwsh first.
        File.CreateSymbolicLink(Path.Combine(bin, "pwsh"), "/bin/false");
        Process installer = Start("", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        CloseMessageBox();
        Assert.Equal(1, Exit(installer));
        Assert.Empty(Directory.GetDirectories(programFiles, "3EWindows-Setup-*"));
    }

    [Fact]
    public void OtherArgumentsShowAMessageBoxAndExitOne()
    {
        Process installer = Start("--foo");
        CloseMessageBox();
        Assert.Equal(1, Exit(installer));
    }

    private Process Start(string arguments, string path = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("bash", "stubs/windows-host.sh " + arguments);
        start.WorkingDirectory = Root;
        start.RedirectStandardOutput = true;
        start.Environment["ProgramW6432"] = programFiles;
        if (path != null)
        {
            start.Environment["PATH"] = path;
        }
        return Process.Start(start);
    }

    private static int Exit(Process process)
    {
        // Waits 60 seconds, then kills the whole process tree; Assert.Fail throws, so ExitCode is
        // never read.
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
            Assert.Fail("The process did not exit.");
        }
        return process.ExitCode;
    }

    private static void CloseMessageBox()
    {
        // The window is searched by the end of its title "3£ Setup": a search with "£" finds nothing.
        Process search = Process.Start(new ProcessStartInfo("timeout", "60 xdotool search --sync --name \" Setup$\"") { RedirectStandardOutput = true });
        // --sync blocks until a window matches; the first output line is its id.
        string window = search.StandardOutput.ReadLine();
        Assert.Equal(0, Exit(search));
        Assert.Equal(0, Exit(Process.Start("xdotool", "key --window " + window + " Return")));
    }
}
