/*
 * Checks the plain-text report that SummaryWriter.Build assembles from the two lane ratings, a
 * hardware snapshot, the flagged events, a lookback in days and a status text. The second test
 * runs the program's --summary option end to end. It writes event logs, a WMI file, GPU and CPU
 * readings and saved settings, then runs the entry point with Console.Out captured. It reads the
 * lanes, hardware lines and event counts back from that output.
 */
using BrivoRo.Core;
using Xunit;
using static BrivoRo.Tests.TestEnvironment;

namespace BrivoRo.Tests;

public class SummaryWriterTests
{
    public SummaryWriterTests() => Reset();

    [Fact]
    public void Build_PrintsTheLanesHardwareAndFlaggedEvents()
    {
        var pc = new LaneStatus(HealthLevel.Red, "A drive has a bad block", "ALERT", 1, 1, 0);
        var games = new LaneStatus(HealthLevel.Yellow, "1 game crash in the last 7d (game).", "1", 1, 0, 1);
        var hardware = new HardwareSnapshot { CpuTempC = 52, Notes = "nvidia-smi timed out." };
        var events = new[]
        {
            new HealthEvent { Time = new DateTime(2026, 12, 15, 14, 5, 0), Severity = Severity.Critical, Category = "Disk", Title = "A drive has a bad block", Summary = "Windows could not read part of a drive.", NextStep = "Back up.", Provider = "disk", EventId = 7 },
            new HealthEvent { Time = new DateTime(2026, 12, 14, 9, 0, 0), Severity = Severity.Warning, Category = "Crash", Title = "game.exe closed unexpectedly", Summary = "It crashed.", Provider = "Application Error", EventId = 1000 },
        };

        // The last argument is the status text, printed on its own Status line.
        var text = SummaryWriter.Build(pc, games, hardware, events, 7, "Log scan failed: no access");

        Assert.Contains("PC Health: RED (ALERT) — A drive has a bad block\n", text);
        Assert.Contains("Game Errors: YELLOW (1) — 1 game crash in the last 7d (game).\n", text);
        Assert.Contains("Status: Log scan failed: no access\n", text);
        Assert.Contains("Hardware:\n  CPU 52°C\n  Note: nvidia-smi timed out.\n", text);
        Assert.Contains("Flagged events (last 7 days): 2  (1 PC, 1 game)\n", text);
        // Each event shows the time, the severity in capitals, the title, and the category with
        // provider and event ID, then the summary and, when NextStep is set, a Next line.
        Assert.Contains("- 2026-12-15 2:05 PM  CRITICAL  A drive has a bad block  (Disk, disk 7)\n  Windows could not read part of a drive.\n  Next: Back up.\n", text);
        // The crash has no NextStep, so no Next line follows its summary.
        Assert.Contains("- 2026-12-14 9:00 AM  WARNING  game.exe closed unexpectedly  (Crash, Application Error 1000)\n  It crashed.\n\n", text);
        Assert.EndsWith("Please have a look when you can.\n", text);

        // With no hardware snapshot the Hardware section is left out, and the status "Watching
        // event logs." prints no Status line.
        var quiet = SummaryWriter.Build(pc, games, null, Array.Empty<HealthEvent>(), 3, "Watching event logs.");
        Assert.DoesNotContain("Status:", quiet);
        Assert.DoesNotContain("Hardware:", quiet);
        // An empty event list still prints the counts, followed by None.
        Assert.Contains("Flagged events (last 3 days): 0  (0 PC, 0 game)\n  None.\n", quiet);
    }

    [Fact]
    public void SummaryOption_PrintsTheHeadlessSummaryFromTheLogsAndSensors()
    {
        // Kernel-Power 41 an hour ago gives the red reason checked below.
        WriteLog("System",
            Event("Microsoft-Windows-Kernel-Power", 41, 1, DateTime.Now.AddHours(-1)),
            Event("stornvme", 129, 2, DateTime.Now.AddDays(-4)));
        WriteLog("Application", Event("Application Error", 1000, 1, DateTime.Now.AddHours(-3), data: "game.exe"));
        // No reliability counters are given, so the drives print without temperatures, and
        // HealthStatus 1 makes WDC Blue a Warning.
        File.WriteAllText(WmiFile, """
            { "MSFT_PhysicalDisk": [ { "DeviceId": "0", "FriendlyName": "SSD", "HealthStatus": 0, "BusType": 17 },
              { "DeviceId": "1", "FriendlyName": "WDC Blue", "HealthStatus": 1, "BusType": 11 } ],
              "MSFT_Disk": [ { "Number": 0, "IsSystem": true, "IsBoot": true } ] }
            """);
        // 85 °C makes a GPU warning, and 52.875 rounds to the CPU 53 shown.
        Environment.SetEnvironmentVariable("STUB_GPU", "NVIDIA GeForce RTX 4070, 85");
        Environment.SetEnvironmentVariable("STUB_CPU_TEMP", "52.875");
        // Main loads these saved settings, so the flagged list covers 3 days, while the game lane
        // still reports over 7 days.
        new AppSettings { LookbackDays = 3 }.Save();

        var text = RunMain("--summary");

        Assert.Contains("PC Health: RED (ALERT) — The PC restarted without shutting down cleanly\n", text);
        Assert.Contains("Game Errors: YELLOW (1) — 1 game crash in the last 7d (game).\n", text);
        Assert.Contains("Hardware:\n  CPU 53°C\n  NVIDIA GeForce RTX 4070 85°C\n  SSD Healthy\n  WDC Blue Warning\n", text);
        // The NVMe reset is older than the 3 days of the LookbackDays setting; the hot GPU and the drive warning are sensor events.
        Assert.Contains("Flagged events (last 3 days): 4  (3 PC, 1 game)\n", text);
        // Sensor events have no event ID, so 0 is printed after HardwareProbe.
        Assert.Contains("WARNING  NVIDIA GeForce RTX 4070 is running hot  (Hardware, HardwareProbe 0)", text);
        Assert.Contains("WARNING  WDC Blue has a health warning  (Disk, HardwareProbe 0)", text);
        Assert.DoesNotContain("Status:", text);

        // A number after --summary overrides LookbackDays, which brings the four-day-old NVMe
        // reset into the list.
        Assert.Contains("Flagged events (last 7 days): 5  (4 PC, 1 game)\n", RunMain("--summary", "7"));
    }

    /// <summary>
    /// Runs the program's entry point in this process with Console.Out captured, restoring the
    /// console in finally so a run that throws does not leave output redirected for later tests.
    /// </summary>
    private static string RunMain(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Main takes a string array, so the arguments go in as the single element of the
            // object array that Invoke expects.
            typeof(SummaryWriter).Assembly.EntryPoint!.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
