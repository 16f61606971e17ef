/*
 * Checks that AppSettings round-trips through settings.json in its data folder, and that a file
 * which does not parse loads as the defaults.
 */
using BrivoRo.Core;
using Xunit;

namespace BrivoRo.Tests;

public class AppSettingsTests
{
    public AppSettingsTests() => TestEnvironment.Reset();

    [Fact]
    public void SaveThenLoad_KeepsTheSettingsInTheDataFolder()
    {
        // TestEnvironment points XDG_DATA_HOME at Root/data, which .NET on Linux uses as local
        // application data, so DataDirectory lands under the temporary folder.
        Assert.Equal(Path.Combine(TestEnvironment.Root, "data", "DDWatchdog"), AppSettings.DataDirectory);
        Assert.Equal(Path.Combine(AppSettings.DataDirectory, "history.json"), AppSettings.HistoryPath);

        new AppSettings { CpuWarnTempC = 80, StatusWindowHours = 24 }.Save();
        var loaded = AppSettings.Load();

        // LookbackDays was left unset, so 7 is its default coming back through the file.
        Assert.Equal((80, 24, 7), (loaded.CpuWarnTempC, loaded.StatusWindowHours, loaded.LookbackDays));
        Assert.Contains("\"cpuWarnTempC\": 80", File.ReadAllText(Path.Combine(AppSettings.DataDirectory, "settings.json")));
    }

    [Fact]
    public void Load_GivesTheDefaultsForACorruptFile()
    {
        Directory.CreateDirectory(AppSettings.DataDirectory);
        File.WriteAllText(Path.Combine(AppSettings.DataDirectory, "settings.json"), "{ not json");

        var loaded = AppSettings.Load();

        Assert.Equal((90, 72, 7), (loaded.CpuWarnTempC, loaded.StatusWindowHours, loaded.LookbackDays));
    }
}
