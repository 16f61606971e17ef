/*
 * Checks TempScale colours: ForCpu and ForGpu interpolate between colour stops and clamp outside
 * them, and ForHottest picks whichever reading sits further along its own scale.
 */
using BrivoRo.Core;
using Xunit;
using Rgb = BrivoRo.Core.TempScale.Rgb;

namespace BrivoRo.Tests;

public class TempScaleTests
{
    [Fact]
    public void Colours_AreInterpolatedBetweenStopsAndClampedAtTheEnds()
    {
        Assert.Equal(new Rgb(138, 204, 106), TempScale.ForCpu(57.5));
        Assert.Equal(new Rgb(240, 138, 62), TempScale.ForCpu(90));
        // At 90 the GPU scale has already reached its hottest stop, the colour the CPU scale shows
        // at 120.
        Assert.Equal(new Rgb(229, 83, 75), TempScale.ForGpu(90));
        Assert.Equal(new Rgb(78, 168, 232), TempScale.ForCpu(10));
        Assert.Equal(new Rgb(229, 83, 75), TempScale.ForCpu(120));
    }

    [Fact]
    public void ForHottest_TakesTheReadingFurtherAlongItsOwnScale()
    {
        Assert.Equal(TempScale.ForCpu(80), TempScale.ForHottest(80, 75));
        Assert.Equal(TempScale.ForGpu(85), TempScale.ForHottest(60, 85));
        Assert.Equal(TempScale.ForGpu(70), TempScale.ForHottest(null, 70));
        Assert.Equal(TempScale.ForCpu(70), TempScale.ForHottest(70, null));
        Assert.Null(TempScale.ForHottest(null, null));
    }
}
