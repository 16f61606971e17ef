/*
 * Feeds HardwareProbe.Read through the WMI JSON file and the STUB_GPU and STUB_CPU_TEMP variables,
 * then checks how drives are joined, ordered and rated and which CPU temperature source is used.
 * ACPI zones win over the AMD Ryzen Master reading, and the Windows thermal zone counter is read
 * when it is the only source. The last two tests build snapshots by hand to check the StatusLines
 * text and the temperature and health thresholds of HealthEngine.HardwareEvents.
 */
using BrivoRo.Core;
using Xunit;

namespace BrivoRo.Tests;

public class HardwareTests
{
    public HardwareTests() => TestEnvironment.Reset();

    /// <summary>
    /// Reset deletes this file, so a test that writes none runs with WMI unavailable.
    /// </summary>
    private static void WriteWmi(string json) => File.WriteAllText(TestEnvironment.WmiFile, json);

    /// <summary>
    /// Raw JSON members without braces, so each test wraps them and can add more classes; DeviceId
    /// 9 in the counters matches no physical disk, and disk 1 has no MSFT_Disk row.
    /// </summary>
    private const string Disks = """
        "MSFT_PhysicalDisk": [
          { "DeviceId": "0", "FriendlyName": "Data HDD", "HealthStatus": 0, "BusType": 11 },
          { "DeviceId": "1", "FriendlyName": "Samsung 990 PRO", "HealthStatus": 1, "BusType": 17 },
          { "DeviceId": "2", "FriendlyName": "Archive", "HealthStatus": 0, "BusType": 11 }
        ],
        "MSFT_Disk": [ { "Number": 0, "IsSystem": false, "IsBoot": false }, { "Number": 2, "IsSystem": false, "IsBoot": false } ],
        "MSFT_StorageReliabilityCounter": [
          { "DeviceId": "1", "Temperature": 41 }, { "DeviceId": "0", "Temperature": 0 }, { "DeviceId": "2", "Temperature": 150 }, { "DeviceId": "9", "Temperature": 30 }
        ]
        """;

    [Fact]
    public void Read_JoinsDrivesToTemperaturesAndReadsGpuAndCpu()
    {
        // Zones are in tenths of a Kelvin: 3231 gives 323.1 − 273.15 = 49.95, about 50 °C, while
        // 2000 gives −73.15 °C and is dropped.
        WriteWmi("{" + Disks + """
            , "MSAcpi_ThermalZoneTemperature": [ { "CurrentTemperature": 3231 }, { "CurrentTemperature": 2000 } ] }
            """);
        // The GPU reading is a name and a temperature separated by a comma.
        Environment.SetEnvironmentVariable("STUB_GPU", "NVIDIA GeForce RTX 4070, 61");
        Environment.SetEnvironmentVariable("STUB_CPU_TEMP", "70.5");

        var snap = HardwareProbe.Read();

        // No disk is flagged, so the NVMe disk is promoted to boot disk and comes first.
        Assert.Equal(new[] { "Samsung 990 PRO", "Archive", "Data HDD" }, snap.Drives.Select(d => d.Name));
        // Counter temperatures of 0 and 150 come back as null; only the 41 for DeviceId 1 is kept.
        Assert.Equal(new int?[] { 41, null, null }, snap.Drives.Select(d => d.TempC));
        Assert.Equal(new[] { true, false, false }, snap.Drives.Select(d => d.IsBoot));
        // HealthStatus 0 reads as Healthy and 1 as Warning, and BusType 17 reads as NVMe.
        Assert.Equal(new[] { "Warning", "Healthy", "Healthy" }, snap.Drives.Select(d => d.Health));
        Assert.Equal("NVMe", snap.Drives[0].BusType);
        Assert.Equal("NVIDIA GeForce RTX 4070", snap.Gpu?.Name);
        Assert.Equal(61.0, snap.Gpu?.TempC);
        // The ACPI zone (tenths of a Kelvin) wins over the Ryzen tool; the implausible zone is skipped.
        Assert.Equal(50, snap.CpuTempC);
        Assert.Equal("ACPI thermal zone", snap.CpuTempSource);
        Assert.Null(snap.Notes);
    }

    [Fact]
    public void Read_PutsTheFlaggedBootDiskFirstAndFallsBackToRyzenMaster()
    {
        // Flagging Archive (Number 2) as the system disk makes it the boot disk; the other drives
        // follow in name order, here as in the first test.
        WriteWmi("{" + Disks.Replace("\"Number\": 2, \"IsSystem\": false", "\"Number\": 2, \"IsSystem\": true") + "}");
        // 52.875 rounds to 53, and with no thermal zone in the WMI file the CPU reading falls back
        // to this value; STUB_GPU stays unset, so Gpu is null.
        Environment.SetEnvironmentVariable("STUB_CPU_TEMP", "52.875");

        var snap = HardwareProbe.Read();

        Assert.Equal(new[] { "Archive", "Data HDD", "Samsung 990 PRO" }, snap.Drives.Select(d => d.Name));
        Assert.Equal(new[] { true, false, false }, snap.Drives.Select(d => d.IsBoot));
        Assert.Null(snap.Gpu);
        Assert.Equal(53, snap.CpuTempC);
        Assert.Equal("AMD Ryzen Master", snap.CpuTempSource);
    }

    [Fact]
    public void Read_TakesTheWindowsThermalZoneCounterInKelvin()
    {
        // The counter is in whole Kelvin: 318 K is about 45 °C, while 40 K is far below any real
        // temperature and is skipped.
        WriteWmi("""{ "Win32_PerfFormattedData_Counters_ThermalZoneInformation": [ { "Name": "TZ0", "Temperature": 318 }, { "Name": "TZ1", "Temperature": 40 } ] }""");

        var snap = HardwareProbe.Read();

        Assert.Equal(45, snap.CpuTempC);
        Assert.Equal("Windows thermal zone", snap.CpuTempSource);
    }

    [Fact]
    public void Read_WithoutWmiNotesTheGapAndShowsNoDrives()
    {
        // Reset removed the WMI file, so the searcher throws, and its message ends up in Notes
        // instead of failing Read.
        var snap = HardwareProbe.Read();

        Assert.Empty(snap.Drives);
        Assert.Null(snap.CpuTempC);
        Assert.Equal("Drive health could not be read: WMI is not available.", snap.Notes);
        Assert.Equal(new[] { "CPU temp unavailable" }, snap.StatusLines());
    }

    [Fact]
    public void StatusLines_DescribeCpuGpuAndEachDrive()
    {
        // A GPU with an empty name prints as GPU, 60.6 rounds to 61, and a drive with neither
        // temperature nor health prints as Unknown.
        var snap = new HardwareSnapshot
        {
            CpuTempC = 52,
            Gpu = new GpuReading { Name = "", TempC = 60.6 },
            Drives = new[] { new DriveReading { Name = "Disk", TempC = 41, Health = "Healthy" }, new DriveReading { Name = "USB" } },
        };

        Assert.Equal(new[] { "CPU 52°C", "GPU 61°C", "Disk 41°C Healthy", "USB Unknown" }, snap.StatusLines());
    }

    [Fact]
    public void HardwareEvents_FollowTheTemperatureSettings()
    {
        var settings = new AppSettings();
        HardwareSnapshot Snap(int? cpu = null, double? gpu = null, int? drive = null, string health = "Healthy") => new()
        {
            CpuTempC = cpu,
            Gpu = gpu is { } g ? new GpuReading { Name = "RTX", TempC = g } : null,
            Drives = new[] { new DriveReading { Name = "SSD", TempC = drive, Health = health } },
        };
        (Severity, string, string)[] Rate(HardwareSnapshot snap) =>
            HealthEngine.HardwareEvents(snap, settings).Select(e => (e.Severity, e.Category, e.Title)).ToArray();

        // With default settings the GPU warns at 83 but not at 82.9 and is critical at 90, the CPU
        // warns at 90 but not at 89 and is critical at 95, and a drive warns at 65 but not at 64
        // and is critical at 75.
        Assert.Equal(new[] { (Severity.Critical, "Hardware", "RTX is very hot") }, Rate(Snap(gpu: 90)));
        Assert.Equal(new[] { (Severity.Warning, "Hardware", "RTX is running hot") }, Rate(Snap(gpu: 83)));
        Assert.Equal(new[] { (Severity.Critical, "Hardware", "CPU is very hot") }, Rate(Snap(cpu: 95)));
        Assert.Equal(new[] { (Severity.Warning, "Hardware", "CPU is running hot") }, Rate(Snap(cpu: 90)));
        Assert.Empty(Rate(Snap(cpu: 89, gpu: 82.9, drive: 64)));
        // A drive's health event comes before its temperature event, and the lower-case "warning"
        // below still counts as a health warning.
        Assert.Equal(new[] { (Severity.Critical, "Disk", "SSD is not healthy"), (Severity.Critical, "Disk", "SSD is very hot") }, Rate(Snap(drive: 75, health: "Unhealthy")));
        Assert.Equal(new[] { (Severity.Warning, "Disk", "SSD has a health warning"), (Severity.Warning, "Disk", "SSD is running hot") }, Rate(Snap(drive: 65, health: "warning")));
        // A null snapshot yields no events.
        Assert.Empty(HealthEngine.HardwareEvents(null, settings));

        // Lowering CpuWarnTempC moves the CPU warning threshold, so 70 now warns; sensor events
        // carry HardwareProbe as their provider.
        settings.CpuWarnTempC = 60;
        var ev = Assert.Single(HealthEngine.HardwareEvents(Snap(cpu: 70), settings));
        Assert.Equal(("HardwareProbe", Severity.Warning), (ev.Provider, ev.Severity));
    }
}
