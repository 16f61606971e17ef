/*
 * The user's settings, kept as camel-case JSON in settings.json inside the data folder beside the
 * history file. Defaults agree with the engine's opening lane texts and TempScale's colour stops.
 */
using System.IO;
using System.Text.Json;

namespace BrivoRo.Core;

public sealed class AppSettings
{
    /// <summary>DDWatchdog under the user's local application data.</summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DDWatchdog");

    public static string HistoryPath => Path.Combine(DataDirectory, "history.json");

    private static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public int LookbackDays { get; set; } = 7;

    public int HardwarePollSeconds { get; set; } = 0;

    public int HardwarePollMinutes { get; set; } = 1;

    public int StatusWindowHours { get; set; } = 72;

    public int CpuWarnTempC { get; set; } = 90;

    public int CpuCritTempC { get; set; } = 95;

    public int GpuWarnTempC { get; set; } = 83;

    public int GpuCritTempC { get; set; } = 90;

    public int DriveWarnTempC { get; set; } = 65;

    public int DriveCritTempC { get; set; } = 75;

    public int RedWindowHours { get; set; } = 24;

    public int PcYellowWindowHours { get; set; } = 72;

    public int NvmeRepeatDays { get; set; } = 7;

    public int NvmeBurstRedCount { get; set; } = 3;

    public int GameErrorWindowDays { get; set; } = 7;

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new();
            }
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), HealthEngine.JsonOptions) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, HealthEngine.JsonOptions));
        }
        catch
        {
            // Settings are best-effort, like the history file.
        }
    }
}
