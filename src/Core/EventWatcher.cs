/*
 * Reads the flagged events of the System and Application logs: once over a look-back window (Scan)
 * and live as they are written (Start). Each log is asked for its providers and event ids with one
 * XPath query, and each record becomes a HealthEvent with the category, severity and plain-English
 * texts of the rule it matches. Scan and the live watcher build the same Key for a record, so the
 * engine's dedup sees one event. A log that can't be read or watched is skipped with one line on
 * Status, and the other log still works.
 */
using System.Diagnostics.Eventing.Reader;

namespace BrivoRo.Core;

public sealed class EventWatcher : IDisposable
{
    /// <summary>
    /// One flagged kind of log event; Title and Summary may hold {0}, the app named by the event's
    /// first data value.
    /// </summary>
    private sealed record Rule(string Log, string Provider, int[] Ids, string Category, Severity Severity, string Title, string Summary, string NextStep);

    private static readonly string[] Logs = { "System", "Application" };

    private static readonly Rule[] Rules =
    {
        new("System", "Microsoft-Windows-Kernel-Power", new[] { 41 }, "System", Severity.Critical,
            "The PC restarted without shutting down cleanly",
            "Windows started again without a clean shutdown: the PC froze, lost power or was reset.",
            "Note what was running. If it happens again, check the power cable, the PSU and any overclock."),
        new("System", "Microsoft-Windows-WER-SystemErrorReporting", new[] { 1001 }, "System", Severity.Critical,
            "Windows restarted after a blue screen",
            "Windows stopped with a blue screen (bugcheck) and restarted.",
            "Update the GPU and chipset drivers. If it happens again, copy the summary and keep it."),
        new("System", "Microsoft-Windows-WHEA-Logger", new[] { 18, 20 }, "Hardware", Severity.Critical,
            "A fatal hardware error was reported",
            "The CPU, memory or a PCIe device reported an error it could not correct.",
            "Remove any overclock or memory profile, check temperatures, and copy the summary."),
        new("System", "Microsoft-Windows-WHEA-Logger", new[] { 17, 19, 47 }, "Hardware", Severity.Warning,
            "A hardware error was corrected",
            "The CPU, memory or a PCIe device reported an error that it was able to correct.",
            "One now and then is harmless. If they keep coming, remove any overclock and check temperatures."),
        new("System", "stornvme", new[] { 11, 129 }, "NVMe", Severity.Warning,
            "The NVMe drive's controller had an error or reset",
            "Windows had to reset or retry the NVMe drive's controller.",
            "Back up important files. If it repeats, update the drive's firmware and the chipset drivers."),
        new("System", "disk", new[] { 7 }, "Disk", Severity.Critical,
            "A drive has a bad block",
            "Windows could not read part of a drive.",
            "Back up that drive now and run the manufacturer's diagnostic."),
        new("System", "disk", new[] { 51, 153 }, "Disk", Severity.Warning,
            "A drive had to retry a read or write",
            "Windows hit a paging error or had to retry an I/O on a drive.",
            "Check the drive's cable or slot, and watch for more of these."),
        new("Application", "Application Error", new[] { 1000 }, "Crash", Severity.Warning,
            "{0} closed unexpectedly",
            "{0} crashed and Windows closed it.",
            "Update the game and the GPU driver. If it keeps crashing, verify the game's files."),
    };

    private readonly List<EventLogWatcher> _watchers = new();

    public event Action<HealthEvent>? EventArrived;

    /// <summary>One plain-English line when a log can't be read or watched.</summary>
    public event Action<string>? Status;

    public EventWatcher(AppSettings settings)
    {
    }

    /// <summary>The flagged events of the last <paramref name="days"/> days, newest first per log.</summary>
    public List<HealthEvent> Scan(int days)
    {
        var found = new List<HealthEvent>();
        foreach (var log in Logs)
        {
            try
            {
                var query = new EventLogQuery(log, PathType.LogName, Query(log, days)) { ReverseDirection = true };
                using var reader = new EventLogReader(query);
                for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                {
                    using (record)
                    {
                        if (ToHealthEvent(record) is { } ev)
                        {
                            found.Add(ev);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Status?.Invoke($"The {log} log could not be read: {ex.Message}");
            }
        }
        return found;
    }

    /// <summary>Raises EventArrived for each flagged event written from now on.</summary>
    public void Start()
    {
        foreach (var log in Logs)
        {
            try
            {
                var watcher = new EventLogWatcher(new EventLogQuery(log, PathType.LogName, Query(log, null)));
                _watchers.Add(watcher);
                watcher.EventRecordWritten += OnRecordWritten;
                watcher.Enabled = true;
            }
            catch (Exception ex)
            {
                Status?.Invoke($"The {log} log could not be watched: {ex.Message}");
            }
        }
    }

    private void OnRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        using var record = e.EventRecord;
        if (record != null && ToHealthEvent(record) is { } ev)
        {
            EventArrived?.Invoke(ev);
        }
    }

    /// <summary>
    /// XPath over the log's providers and ids, e.g. (Provider[@Name='disk'] and (EventID=7 or
    /// EventID=51)), limited to the last days when days is given.
    /// </summary>
    private static string Query(string log, int? days)
    {
        var providers = Rules.Where(r => r.Log == log).GroupBy(r => r.Provider).Select(g =>
            $"(Provider[@Name='{g.Key}'] and ({string.Join(" or ", g.SelectMany(r => r.Ids).Select(id => $"EventID={id}"))}))");
        var window = days is { } d ? $" and TimeCreated[timediff(@SystemTime) <= {(long)TimeSpan.FromDays(d).TotalMilliseconds}]" : "";
        return $"*[System[({string.Join(" or ", providers)}){window}]]";
    }

    private static HealthEvent? ToHealthEvent(EventRecord record)
    {
        var rule = Rules.FirstOrDefault(r => string.Equals(r.Provider, record.ProviderName, StringComparison.OrdinalIgnoreCase) && r.Ids.Contains(record.Id));
        if (rule is null)
        {
            return null;
        }
        string? details;
        try
        {
            details = record.FormatDescription();
        }
        catch
        {
            details = null;
        }
        var app = record.Properties.FirstOrDefault()?.Value?.ToString() is { Length: > 0 } name ? name : "An app";
        return new HealthEvent
        {
            Time = record.TimeCreated ?? DateTime.Now,
            Severity = rule.Severity,
            Category = rule.Category,
            Title = string.Format(rule.Title, app),
            Summary = string.Format(rule.Summary, app),
            NextStep = rule.NextStep,
            Provider = record.ProviderName ?? rule.Provider,
            EventId = record.Id,
            RecordId = record.RecordId,
            Details = details,
        };
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }
        _watchers.Clear();
    }
}
