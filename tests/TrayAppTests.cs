/*
 * Runs the tray app end to end on a private X display. Xvfb reports its display number on stdout,
 * the app starts under Mono on that display, and xdotool clicks and types at fixed window-relative
 * positions. After Save, the test reads the start time back from config.json. It then clicks Sync
 * now and polls the log folder until a run finishes, and checks the log and the warehouse rows.
 * The finally block kills both processes whether or not an assert failed.
 */
using System.Diagnostics;
using RalriDor.Core.Configuration;
using Xunit;

namespace RalriDor.Tests;

/// <summary>
/// The tray app (a net48 WinForms exe) run under Mono on its own Xvfb display, driven with xdotool
/// as a user would: Settings tab, start time and Save, Sync now.
/// </summary>
public sealed class TrayAppTests : SourceAndWarehouse
{
    private static string AppExe()
    {
        // tests/bin/<Configuration>/net10.0/ -> RalriDor.App.UI/bin/<Configuration>/net48/
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var root = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, "RalriDor.App.UI", "bin", configuration, "net48", "RalriDor.App.exe");
    }

    private static Process Start(string file, string? display, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // DISPLAY is set only when one is given, so Xvfb itself starts without it.
        if (display != null) psi.Environment["DISPLAY"] = display;
        return Process.Start(psi)!;
    }

    private static string Run(string display, params string[] args)
    {
        using var p = Start("xdotool", display, args);
        // Gives xdotool 30 seconds; after that it is killed and the test fails, quoting its
        // arguments.
        if (!p.WaitForExit(30000))
        {
            p.Kill();
            Assert.Fail("xdotool timed out: " + string.Join(" ", args));
        }
        return p.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public void SyncNowInTheWindowRunsThePipeline()
    {
        Configure(_ => { });
        // -displayfd 1 makes Xvfb write its chosen display number to stdout; a reply of 99, for
        // example, becomes display :99.
        using var xvfb = Start("Xvfb", null, "-displayfd", "1", "-screen", "0", "1280x900x24");
        var display = ":" + xvfb.StandardOutput.ReadLine();
        Assert.True(File.Exists(AppExe()), AppExe());
        using var app = Start("mono", display, AppExe());
        try
        {
            // --sync waits until a visible window titled exactly RalriDor exists; the first window
            // id returned is used.
            var window = Run(display, "search", "--sync", "--onlyvisible", "--name", "^RalriDor$").Split('\n')[0];
            // The pauses give the window time to draw and react before the next click.
            Thread.Sleep(1500);
            Run(display, "mousemove", "--window", window, "130", "10", "click", "1"); // Settings tab
            Thread.Sleep(1000);
            Run(display, "mousemove", "--window", window, "230", "93", "click", "1", "sleep", "0.3", "key", "Up"); // start time 03:00 -> 04:00
            Run(display, "mousemove", "--window", window, "250", "93", "click", "1", "sleep", "0.3", "key", "--repeat", "15", "Up"); // -> 04:15
            Run(display, "mousemove", "--window", window, "272", "195", "click", "1"); // Save
            Thread.Sleep(1000);
            // The time is stored with seconds, as 04:15:00.
            Assert.Equal("04:15:00", new ConfigStore(_env.ConfigPath).Load().Settings.SyncStartTimeUtc);
            Run(display, "mousemove", "--window", window, "388", "195", "click", "1"); // Sync now

            // Polls every 500 ms for up to 60 seconds until a sync-*.log file under the logs
            // folder contains "Pipeline finished", rereading the whole file each time.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            string log = "";
            while (!log.Contains("Pipeline finished"))
            {
                Assert.True(DateTime.UtcNow < deadline, "no finished run in the log");
                Thread.Sleep(500);
                var file = Directory.Exists(_env.LogsDir) ? Directory.GetFiles(_env.LogsDir, "sync-*.log", SearchOption.AllDirectories).FirstOrDefault() : null;
                if (file != null) log = File.ReadAllText(file);
            }
            // The run must be logged as triggered manually.
            Assert.Contains("trigger=manual", log);
            Assert.Contains("Synced orders | source=3 target=3", log);
            Assert.Equal(3L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.orders"));
        }
        finally
        {
            app.Kill();
            xvfb.Kill();
        }
    }
}
