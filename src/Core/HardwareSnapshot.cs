/*
 * Holds the snapshot types that sensor warnings and status lines are built from.
 */
namespace BrivoRo.Core;

/// <summary>
/// Time defaults to construction time and becomes the timestamp of every sensor event made from the
/// snapshot.
/// </summary>
public sealed class HardwareSnapshot
{
    public DateTime Time { get; init; } = DateTime.Now;

    public int? CpuTempC { get; init; }

    public string? CpuTempSource { get; init; }

    public GpuReading? Gpu { get; init; }

    public IReadOnlyList<DriveReading> Drives { get; init; } = Array.Empty<DriveReading>();

    public string? Notes { get; init; }

    /// <summary>
    /// One line for the CPU or its absence, one for the GPU only when present, and one per drive,
    /// e.g. "Disk 41°C Healthy" or "Disk Unknown" without a temperature.
    /// </summary>
    public IEnumerable<string> StatusLines()
    {
        if (CpuTempC is { } c)
        {
            yield return $"CPU {c}°C";
        }
        else
        {
            yield return "CPU temp unavailable";
        }

        if (Gpu is { } g)
        {
            yield return string.IsNullOrEmpty(g.Name) ? $"GPU {g.TempC:0}°C" : $"{g.Name} {g.TempC:0}°C";
        }

        foreach (var d in Drives)
        {
            var parts = new List<string> { d.Name };
            if (d.TempC is { } t)
            {
                parts.Add($"{t}°C");
            }
            parts.Add(d.Health);
            yield return string.Join(" ", parts);
        }
    }
}

public sealed class DriveReading
{
    public string Name { get; init; } = "Disk";

    public int? TempC { get; init; }

    public string Health { get; init; } = "Unknown";

    public bool IsBoot { get; init; }

    public string? BusType { get; init; }
}

public sealed class GpuReading
{
    public double TempC { get; init; }

    public string Name { get; init; } = "GPU";
}
