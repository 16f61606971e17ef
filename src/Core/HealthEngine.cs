/*
 * Keeps one deduplicated, newest-first list of events. It builds the list at startup from a log
 * scan merged with the saved history file, then adds live log events and periodic sensor warnings
 * to it. After each change it recomputes the live and windowed verdicts for the PC and game lanes.
 * Live events and timer polls are posted to the dispatcher before they touch the list, and every
 * read or write of Events goes through _gate. Start must run before the watcher and timer produce
 * anything, and Dispose stops both and saves a last time.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace BrivoRo.Core;

public sealed class HealthEngine : IDisposable
{
    /// <summary>
    /// Provides both the startup scan and live log events; its callbacks are posted to _dispatcher
    /// before they touch engine state.
    /// </summary>
    private readonly EventWatcher _watcher;
    /// <summary>
    /// Ticks on the dispatcher at background priority, so the await continuation in
    /// RefreshHardwareAsync also resumes on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _hardwareTimer;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Shared by LoadHistory and SaveHistory so the file is read back with the same camel-case
    /// names it was written with; AppSettings uses it for settings.json too.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Guards Events and the values Recompute sets; readers copy under this lock before
    /// enumerating, since ObservableCollection is not thread-safe.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    public AppSettings Settings { get; }

    /// <summary>Every tracked event for this run (deduped).</summary>
    public ObservableCollection<HealthEvent> Events { get; } = new();

    public HardwareSnapshot? Hardware { get; private set; }

    public HealthLevel Level { get; private set; } = HealthLevel.Green;

    public string LevelReason { get; private set; } = "No problems found yet.";

    // --- split status ----------------------------------------------------
    public LaneStatus PcLive { get; private set; } = new(HealthLevel.Green, "No recent hardware or system issues.", "OK", 0, 0, 0);
    public LaneStatus GameLive { get; private set; } = new(HealthLevel.Green, "No game crashes in the last 7d.", "OK", 0, 0, 0);
    public LaneStatus WindowPc { get; private set; } = new(HealthLevel.Green, "No hardware or system issues in the last 72h.", "OK", 0, 0, 0);
    public LaneStatus WindowGames { get; private set; } = new(HealthLevel.Green, "No game crashes in the last 72h.", "OK", 0, 0, 0);
    /// <summary>
    /// Recompute re-reads and normalizes this from Settings.StatusWindowHours each time.
    /// </summary>
    public int SelectedWindowHours { get; private set; } = 72;
    public string StatusText { get; private set; } = "Starting…";

    /// <summary>
    /// Changed follows any state update; NewEvent fires only for newly added live log events, never
    /// for sensor events.
    /// </summary>
    public event Action? Changed;
    public event Action<HealthEvent>? NewEvent;

    public HealthEngine(AppSettings settings, Dispatcher dispatcher)
    {
        Settings = settings;
        _dispatcher = dispatcher;
        _watcher = new EventWatcher(settings);
        _watcher.EventArrived += OnLiveEvent;
        // Posted to the dispatcher so the status text and the Changed callback run on the UI
        // thread.
        _watcher.Status += msg => _dispatcher.BeginInvoke(() =>
        {
            StatusText = msg;
            Changed?.Invoke();
        });

        // A positive seconds setting wins, otherwise minutes are used with a one-minute floor,
        // then clamped to 5–300 s: seconds 0 and minutes 10 gives 600, clamped to 300; seconds 2
        // gives 5.
        var seconds = settings.HardwarePollSeconds > 0 ? settings.HardwarePollSeconds : Math.Max(1, settings.HardwarePollMinutes) * 60;
        _hardwareTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 5, 300)),
        };
        // The task is discarded; RefreshHardwareAsync turns a probe failure into a snapshot note
        // instead of letting it throw.
        _hardwareTimer.Tick += (_, _) => _ = RefreshHardwareAsync(raiseEvents: true);
    }

    /// <summary>
    /// Scans without touching Events; the result can be passed to Start as preScanned so Start
    /// skips its own scan.
    /// </summary>
    public List<HealthEvent> ScanLogs(int days) => _watcher.Scan(days).ToList();

    /// <summary>
    /// An explicit value is used as given; only the settings value is floored at 1, so LookbackDays
    /// 0 yields 1.
    /// </summary>
    public int StartLookbackDays(int? lookbackDays = null) => lookbackDays ?? Math.Max(1, Settings.LookbackDays);

    /// <summary>Scan logs, load hardware, start live watching.</summary>
    public void Start(int? lookbackDays = null, IReadOnlyList<HealthEvent>? preScanned = null)
    {
        var days = StartLookbackDays(lookbackDays);
        StatusText = $"Reading the last {days} days of logs…";
        Changed?.Invoke();

        var scanned = new List<HealthEvent>();
        string? failure = null;
        try
        {
            // A preScanned list replaces the scan entirely; if the scan throws, scanned stays
            // empty and startup continues with saved history alone.
            scanned = preScanned?.ToList() ?? _watcher.Scan(days).ToList();
        }
        catch (Exception ex)
        {
            failure = "Log scan failed: " + ex.Message;
        }

        var history = LoadHistory();
        // Keeps at least 90 days of merged events even when the scan covers fewer: days 7 keeps
        // the last 90 days, days 120 the last 120.
        var cutoff = DateTime.Now.AddDays(-Math.Max(days, 90));
        lock (_gate)
        {
            Events.Clear();
            // Scanned events precede history in the concatenation, so on a shared Key the scanned
            // copy is kept; sorting newest first sets the order Recent and SaveHistory rely on.
            foreach (var e in scanned.Concat(history).Where(e => e.Time >= cutoff).GroupBy(e => e.Key).Select(g => g.First()).OrderByDescending(e => e.Time))
            {
                Events.Add(e);
            }
        }

        // Probes synchronously so the first verdicts include sensor warnings; Changed is held back
        // and raised once at the end.
        RefreshHardware(raiseEvents: false);
        Recompute();
        // Saving at once rewrites the file from the merged list, dropping entries past the cutoff
        // or past the 500-entry cap.
        SaveHistory();

        // The watcher starts only after the merged list exists, so OnLiveEvent's Key check sees
        // the scanned events.
        try { _watcher.Start(); } catch (Exception ex) { failure = "Live watch failed: " + ex.Message; }
        _hardwareTimer.Start();

        // A scan or watch failure stays the status instead of the watching line.
        StatusText = failure ?? $"Watching event logs. {Events.Count} event(s) in the last {days} days.";
        Changed?.Invoke();
    }

    /// <summary>
    /// Filters to the selected window first, then takes the first count entries in list order,
    /// which puts the newest first.
    /// </summary>
    public IReadOnlyList<HealthEvent> Recent(int count = 25) => RecentInWindow().Take(count).ToList();

    public IReadOnlyList<HealthEvent> RecentInWindow()
    {
        // Uses the same window as the WindowPc and WindowGames lanes.
        var after = DateTime.Now - StatusMath.WindowFromHours(SelectedWindowHours);
        lock (_gate)
        {
            return Events.Where(e => e.Time >= after).ToList();
        }
    }

    public IReadOnlyList<HealthEvent> History()
    {
        // Fixed 30-day span, independent of the selected window and the lookback.
        var after = DateTime.Now.AddDays(-30);
        lock (_gate)
        {
            return Events.Where(e => e.Time >= after).ToList();
        }
    }

    public IReadOnlyList<HealthEvent> All()
    {
        lock (_gate)
        {
            return Events.ToList();
        }
    }

    public void SetSelectedWindowHours(int hours)
    {
        // Normalized once so the stored setting, this property and the recomputed lanes all use
        // the same value; the setting is saved before lanes are recomputed.
        Settings.StatusWindowHours = StatusMath.NormalizeWindowHours(hours);
        SelectedWindowHours = Settings.StatusWindowHours;
        Settings.Save();
        Recompute();
        Changed?.Invoke();
    }

    public string BuildSummary(int days) => SummaryWriter.Build(this, days);

    // --- live handling ---------------------------------------------------
    private void OnLiveEvent(HealthEvent ev)
    {
        // On the dispatcher, an event whose Key is already listed is dropped silently; a new one
        // goes to the front, then verdicts are recomputed, history is saved, and Changed fires
        // before NewEvent.
        _dispatcher.BeginInvoke(() =>
        {
            lock (_gate)
            {
                if (Events.Any(x => x.Key == ev.Key))
                {
                    return;
                }
                Events.Insert(0, ev);
            }

            Recompute();
            SaveHistory();
            StatusText = ev.Title;
            Changed?.Invoke();
            NewEvent?.Invoke(ev);
        });
    }

    /// <summary>
    /// Reads sensors on a thread-pool thread; from a timer tick the await resumes on the
    /// dispatcher, so ApplyHardware changes Events on the UI thread. A throwing probe becomes an
    /// empty snapshot with the error in Notes.
    /// </summary>
    private async Task RefreshHardwareAsync(bool raiseEvents)
    {
        HardwareSnapshot snap;
        try
        {
            snap = await Task.Run(HardwareProbe.Read);
        }
        catch (Exception ex)
        {
            snap = new HardwareSnapshot { Notes = "Hardware check failed: " + ex.Message };
        }

        ApplyHardware(snap, raiseEvents);
    }

    /// <summary>
    /// Blocking variant used by Start, with the same failure handling as the async one.
    /// </summary>
    private void RefreshHardware(bool raiseEvents)
    {
        HardwareSnapshot snap;
        try
        {
            snap = HardwareProbe.Read();
        }
        catch (Exception ex)
        {
            snap = new HardwareSnapshot { Notes = "Hardware check failed: " + ex.Message };
        }
        ApplyHardware(snap, raiseEvents);
    }

    /// <summary>
    /// Always recomputes the lanes, even when no sensor event is added; Changed is raised only when
    /// raiseEvents is true.
    /// </summary>
    private void ApplyHardware(HardwareSnapshot snap, bool raiseEvents)
    {
        Hardware = snap;
        var sensorEvents = HardwareEvents(Hardware, Settings);
        if (sensorEvents.Count > 0)
        {
            lock (_gate)
            {
                // Sensor events match on Category and Title within six hours, not on Key, because
                // each poll carries a new time. A GPU warning at 10:00 blocks repeats until 16:00.
                // Warning and Critical titles differ, so an escalation is still added.
                foreach (var ev in sensorEvents)
                {
                    // Avoid piling duplicates of the same sensor warning.
                    if (!Events.Any(x => x.Category == ev.Category && x.Title == ev.Title && DateTime.Now - x.Time < TimeSpan.FromHours(6)))
                    {
                        Events.Insert(0, ev);
                    }
                }
            }
        }

        Recompute();
        if (raiseEvents)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Turn a hardware snapshot into banner events (temps, disk health).</summary>
    public static List<HealthEvent> HardwareEvents(HardwareSnapshot? snap, AppSettings settings)
    {
        var list = new List<HealthEvent>();
        if (snap is null)
        {
            return list;
        }
        var now = snap.Time;

        if (snap.Gpu is { } g)
        {
            if (g.TempC >= settings.GpuCritTempC)
            {
                list.Add(Sensor(now, Severity.Critical, "Hardware", $"{g.Name} is very hot",
                    $"The GPU is at {g.TempC:0}°C, which is above {settings.GpuCritTempC}°C.",
                    "Pause a heavy game, check airflow and the GPU fans, and let it cool down."));
            }
            else if (g.TempC >= settings.GpuWarnTempC)
            {
                list.Add(Sensor(now, Severity.Warning, "Hardware", $"{g.Name} is running hot",
                    $"The GPU is at {g.TempC:0}°C.",
                    "Check airflow and fan curves. Pause a heavy game if it keeps climbing."));
            }
        }

        if (snap.CpuTempC is { } c)
        {
            if (c >= settings.CpuCritTempC)
            {
                list.Add(Sensor(now, Severity.Critical, "Hardware", "CPU is very hot",
                    $"The CPU is at {c}°C, at or above {settings.CpuCritTempC}°C.",
                    "Let the PC cool down and check that the cooler is seated and the fans are spinning."));
            }
            else if (c >= settings.CpuWarnTempC)
            {
                list.Add(Sensor(now, Severity.Warning, "Hardware", "CPU is running hot",
                    $"The CPU is at {c}°C. This chip is fine into the mid-80s, but it is getting close to its limit.",
                    "Check airflow and that the cooler fans are working."));
            }
        }

        foreach (var drive in snap.Drives)
        {
            // Health matches only these two values, ignoring case; any other status adds nothing.
            // Health and temperature are checked separately, so one drive can add two events.
            var bad = drive.Health.Equals("Unhealthy", StringComparison.OrdinalIgnoreCase);
            var watch = drive.Health.Equals("Warning", StringComparison.OrdinalIgnoreCase);
            if (bad)
            {
                list.Add(Sensor(now, Severity.Critical, "Disk", $"{drive.Name} is not healthy",
                    $"Windows reported the drive '{drive.Name}' as {drive.Health}.",
                    "Back up that drive and run a manufacturer diagnostic. Don't wait on this."));
            }
            else if (watch)
            {
                list.Add(Sensor(now, Severity.Warning, "Disk", $"{drive.Name} has a health warning",
                    $"Windows reported the drive '{drive.Name}' as {drive.Health}.",
                    "Back up that drive and watch it closely."));
            }

            if (drive.TempC is { } t)
            {
                if (t >= settings.DriveCritTempC)
                {
                    list.Add(Sensor(now, Severity.Critical, "Disk", $"{drive.Name} is very hot",
                        $"The drive '{drive.Name}' is at {t}°C.",
                        "Check case airflow. If this is the boot NVMe drive, give it a minute under lower load and recopy the summary if it stays hot."));
                }
                else if (t >= settings.DriveWarnTempC)
                {
                    list.Add(Sensor(now, Severity.Warning, "Disk", $"{drive.Name} is running hot",
                        $"The drive '{drive.Name}' is at {t}°C.",
                        "Check airflow around the drive. NVMe drives can run warm, but this is getting high."));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Marks the event as sensor-made through Provider, with no log event or record id.
    /// </summary>
    private static HealthEvent Sensor(DateTime time, Severity sev, string cat, string title, string summary, string next) => new()
    {
        Time = time,
        Severity = sev,
        Category = cat,
        Title = title,
        Summary = summary,
        NextStep = next,
        Provider = "HardwareProbe",
        EventId = 0,
        RecordId = null,
    };

    /// <summary>
    /// All four lanes are built from one copy of Events and one timestamp so they agree. Only the
    /// live PC lane sets Level and LevelReason; game crashes never change the overall level.
    /// </summary>
    private void Recompute()
    {
        lock (_gate)
        {
            var now = DateTime.Now;
            SelectedWindowHours = StatusMath.NormalizeWindowHours(Settings.StatusWindowHours);
            var all = Events.ToList();

            PcLive = StatusMath.LivePcHealth(all, now, Settings);
            GameLive = StatusMath.LiveGameErrors(all, now, Settings);

            var window = StatusMath.WindowFromHours(SelectedWindowHours);
            WindowPc = StatusMath.PcHealthInWindow(all, now, window, Settings);
            WindowGames = StatusMath.GameErrorsInWindow(all, now, window, null);

            Level = PcLive.Level;
            LevelReason = PcLive.Reason;
        }
    }

    private static HealthEvent? Latest(IEnumerable<HealthEvent> events, Severity? sev, DateTime after) =>
        events.Where(e => e.Time >= after && (sev is null || e.Severity == sev)).OrderByDescending(e => e.Time).FirstOrDefault();

    /// <summary>
    /// A missing file, unreadable JSON or a null result all yield an empty list, so startup never
    /// fails on history.
    /// </summary>
    private List<HealthEvent> LoadHistory()
    {
        try
        {
            if (!File.Exists(AppSettings.HistoryPath))
            {
                return new();
            }
            return JsonSerializer.Deserialize<List<HealthEvent>>(File.ReadAllText(AppSettings.HistoryPath), JsonOptions) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Writes the first 500 entries in list order; later ones are not kept for the next run. The
    /// copy is taken under the lock and the file is written outside it, and any failure is ignored.
    /// </summary>
    private void SaveHistory()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataDirectory);
            List<HealthEvent> snapshot;
            lock (_gate)
            {
                snapshot = Events.Take(500).ToList();
            }
            File.WriteAllText(AppSettings.HistoryPath, JsonSerializer.Serialize(snapshot, JsonOptions));
        }
        catch
        {
            // History is best-effort.
        }
    }

    /// <summary>
    /// Stops the timer and the watcher, then saves once more; repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _hardwareTimer.Stop();
        _watcher.Dispose();
        SaveHistory();
    }
}
