/*
 * Checks StatusMath's lane ratings against a fixed Now, so every window edge is an exact hour
 * count. In LivePcHealth a critical 2 hours old turns the PC lane red, one 30 hours old only
 * yellow, and one 80 hours old leaves it green. NVMe resets counted over 24 hours or 7 days can
 * raise either level. The InWindow methods rate one span the caller chooses. The window helpers
 * keep the allowed hour counts and fall back to 72 hours for any other.
 */
using BrivoRo.Core;
using Xunit;

namespace BrivoRo.Tests;

public class StatusMathTests
{
    /// <summary>
    /// A fixed time keeps every hours-ago offset exact, whatever the clock says.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 16, 12, 0, 0);

    private static HealthEvent Ev(double hoursAgo, Severity severity, string category = "System", string title = "Issue") =>
        new() { Time = Now.AddHours(-hoursAgo), Severity = severity, Category = category, Title = title };

    private static HealthEvent Nvme(double hoursAgo) => Ev(hoursAgo, Severity.Warning, "NVMe", "NVMe reset");

    [Fact]
    public void LivePcHealth_RatesCriticalsInTheRedWindowAndWarningsInTheYellowWindow()
    {
        var settings = new AppSettings();

        // Both events lie in the red window, so the critical decides the level and its title
        // becomes the reason.
        var red = StatusMath.LivePcHealth(new[] { Ev(2, Severity.Critical, title: "Blue screen"), Ev(3, Severity.Warning) }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Red, "Blue screen", "ALERT", 1, 1, 2), red);

        // A critical past the red window but inside the yellow one only warns.
        var yellow = StatusMath.LivePcHealth(new[] { Ev(30, Severity.Critical, title: "Old crash"), Ev(50, Severity.Warning, title: "Older") }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Yellow, "Old crash", "WARN", 2, 0, 2), yellow);

        // Old events, info events and game crashes leave the PC lane green.
        var green = StatusMath.LivePcHealth(new[] { Ev(80, Severity.Critical), Ev(1, Severity.Info), Ev(1, Severity.Critical, "Crash") }, Now, settings);
        Assert.Equal(HealthLevel.Green, green.Level);
        Assert.Equal("No recent hardware or system issues.", green.Reason);
    }

    [Fact]
    public void LivePcHealth_NvmeBurstTurnsRedAndRepeatsTurnYellow()
    {
        var settings = new AppSettings();

        // Three NVMe resets within 24 hours make a burst, and the burst reason is given ahead of
        // the blue screen's title.
        var burst = StatusMath.LivePcHealth(new[] { Nvme(1), Nvme(5), Nvme(20), Ev(2, Severity.Critical, title: "Blue screen") }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Red, "3 NVMe controller resets in the last 24 hours.", "ALERT", 4, 1, 4), burst);

        // All three resets are older than the yellow window but within 7 days, so the lane turns
        // yellow with the repeat reason.
        var repeats = StatusMath.LivePcHealth(new[] { Nvme(100), Nvme(120), Nvme(140) }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Yellow, "3 NVMe controller resets in the last 7 days.", "WARN", 0, 0, 0), repeats);

        // With an NVMe warning in the yellow window, the newest warning's title is the reason.
        var recent = StatusMath.LivePcHealth(new[] { Nvme(48), Nvme(120), Nvme(140) }, Now, settings);
        Assert.Equal("NVMe reset", recent.Reason);

        // A burst needs two events even when the setting asks for one.
        settings.NvmeBurstRedCount = 1;
        Assert.Equal(HealthLevel.Yellow, StatusMath.LivePcHealth(new[] { Nvme(1) }, Now, settings).Level);
    }

    [Fact]
    public void LiveGameErrors_NamesTheMostCrashedGamesAndCountsThem()
    {
        var settings = new AppSettings();
        HealthEvent Crash(double hoursAgo, string app) => Ev(hoursAgo, Severity.Warning, "crash", app + " closed unexpectedly");

        // a.exe, A.EXE and a.exe count as one game with three crashes once ".exe" is dropped and
        // case ignored, so a is named first; old.exe at 200 hours is past the 7-day window, and
        // the critical System event is not a crash.
        var lane = StatusMath.LiveGameErrors(new[] { Crash(1, "b.exe"), Crash(2, "a.exe"), Crash(3, "A.EXE"), Crash(4, "c"), Crash(5, "a.exe"), Crash(200, "old.exe"), Ev(1, Severity.Critical) }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Yellow, "5 game crashes in the last 7d (a, b).", "5", 5, 0, 5), lane);

        // A single crash reads "crash", not "crashes".
        Assert.Equal("1 game crash in the last 7d (x).", StatusMath.LiveGameErrors(new[] { Crash(1, "x.exe") }, Now, settings).Reason);

        // A 2-day window is labelled 48h, and the 50-hour-old crash falls outside it, so the lane
        // is green with OK.
        settings.GameErrorWindowDays = 2;
        var none = StatusMath.LiveGameErrors(new[] { Crash(50, "x.exe") }, Now, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Green, "No game crashes in the last 48h.", "OK", 0, 0, 0), none);
    }

    [Fact]
    public void InWindow_RatesOverTheChosenWindow()
    {
        var settings = new AppSettings();
        var week = TimeSpan.FromDays(7);

        // Over a chosen window, any critical inside it turns the lane red however old it is; the
        // 200-hour critical lies past 7 days and is left out.
        var red = StatusMath.PcHealthInWindow(new[] { Ev(100, Severity.Critical, title: "Bad block"), Ev(50, Severity.Warning), Ev(200, Severity.Critical) }, Now, week, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Red, "Bad block", "ALERT", 2, 1, 1), red);

        // NVMe events over the whole window count toward the burst.
        var burst = StatusMath.PcHealthInWindow(new[] { Nvme(30), Nvme(90), Nvme(150) }, Now, week, settings);
        // The 7-day span is labelled 7d in the reason.
        Assert.Equal(new LaneStatus(HealthLevel.Red, "3 NVMe controller resets in the last 7d.", "ALERT", 3, 0, 3), burst);

        // Between two warnings, the newer one names the reason.
        var yellow = StatusMath.PcHealthInWindow(new[] { Ev(10, Severity.Warning, title: "Newer"), Ev(20, Severity.Warning, title: "Older") }, Now, week, settings);
        Assert.Equal(new LaneStatus(HealthLevel.Yellow, "Newer", "WARN", 2, 0, 2), yellow);

        // A 30-hour-old critical lies outside a 24-hour window, and GameErrorsInWindow takes no
        // settings.
        Assert.Equal("No hardware or system issues in the last 24h.", StatusMath.PcHealthInWindow(new[] { Ev(30, Severity.Critical) }, Now, TimeSpan.FromHours(24), settings).Reason);
        Assert.Equal("No game crashes in the last 30d.", StatusMath.GameErrorsInWindow(Array.Empty<HealthEvent>(), Now, TimeSpan.FromDays(30)).Reason);
    }

    [Fact]
    public void WindowHelpers_FallBackTo72Hours()
    {
        // WindowLabel gives 30d for 720 but 48h for 48, and it labels 48 without first falling
        // back to 72 as the other two helpers do.
        Assert.Equal(TimeSpan.FromDays(7), StatusMath.WindowFromHours(168));
        Assert.Equal(TimeSpan.FromHours(72), StatusMath.WindowFromHours(48));
        Assert.Equal("30d", StatusMath.WindowLabel(720));
        Assert.Equal("48h", StatusMath.WindowLabel(48));
        Assert.Equal(24, StatusMath.NormalizeWindowHours(24));
        Assert.Equal(72, StatusMath.NormalizeWindowHours(48));
    }
}
