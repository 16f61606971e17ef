using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrivoRo.Core;

/// <summary>Builds a plain-text health readout from live status + recent events.</summary>
public static class SummaryWriter
{
    public static string Build(HealthEngine engine, int days)
    {
        // Days are floored at 1, and the cutoff uses the current clock.
        var events = engine.All()
            .Where(e => e.Time >= DateTime.Now.AddDays(-Math.Max(1, days)))
            .OrderByDescending(e => e.Time)
            .ToList();

        // The filtered events only feed the event list; the lane lines come from the engine's live
        // statuses and are not recomputed from this list.
        return Build(engine.PcLive, engine.GameLive, engine.Hardware, events, days, engine.StatusText);
    }

    /// <summary>Live status lines — matching the two status cards — plus hardware and flagged events.</summary>
    public static string Build(
        LaneStatus pc,
        LaneStatus games,
        HardwareSnapshot? hardware,
        IReadOnlyList<HealthEvent> events,
        int days,
        string? status = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DD Watchdog summary");
        sb.AppendLine($"Machine: {Environment.MachineName}");
        sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd h:mm tt} (local)");
        sb.AppendLine($"PC Health: {pc.Level.ToString().ToUpperInvariant()} ({pc.ShortLabel}) — {pc.Reason}");
        sb.AppendLine($"Game Errors: {games.Level.ToString().ToUpperInvariant()} ({games.ShortLabel}) — {games.Reason}");
        // A null or blank status is left out, and so is any status beginning with "Watching".
        if (!string.IsNullOrWhiteSpace(status) && !status.StartsWith("Watching", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine($"Status: {status}");
        sb.AppendLine();

        if (hardware != null)
        {
            // The lines are materialised so the empty case can print a placeholder instead.
            var hwLines = hardware.StatusLines().ToList();
            sb.AppendLine("Hardware:");
            if (hwLines.Count == 0)
                sb.AppendLine("  (no temperatures or drive health were available)");
            else
                foreach (var line in hwLines)
                    sb.AppendLine("  " + line);
            if (!string.IsNullOrWhiteSpace(hardware.Notes))
                sb.AppendLine("  Note: " + hardware.Notes);
            sb.AppendLine();
        }

        // These counts use the same Crash split as the lanes, so the PC and game counts always add
        // up to the total.
        var pcCount = events.Count(StatusMath.IsPcEvent);
        var gameCount = events.Count(StatusMath.IsGameError);
        // `days` is printed as passed in, while the engine overload filtered with at least 1.
        sb.AppendLine($"Flagged events (last {days} days): {events.Count}  ({pcCount} PC, {gameCount} game)");

        if (events.Count == 0)
            sb.AppendLine("  None.");
        else
            foreach (var ev in events)
            {
                sb.AppendLine($"- {ev.Time:yyyy-MM-dd h:mm tt}  {ev.Severity.ToString().ToUpperInvariant()}  {ev.Title}  ({ev.Category}, {ev.Provider} {ev.EventId})");
                sb.AppendLine($"  {ev.Summary}");
                if (!string.IsNullOrWhiteSpace(ev.NextStep))
                    sb.AppendLine($"  Next: {ev.NextStep}");
            }

        sb.AppendLine();
        sb.AppendLine("Please have a look when you can.");
        // Trimming and then adding one newline leaves exactly one trailing line break.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>One-shot scan for headless / SSH mode (no live timers).</summary>
    public static string BuildFromScan(int days)
    {
        // Settings are loaded on every call, and the watcher is disposed when the method returns.
        var settings = AppSettings.Load();
        using var watcher = new EventWatcher(settings);
        var fromLogs = watcher.Scan(days);
        var hardware = HardwareProbe.Read();
        var hw = HealthEngine.HardwareEvents(hardware, settings);
        // Log and hardware events are merged and de-duplicated by Key, keeping the first of each
        // group, so a log event wins over a hardware event with the same key.
        var dedup = fromLogs.Concat(hw)
            .GroupBy(e => e.Key)
            .Select(g => g.First())
            .OrderByDescending(e => e.Time)
            .ToList();
        // A single `now` gives both lanes the same cutoff.
        var now = DateTime.Now;
        var pc = StatusMath.LivePcHealth(dedup, now, settings);
        var games = StatusMath.LiveGameErrors(dedup, now, settings);
        // No status text is passed, so this summary never has a Status line.
        return Build(pc, games, hardware, dedup, days);
    }
}
