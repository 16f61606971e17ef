/*
 * Maps CPU and GPU temperatures in Celsius to display colours by linear interpolation between
 * fixed stops, from blue at 30 °C through green and yellow to red. The GPU scale reaches red
 * sooner, at 90 °C instead of 95 °C. ForHottest picks whichever reading is further along its own
 * scale.
 */
using System;

namespace BrivoRo.Core;

/// <summary>
/// Temperature color scale for CPU and GPU readings, interpolated between fixed color stops.
/// </summary>
public static class TempScale
{
    public readonly record struct Rgb(byte R, byte G, byte B);

    /// <summary>
    /// Stops must be in ascending temperature order, because Lerp scans them in sequence.
    /// </summary>
    private static readonly (double T, Rgb C)[] CpuStops =
    {
        (30, new Rgb(78, 168, 232)),
        (45, new Rgb(76, 195, 138)),
        (70, new Rgb(200, 212, 74)),
        (85, new Rgb(242, 193, 78)),
        (90, new Rgb(240, 138, 62)),
        (95, new Rgb(229, 83, 75))
    };

    private static readonly (double T, Rgb C)[] GpuStops =
    {
        (30, new Rgb(78, 168, 232)),
        (45, new Rgb(76, 195, 138)),
        (65, new Rgb(200, 212, 74)),
        (78, new Rgb(242, 193, 78)),
        (83, new Rgb(240, 138, 62)),
        (90, new Rgb(229, 83, 75))
    };

    public static Rgb ForCpu(double celsius) => Lerp(celsius, CpuStops);

    public static Rgb ForGpu(double celsius) => Lerp(celsius, GpuStops);

    public static Rgb? ForHottest(int? cpuC, double? gpuC)
    {
        // Each reading is normalised to 0..1 across its own range (CPU 30–95, GPU 30–90). For
        // example, CPU 80 gives 0.77 and GPU 75 gives 0.75, so the CPU colour is used; ties also
        // go to the CPU.
        double? cpuNorm = cpuC is { } cpu ? Math.Clamp((cpu - 30.0) / 65.0, 0, 1) : null;
        double? gpuNorm = gpuC is { } gpu ? Math.Clamp((gpu - 30.0) / 60.0, 0, 1) : null;
        if (cpuNorm == null && gpuNorm == null) return null;
        if (cpuNorm == null) return ForGpu(gpuC!.Value);
        if (gpuNorm == null) return ForCpu(cpuC!.Value);
        return cpuNorm >= gpuNorm ? ForCpu(cpuC!.Value) : ForGpu(gpuC!.Value);
    }

    private static Rgb Lerp(double t, (double T, Rgb C)[] stops)
    {
        // Temperatures below the first stop or above the last stop clamp to the end colours.
        if (t <= stops[0].T) return stops[0].C;
        if (t >= stops[^1].T) return stops[^1].C;
        for (int i = 1; i < stops.Length; i++)
        {
            // The loop stops at the first stop at or above t, and f is the fraction of the way
            // from the previous stop. For example, CPU 57.5 lies halfway between 45 and 70, giving
            // about (138, 204, 106).
            if (t > stops[i].T) continue;
            var span = stops[i].T - stops[i - 1].T;
            // A zero span, from two stops at the same temperature, takes the upper stop's colour
            // instead of dividing by zero.
            var f = span <= 0 ? 1 : (t - stops[i - 1].T) / span;
            var a = stops[i - 1].C;
            var b = stops[i].C;
            return new Rgb(
                (byte)Math.Round(a.R + (b.R - a.R) * f),
                (byte)Math.Round(a.G + (b.G - a.G) * f),
                (byte)Math.Round(a.B + (b.B - a.B) * f));
        }
        return stops[^1].C;
    }
}
