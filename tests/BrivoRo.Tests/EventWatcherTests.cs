/*
 * Writes System and Application logs as Windows event XML into the temporary folder, then checks
 * what EventWatcher makes of them. The first test writes one event for each provider and ID that
 * should be flagged, plus unflagged IDs and an event eight days old. It then checks the category
 * and severity of each flagged event and the one crash taken from the Application log. The second
 * leaves the Application log missing and expects a Status message rather than a failure. The third
 * starts the live watch, appends events and compares the pushed event's Key with the one Scan
 * gives.
 */
using BrivoRo.Core;
using Xunit;
using static BrivoRo.Tests.TestEnvironment;

namespace BrivoRo.Tests;

public class EventWatcherTests
{
    /// <summary>
    /// Two hours back keeps these events inside every scan window used below, including Scan(1).
    /// </summary>
    private static readonly DateTime Recent = DateTime.Now.AddHours(-2);

    public EventWatcherTests() => Reset();

    [Fact]
    public void Scan_TurnsEachFlaggedEventIntoItsHealthEvent()
    {
        var flagged = new (string Provider, int Id, string Category, Severity Severity)[]
        {
            ("Microsoft-Windows-Kernel-Power", 41, "System", Severity.Critical),
            ("Microsoft-Windows-WER-SystemErrorReporting", 1001, "System", Severity.Critical),
            ("Microsoft-Windows-WHEA-Logger", 18, "Hardware", Severity.Critical),
            ("Microsoft-Windows-WHEA-Logger", 20, "Hardware", Severity.Critical),
            ("Microsoft-Windows-WHEA-Logger", 17, "Hardware", Severity.Warning),
            ("Microsoft-Windows-WHEA-Logger", 19, "Hardware", Severity.Warning),
            ("Microsoft-Windows-WHEA-Logger", 47, "Hardware", Severity.Warning),
            ("stornvme", 11, "NVMe", Severity.Warning),
            ("stornvme", 129, "NVMe", Severity.Warning),
            ("disk", 7, "Disk", Severity.Critical),
            ("disk", 51, "Disk", Severity.Warning),
            ("disk", 153, "Disk", Severity.Warning),
        };
        // Record IDs run 1 to 12 in array order, one minute apart, so sorting by RecordId gives
        // the flagged list back; Kernel-Power 42 and disk 41 are meant to be ignored, and the
        // eight-day-old disk 7 falls outside Scan(7).
        WriteLog("System", flagged.Select((f, i) => Event(f.Provider, f.Id, i + 1, Recent.AddMinutes(i), message: $"Message {i + 1}"))
            .Append(Event("Microsoft-Windows-Kernel-Power", 42, 50, Recent))
            .Append(Event("disk", 41, 51, Recent))
            .Append(Event("disk", 7, 52, DateTime.Now.AddDays(-8)))
            .ToArray());
        // Only the ID 1000 event is expected to become a crash, named after its AppName data; the
        // 1001 event must not show up.
        WriteLog("Application",
            Event("Application Error", 1000, 7, Recent, data: "game.exe"),
            Event("Application Error", 1001, 8, Recent, data: "other.exe"));

        var events = new EventWatcher(new AppSettings()).Scan(7);

        var system = events.Where(e => e.Category != "Crash").OrderBy(e => e.RecordId).ToList();
        Assert.Equal(flagged.Select(f => (f.Provider, f.Id, f.Category, f.Severity)), system.Select(e => (e.Provider, e.EventId, e.Category, e.Severity)));
        Assert.All(system, e => Assert.False(string.IsNullOrEmpty(e.Title + e.Summary + e.NextStep)));
        Assert.Equal("Message 1", system[0].Details);
        // Record 3 was written at Recent plus two minutes in UTC, so the event time is read from
        // TimeCreated and converted back to local time.
        Assert.Equal(Recent.AddMinutes(2), system[2].Time);

        var crash = Assert.Single(events, e => e.Category == "Crash");
        // Details stays null because this event has no rendered message.
        Assert.Equal(("game.exe closed unexpectedly", Severity.Warning, 7L, (string?)null), (crash.Title, crash.Severity, crash.RecordId, crash.Details));
    }

    [Fact]
    public void Scan_SkipsALogThatCantBeReadAndSaysSo()
    {
        // No Application log file is written, so reading that log fails.
        WriteLog("System", Event("disk", 7, 1, Recent));
        var watcher = new EventWatcher(new AppSettings());
        var status = new List<string>();
        watcher.Status += status.Add;

        var events = watcher.Scan(7);

        Assert.Equal("disk", Assert.Single(events).Provider);
        // The failure is reported once through Status, and the System events still come back.
        Assert.StartsWith("The Application log could not be read", Assert.Single(status));
    }

    [Fact]
    public void Start_RaisesEventArrivedForANewEventWithTheKeyScanGives()
    {
        WriteLog("System", Event("disk", 7, 1, Recent));
        WriteLog("Application");
        using var watcher = new EventWatcher(new AppSettings());
        var arrived = new List<HealthEvent>();
        using var signal = new SemaphoreSlim(0);
        watcher.EventArrived += ev => { lock (arrived) arrived.Add(ev); signal.Release(); };
        watcher.Start();

        // Kernel-Power 42 is not flagged, so only record 3 should raise EventArrived.
        AppendToLog("System", Event("Microsoft-Windows-Kernel-Power", 42, 2, DateTime.Now));
        AppendToLog("System", Event("stornvme", 129, 3, DateTime.Now));

        // Waits up to ten seconds for the handler to run.
        Assert.True(signal.Wait(TimeSpan.FromSeconds(10)));
        var live = Assert.Single(arrived);
        var scanned = watcher.Scan(1).Single(e => e.RecordId == 3);
        Assert.Equal(scanned.Key, live.Key);
        Assert.Equal("NVMe", live.Category);
    }
}
