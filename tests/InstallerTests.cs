/*
 * Runs the built installer under Mono in a fresh temporary folder with its own HOME, then checks
 * what it leaves on disk. NewFolder lays out that folder, optionally with an earlier "WOLO Lite"
 * install holding a marker file, and Run starts the installer there while pressing Return on its
 * message boxes. The tests cover a fresh install, a reinstall that keeps the old folder under a
 * timestamped name, and a run without a Desktop folder that must exit 1 and restore the old
 * install.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built installer under Mono as root, as its users do here; xdotool answers its message boxes.
public class InstallerTests
{
    /// <summary>
    /// Climbs four levels from the test binary folder to the repository root that both built
    /// outputs are under.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string StandIn = Path.Combine(Root, "stubs/bin/Release/net48/WOLO_Lite.exe");

    static int Run(string dir, string home)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "src/bin/Release/net48/WoloInstaller.exe") + "\"") { WorkingDirectory = dir };
        psi.Environment["HOME"] = home;
        // The stubs folder is prepended to PATH, so commands found there are taken before the
        // system's own.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var installer = Process.Start(psi);
        // Waits up to 60 seconds; after each second the installer still runs, xdotool presses
        // Return in any window titled exactly "WOLO Lite".
        for (int i = 0; i < 60 && !installer.WaitForExit(1000); i++)
            Process.Start("xdotool", "search --name \"^WOLO Lite$\" key --window %1 Return").WaitForExit();
        Assert.True(installer.HasExited, "the installer did not end");
        return installer.ExitCode;
    }

    static string NewFolder(string home, bool desktop, bool previousInstall)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // With desktop false the empty segment leaves only the home folder, so no Desktop exists.
        Directory.CreateDirectory(Path.Combine(dir, home, desktop ? "Desktop" : ""));
        if (previousInstall)
        {
            Directory.CreateDirectory(Path.Combine(dir, "WOLO Lite"));
            File.WriteAllText(Path.Combine(dir, "WOLO Lite/marker"), "old");
        }
        return dir;
    }

    [Fact]
    public void InstallsProgramDataFoldersAndShortcuts()
    {
        string dir = NewFolder("it's home", true, false), home = Path.Combine(dir, "it's home"), data = "/usr/share/WOLO Lite";
        // The shared data folder is removed first, so the checks below only pass if this run
        // created the folders.
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Assert.Equal(0, Run(dir, home));
        Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(Path.Combine(dir, "WOLO Lite/WOLO_Lite.exe")));
        foreach (string folder in new[] { "config", "licenses", "activation_requests", "license_evidence", "logs", "exports", "imports", "backups" })
            Assert.True(Directory.Exists(Path.Combine(data, folder)), folder);
        foreach (string shortcut in new[] { Path.Combine(home, "Desktop/WOLO Lite.lnk"), Path.Combine(dir, "WOLO Lite.lnk") })
            Assert.Contains("TargetPath=WOLO Lite/WOLO_Lite.exe", File.ReadAllLines(shortcut));
    }

    [Fact]
    public void ReinstallMovesThePreviousInstallAside()
    {
        string dir = NewFolder("home", true, true);
        Assert.Equal(0, Run(dir, Path.Combine(dir, "home")));
        string previous = Assert.Single(Directory.GetDirectories(dir, "WOLO Lite_previous_*"));
        Assert.Matches(@"_previous_\d{8}_\d{6}$", previous);
        Assert.True(File.Exists(Path.Combine(previous, "marker")));
        // Only the new program remains here, so the marker left with the moved folder.
        Assert.Equal(new[] { Path.Combine(dir, "WOLO Lite/WOLO_Lite.exe") }, Directory.GetFiles(Path.Combine(dir, "WOLO Lite")));
    }

    [Fact]
    public void FailureRollsBackToThePreviousInstall()
    {
        string dir = NewFolder("home", false, true);
        Assert.Equal(1, Run(dir, Path.Combine(dir, "home")));
        // The marker is back and no previous folder remains, so the moved install was put back.
        Assert.Equal(new[] { Path.Combine(dir, "WOLO Lite/marker") }, Directory.GetFiles(Path.Combine(dir, "WOLO Lite")));
        Assert.Empty(Directory.GetDirectories(dir, "WOLO Lite_previous_*"));
    }
}
