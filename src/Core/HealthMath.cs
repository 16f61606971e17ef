/*
 * Rates the two status lanes from a list of health events: events whose category is "Crash" (in
 * any case) go to the game lane, and everything else goes to the PC lane. The Live methods look
 * back over windows taken from settings. The InWindow methods rate over a display window chosen by
 * the caller. Every method returns a LaneStatus holding a level, a reason, a short label and
 * counts. NVMe events get extra handling: a burst of them can raise the PC lane with no critical
 * event at all. Window helpers map the four supported hour values to spans and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoRo.Core;

public enum HealthLevel
{
    Green,
    Yellow,
    Red
}

public enum Severity
{
    Info,
    Warning,
    Critical
}

/// <summary>Per-lane status shown on the two health cards.</summary>
public static class StatusMath
{
    /// <summary>Game crashes count against the Game Errors lane, not PC Health.</summary>
    public static bool IsGameError(HealthEvent ev) => ev.Category.Equals("Crash", StringComparison.OrdinalIgnoreCase);

    public static bool IsPcEvent(HealthEvent ev) => !IsGameError(ev);

    // ---- Display windows ----

    public static readonly int[] WindowHours = { 24, 72, 168, 720 }; // 24h / 3d / 7d / 30d

    /// <summary>
    /// Unknown hour values fall back to 72 hours, the same default NormalizeWindowHours uses, so a
    /// stale setting still gives a valid span.
    /// </summary>
    public static TimeSpan WindowFromHours(int hours) => hours switch
    {
        24 => TimeSpan.FromHours(24),
        72 => TimeSpan.FromHours(72),
        168 => TimeSpan.FromDays(7),
        720 => TimeSpan.FromDays(30),
        _ => TimeSpan.FromHours(72)
    };

    /// <summary>
    /// Unlike WindowFromHours, unknown values are printed as raw hours instead of normalised; for
    /// example, 48 gives "48h".
    /// </summary>
    public static string WindowLabel(int hours) => hours switch
    {
        24 => "24h",
        72 => "72h",
        168 => "7d",
        720 => "30d",
        _ => $"{hours}h"
    };

    /// <summary>
    /// Use this before storing a chosen window so that WindowFromHours and WindowLabel agree on it.
    /// </summary>
    public static int NormalizeWindowHours(int hours) => WindowHours.Contains(hours) ? hours : 72;

    /// <summary>PC Health now = only the last PcYellowWindowHours (yellow, from warnings or worse)
    /// and RedWindowHours (red, from critical events).</summary>
    public static LaneStatus LivePcHealth(IEnumerable<HealthEvent> events, DateTime now, AppSettings settings)
    {
        // The list is materialised once because it is filtered several times below.
        var pcEvents = events.Where(IsPcEvent).ToList();
        // Window settings are floored at 1 hour (or 1 day), so a zero or negative setting still
        // looks back; for example, RedWindowHours 0 gives a 1-hour red window.
        var redAfter = now.AddHours(-Math.Max(1, settings.RedWindowHours));
        var yellowAfter = now.AddHours(-Math.Max(1, settings.PcYellowWindowHours));
        var nvmeDayAfter = now.AddHours(-24);
        var nvmeWeekAfter = now.AddDays(-Math.Max(1, settings.NvmeRepeatDays));
        // A burst needs at least 2 NVMe events even when the setting is lower, so a single reset
        // never turns the lane red by itself.
        var burstThreshold = Math.Max(2, settings.NvmeBurstRedCount);
        // These NVMe counts ignore severity, so info-level NVMe events still count toward a burst.
        int nvmeLastDay = pcEvents.Count(e => e.Category == "NVMe" && e.Time >= nvmeDayAfter);
        int nvmeLastWeek = pcEvents.Count(e => e.Category == "NVMe" && e.Time >= nvmeWeekAfter);

        // Recent critical events only.
        var redPcIssues = pcEvents
            .Where(e => e.Severity == Severity.Critical && e.Time >= redAfter)
            .ToList();

        // Warnings and worse within the yellow window.
        var warnings = pcEvents
            .Where(e => e.Time >= yellowAfter && (e.Severity == Severity.Warning || e.Severity == Severity.Critical))
            .ToList();

        // Red is checked before yellow, and the burst reason takes priority over the first
        // critical title. For example, with a threshold of 3 and 3 NVMe events today, the reason
        // reads "3 NVMe controller resets in the last 24 hours." even when criticals exist. The
        // total count adds critical events to the NVMe events of the last day.
        if (redPcIssues.Count > 0 || nvmeLastDay >= burstThreshold)
        {
            var reason = nvmeLastDay >= burstThreshold
                ? $"{nvmeLastDay} NVMe controller resets in the last 24 hours."
                : redPcIssues[0].Title;
            return new LaneStatus(HealthLevel.Red, reason, "ALERT", redPcIssues.Count + nvmeLastDay, redPcIssues.Count, warnings.Count);
        }

        if (warnings.Count > 0 || nvmeLastWeek >= burstThreshold)
        {
            // The repeat-count reason is used only when the week's NVMe total reached the
            // threshold and none of the warnings is an NVMe event; otherwise the reason is the
            // title of the newest warning.
            var reason = nvmeLastWeek < burstThreshold || warnings.Any(e => e.Category == "NVMe" && e.Time >= yellowAfter)
                ? warnings.OrderByDescending(e => e.Time).FirstOrDefault()?.Title ?? "A hardware warning was logged recently."
                : $"{nvmeLastWeek} NVMe controller resets in the last {settings.NvmeRepeatDays} days.";
            return new LaneStatus(HealthLevel.Yellow, reason, "WARN", warnings.Count, 0, warnings.Count);
        }

        // Green requires no PC warning or critical in the yellow window, no critical in the red
        // window, and a weekly NVMe count below the threshold.
        return new LaneStatus(HealthLevel.Green, "No recent hardware or system issues.", "OK", 0, 0, 0);
    }

    /// <summary>Game Errors now = game crashes in the last GameErrorWindowDays days.</summary>
    public static LaneStatus LiveGameErrors(IEnumerable<HealthEvent> events, DateTime now, AppSettings settings)
    {
        // Days are floored at 1. The label is built from hours, so 1, 3, 7 and 30 days give "24h",
        // "72h", "7d" and "30d", while 2 days gives "48h".
        int days = Math.Max(1, settings.GameErrorWindowDays);
        return GameErrorsInWindow(events, now, TimeSpan.FromDays(days), WindowLabel(days * 24));
    }

    /// <summary>PC Health for an arbitrary window (the lane's display window, distinct from the live one).</summary>
    public static LaneStatus PcHealthInWindow(IEnumerable<HealthEvent> events, DateTime now, TimeSpan window, AppSettings settings)
    {
        var after = now - window;
        // Events are sorted newest first, so red[0] and yellow[0] give the most recent titles.
        var pcEvents = events.Where(IsPcEvent).Where(e => e.Time >= after).OrderByDescending(e => e.Time).ToList();
        var red = pcEvents.Where(e => e.Severity == Severity.Critical).ToList();
        // Unlike LivePcHealth, yellow here counts warnings only, because criticals are already
        // counted in red.
        var yellow = pcEvents.Where(e => e.Severity == Severity.Warning).ToList();
        // The NVMe count covers the whole display window rather than a fixed 24 hours, so a longer
        // window reaches the burst threshold more easily.
        var nvmeInWindow = pcEvents.Count(e => e.Category == "NVMe");
        var burstThreshold = Math.Max(2, settings.NvmeBurstRedCount);
        // Rounding absorbs fractional hours from the TimeSpan; for example, 7 days gives 168 and
        // the label "7d".
        string label = WindowLabel((int)Math.Round(window.TotalHours));

        if (red.Count > 0 || nvmeInWindow >= burstThreshold)
        {
            var reason = red.Count > 0 ? red[0].Title : $"{nvmeInWindow} NVMe controller resets in the last {label}.";
            return new LaneStatus(HealthLevel.Red, reason, "ALERT", pcEvents.Count, red.Count, yellow.Count);
        }
        if (yellow.Count > 0)
            return new LaneStatus(HealthLevel.Yellow, yellow[0].Title, "WARN", pcEvents.Count, 0, yellow.Count);
        return new LaneStatus(HealthLevel.Green, "No hardware or system issues in the last " + label + ".", "OK", 0, 0, 0);
    }

    /// <summary>Game Errors for an arbitrary window (the lane's display window).</summary>
    public static LaneStatus GameErrorsInWindow(IEnumerable<HealthEvent> events, DateTime now, TimeSpan window, string? label = null)
    {
        var after = now - window;
        // Crashes are not filtered by severity. Any crash makes this lane yellow, and the lane
        // never goes red.
        var crashes = events.Where(IsGameError).Where(e => e.Time >= after).ToList();
        label ??= WindowLabel((int)Math.Round(window.TotalHours));
        if (crashes.Count == 0)
            return new LaneStatus(HealthLevel.Green, "No game crashes in the last " + label + ".", "OK", 0, 0, 0);

        // Names are grouped case-insensitively and ordered by frequency, so the two most-crashed
        // games appear in the reason; for example, three "a.exe closed unexpectedly" and one "b"
        // give "a, b".
        var names = crashes
            .Select(g => ShortGameName(g.Title))
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .ToList();
        // The word "games" is used when every title was reduced to an empty name.
        var top = names.Count == 0 ? "games" : string.Join(", ", names.Take(2));
        var reason = crashes.Count == 1 ? $"1 game crash in the last {label} ({top})." : $"{crashes.Count} game crashes in the last {label} ({top}).";
        // The short label is the crash count itself.
        return new LaneStatus(HealthLevel.Yellow, reason, $"{crashes.Count}", crashes.Count, 0, crashes.Count);
    }

    private static string ShortGameName(string title)
    {
        // Removes " closed unexpectedly" anywhere in the title and then a trailing ".exe", so
        // "x.exe closed unexpectedly" becomes "x".
        var name = title.Replace(" closed unexpectedly", "", StringComparison.OrdinalIgnoreCase).Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
