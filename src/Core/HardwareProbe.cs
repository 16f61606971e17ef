/*
 * Gathers one snapshot of machine health. Read calls the drive, GPU and CPU readers in a fixed
 * order, and all of them share one notes list, so failures are recorded there instead of thrown.
 * Drives come from three Windows Storage WMI queries joined by device id. The GPU reading comes
 * from one nvidia-smi run, and the CPU temperature from the first of four sources that yields a
 * plausible value. The only state kept between calls is the cached Ryzen Master CLI path.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrivoRo.Core;

/// <summary>
/// Read-only hardware telemetry: storage health + temperature, GPU temperature, and an
/// approximate CPU temperature.
///
/// CPU-temp sources are tried in order: ACPI -&gt; Windows performance counters -&gt; HWiNFO
/// -&gt; AMD Ryzen Master's CLI (<c>AMDRyzenMasterCLI --api GetPMTableData</c>).
/// Every source is best-effort and independent: a source that is missing or fails is
/// skipped rather than failing the whole probe.
/// </summary>
public static class HardwareProbe
{
    /// <summary>
    /// Each reader catches its own errors, so a failure leaves its field empty or null and adds a
    /// note without stopping the other readers; Notes joins entries with two spaces and stays null
    /// when nothing was recorded.
    /// </summary>
    public static HardwareSnapshot Read()
    {
        var notes = new List<string>();
        var drives = ReadDrives(notes);
        var gpu = ReadGpu(notes);
        var (cpu, source) = ReadCpuTemp(notes);
        return new HardwareSnapshot
        {
            Time = DateTime.Now,
            Drives = drives,
            Gpu = gpu,
            CpuTempC = cpu,
            CpuTempSource = source,
            Notes = notes.Count == 0 ? null : string.Join("  ", notes),
        };
    }

    /// <summary>
    /// Joins MSFT_PhysicalDisk rows with MSFT_Disk boot flags and MSFT_StorageReliabilityCounter
    /// rows on a case-insensitive device id, so a disk gets a temperature only when both queries
    /// report the same id. A failure of either disk query is caught at the end, adds a note, and
    /// returns whatever was collected, which may be empty.
    /// </summary>
    static List<DriveReading> ReadDrives(List<string> notes)
    {
        var result = new List<DriveReading>();
        try
        {
            // IsSystem (OS volume) / IsBoot (physical disk the firmware boots from) live on
            // MSFT_Disk, whose Number is the physical disk's DeviceId.
            var bootDisks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var searcher = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_Disk"))
            {
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        if (IsTruthy(obj["IsSystem"]) || IsTruthy(obj["IsBoot"])) bootDisks.Add(obj["Number"]?.ToString() ?? "");
                    }
                }
            }

            // Physical disks and their firmware/OS health verdict.
            var physical = new Dictionary<string, (string Name, string Health, string? Bus, bool IsBoot)>(StringComparer.OrdinalIgnoreCase);
            using (var searcher = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
            {
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        // Falls back to ObjectId, then to the empty string, so disks lacking both
                        // ids share one key.
                        var deviceId = obj["DeviceId"]?.ToString() ?? obj["ObjectId"]?.ToString() ?? "";
                        var name = obj["FriendlyName"]?.ToString() ?? "Disk";
                        var health = HealthName(obj["HealthStatus"]);
                        var bus = BusName(obj["BusType"]);
                        var isBoot = bootDisks.Contains(deviceId);
                        // Indexer assignment rather than Add, so a repeated key replaces the
                        // earlier disk instead of throwing.
                        physical[deviceId] = (name, health, bus, isBoot);
                    }
                }
            }

            // Temps from MSFT_StorageReliabilityCounter.
            var temps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // This inner try keeps a failing temperature query from discarding the disk list
            // already built; those disks then just have no temperature.
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_StorageReliabilityCounter");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        var id = obj["DeviceId"]?.ToString() ?? "";
                        // Only integer types are accepted, so null or any other type leaves the
                        // disk without a temperature.
                        if (obj["Temperature"] is uint or int or ushort or short or byte)
                        {
                            var t = Convert.ToInt32(obj["Temperature"]);
                            // Zero and values of 150 or more are dropped, e.g. 0 or 255 gives no
                            // temperature while 42 is kept.
                            if (t > 0 && t < 150) temps[id] = t;
                        }
                    }
                }
            }
            catch
            {
                notes.Add("Drive temperature is not available from Windows Storage.");
            }

            if (physical.Count == 0)
            {
                // Don't present a misleading "healthy" disk when the WMI query returned
                // nothing; surface the gap and show no drives.
                notes.Add("Windows Storage did not return any physical disks.");
                return result;
            }

            foreach (var (key, disk) in physical)
            {
                // On a miss TryGetValue leaves temp at 0, so ContainsKey decides between the value
                // and null; a stored temperature is never 0 because the filter above rejects it.
                temps.TryGetValue(key, out var temp);
                result.Add(new DriveReading
                {
                    Name = disk.Name, Health = disk.Health, BusType = disk.Bus, IsBoot = disk.IsBoot,
                    TempC = temps.ContainsKey(key) ? temp : null,
                });
            }

            // No disk has the system volume (unusual VM/layout): fall back to the NVMe
            // disk, which is almost always the boot device on modern machines.
            if (result.All(d => !d.IsBoot))
            {
                // Only the first NVMe disk in query order is promoted; with no NVMe disk, none is
                // marked as boot.
                var nvme = result.FirstOrDefault(d => string.Equals(d.BusType, "NVMe", StringComparison.OrdinalIgnoreCase));
                if (nvme != null)
                {
                    // The old reading is replaced by a copy with IsBoot set; the index 0 position
                    // is then settled by the sort at the end anyway.
                    result.Remove(nvme);
                    result.Insert(0, new DriveReading
                    {
                        Name = nvme.Name, Health = nvme.Health, BusType = nvme.BusType,
                        IsBoot = true, TempC = nvme.TempC,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            notes.Add($"Drive health could not be read: {Short(ex.Message)}");
        }
        // Boot disks come first, whether flagged by the query or by the NVMe fallback, then by
        // name with the default string comparer.
        return result
            .OrderByDescending(d => d.IsBoot)   // OS drive first
            .ThenBy(d => d.Name)
            .ToList();
    }

    /// <summary>
    /// Returns null without a note when nvidia-smi is missing or its output can't be parsed, and
    /// with a note on timeout or exception.
    /// </summary>
    static GpuReading? ReadGpu(List<string> notes)
    {
        try
        {
            var smi = FindNvidiaSmi();
            if (smi == null) return null;
            var psi = new ProcessStartInfo
            {
                FileName = smi,
                Arguments = "--query-gpu=name,temperature.gpu --format=csv,noheader,nounits",
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process == null) return null;
            // Both streams are read asynchronously before the wait, so a child filling a pipe
            // buffer cannot stall while this thread waits for it to exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // Waits 4 seconds; on timeout the whole process tree is killed and any error from the
            // kill is ignored.
            if (!process.WaitForExit(4000))
            {
                try { process.Kill(true); } catch { }
                notes.Add("nvidia-smi timed out.");
                return null;
            }
            var output = stdoutTask.GetAwaiter().GetResult().Trim();
            // Multi-GPU systems print one line per device; use the first one.
            var line = output.Split('\n').FirstOrDefault()?.Trim();
            if (string.IsNullOrWhiteSpace(line)) return null;
            var parts = line.Split(',');
            // The name comes from the first comma field and the temperature from the last, e.g.
            // "Some GPU, 61" gives 61.0; invariant culture parses "61.5" the same under any
            // locale.
            if (parts.Length < 2 || !double.TryParse(parts[^1].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var temp))
            {
                return null;
            }
            return new GpuReading { Name = parts[0].Trim(), TempC = temp };
        }
        catch (Exception ex)
        {
            notes.Add($"GPU temperature could not be read: {Short(ex.Message)}");
            return null;
        }
    }

    static string? FindNvidiaSmi()
    {
        // PATH is searched before the two fixed install locations, so an nvidia-smi.exe on PATH
        // wins.
        var onPath = FindOnPath("nvidia-smi.exe");
        if (onPath != null) return onPath;
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe"),
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    static string? FindOnPath(string name)
    {
        // Entries are split on the platform path separator with empties dropped and quotes
        // stripped; an entry that makes Path.Combine or File.Exists throw is skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// CPU temperature via ACPI, Windows performance counters, HWiNFO, then AMD's
    /// Ryzen Master CLI. Returns (null, null) when none is readable. The reading is
    /// tagged with the source used.
    /// </summary>
    static (int? Temp, string? Source) ReadCpuTemp(List<string> notes)
    {
        // The first source returning a value wins, so a plausible ACPI reading always hides the
        // later sources. Only the Ryzen Master step can add a note; the others fail silently.
        if (TryAcpiCpuTemp() is (int t, string s1)) return (t, s1);
        if (TryThermalZoneCounter() is (int tz, string s2)) return (tz, s2);
        if (TryHwinfoCpuTemp() is (int h, string s3)) return (h, s3);
        if (TryRyzenMasterCpuTemp(notes) is (int r, string s4)) return (r, s4);
        return (null, null);
    }

    /// <summary>
    /// Rejects implausible readings: inclusive 15–115 °C; readings outside it are skipped, not
    /// clamped.
    /// </summary>
    internal static bool PlausibleCpuTemp(double c) => c >= 15 && c <= 115;

    static (int Temp, string Source)? TryAcpiCpuTemp()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\wmi", "SELECT * FROM MSAcpi_ThermalZoneTemperature");
            var candidates = new List<int>();
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    // CurrentTemperature is in tenths of a Kelvin.
                    if (obj["CurrentTemperature"] == null) continue;
                    // e.g. 3031 gives 303.1 − 273.15 = 29.95, which rounds to 30.
                    var celsius = Convert.ToDouble(obj["CurrentTemperature"]) / 10.0 - 273.15;
                    if (PlausibleCpuTemp(celsius)) candidates.Add((int)Math.Round(celsius));
                }
            }
            // With several thermal zones, the hottest plausible one is reported.
            if (candidates.Count > 0) return (candidates.Max(), "ACPI thermal zone");
        }
        catch { }
        return null;
    }

    static (int Temp, string Source)? TryThermalZoneCounter()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\cimv2", "SELECT Name, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation");
            var candidates = new List<int>();
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    // Values above 200 are treated as whole Kelvin, lower ones as Celsius.
                    if (obj["Temperature"] == null) continue;
                    var raw = Convert.ToDouble(obj["Temperature"]);
                    // e.g. raw 318 gives 318 − 273.15 = 44.85, which rounds to 45, while raw 45 is
                    // used as 45 directly.
                    var celsius = raw > 200 ? raw - 273.15 : raw;
                    if (PlausibleCpuTemp(celsius)) candidates.Add((int)Math.Round(celsius));
                }
            }
            if (candidates.Count > 0) return (candidates.Max(), "Windows thermal zone");
        }
        catch { }
        return null;
    }

    static (int Temp, string Source)? TryHwinfoCpuTemp()
    {
        try
        {
            var t = HwinfoReader.TryReadCpuTemp();
            // Any exception from HwinfoReader is swallowed, and the int it returns must still pass
            // the plausibility range.
            if (t is int v && PlausibleCpuTemp(v)) return (v, "HWiNFO");
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Cache for FindRyzenMasterCli. The flag records that the lookup ran, so a null path is
    /// remembered too and not searched again for the life of the process.
    /// </summary>
    static string? _ryzenCli;
    static bool _ryzenCliResolved;

    /// <summary>
    /// AMD Ryzen Master's CLI (<c>AMDRyzenMasterCLI.exe --api GetPMTableData</c>): parses the
    /// CPU temperature from its output.
    /// </summary>
    static (int Temp, string Source)? TryRyzenMasterCpuTemp(List<string> notes)
    {
        try
        {
            var exe = FindRyzenMasterCli();
            if (exe == null) return null;
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--api GetPMTableData",
                // Run it from its own install folder instead of inheriting ours.
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process == null) return null;
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // Allows 8 seconds, twice the nvidia-smi limit; on timeout the process tree is killed
            // and a note added.
            if (!process.WaitForExit(8000))
            {
                try { process.Kill(true); } catch { }
                notes.Add("AMD Ryzen Master CLI timed out.");
                return null;
            }
            // Stdout and stderr are joined so the patterns match whichever stream the tool prints
            // to.
            var output = stdoutTask.GetAwaiter().GetResult() + "\n" + stderrTask.GetAwaiter().GetResult();

            // "cHTC Current Value" first, then "GetCurrentTemperature ...... 52.875 Celsius".
            var m = Regex.Match(output, @"cHTC Current Value\s*:\s*([0-9]+(?:\.[0-9]+)?)\s*celsius",
                RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                m = Regex.Match(output, @"GetCurrentTemperature\s*\.+\s*([0-9]+(?:\.[0-9]+)?)\s*Celsius",
                    RegexOptions.IgnoreCase);
            }
            if (!m.Success) return null;
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var c)) return null;
            if (!PlausibleCpuTemp(c)) return null;
            return ((int)Math.Round(c), "AMD Ryzen Master");
        }
        catch (Exception ex)
        {
            notes.Add($"CPU temperature (Ryzen Master) could not be read: {Short(ex.Message)}");
            return null;
        }
    }

    /// <summary>
    /// Finds AMD Ryzen Master's CLI tool in the SDK install folders or on PATH; the result is cached.
    /// </summary>
    static string? FindRyzenMasterCli()
    {
        if (_ryzenCliResolved) return _ryzenCli;
        _ryzenCliResolved = true;
        // The SDK folders under Program Files and Program Files (x86) are checked first, and PATH
        // is searched only when neither holds the exe.
        _ryzenCli = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AMD", "RyzenMasterSDK", "AMDRyzenMasterCLI", "bin-prebuilt", "AMDRyzenMasterCLI.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AMD", "RyzenMasterSDK", "AMDRyzenMasterCLI", "bin-prebuilt", "AMDRyzenMasterCLI.exe"),
        }.FirstOrDefault(File.Exists) ?? FindOnPath("AMDRyzenMasterCLI.exe");
        return _ryzenCli;
    }

    /// <summary>
    /// HealthStatus codes 0, 1 and 2 become names whether they arrive as int, uint, ushort or
    /// string; null becomes Unknown, and any other value is shown as its own text.
    /// </summary>
    static string HealthName(object? value) => value switch
    {
        0 or 0u or (ushort)0 or "0" => "Healthy",
        1 or 1u or (ushort)1 or "1" => "Warning",
        2 or 2u or (ushort)2 or "2" => "Unhealthy",
        null => "Unknown",
        _ => value.ToString() ?? "Unknown",
    };

    /// <summary>
    /// Known BusType codes in int, uint or ushort form become names; other codes pass through as
    /// their number text, and null stays null.
    /// </summary>
    static string? BusName(object? value) => value switch
    {
        17 or 17u or (ushort)17 => "NVMe",
        11 or 11u or (ushort)11 => "SATA",
        8 or 8u or (ushort)8 => "RAID",
        7 or 7u or (ushort)7 => "USB",
        12 or 12u or (ushort)12 => "SD",
        null => null,
        _ => value.ToString(),
    };

    /// <summary>
    /// Bool true, int or uint 1, byte 1 and the strings "True", "true" or "1" count as true;
    /// everything else, null included, is false.
    /// </summary>
    static bool IsTruthy(object? value) => value switch
    {
        true => true,
        1 or 1u => true,
        byte b => b == 1,
        string s => s is "True" or "true" or "1",
        _ => false,
    };

    static string Short(string message)
    {
        // Keeps the message's first line and caps it at 120 characters, e.g. a 200-character line
        // becomes its first 117 characters plus "...".
        var line = message.Split('\n')[0].Trim();
        return line.Length > 120 ? line[..117] + "..." : line;
    }
}
