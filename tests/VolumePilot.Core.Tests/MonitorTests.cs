/*
 * Feeds synthetic captured buffers into the monitors through the Feed helper and checks the level
 * and spectrum events they raise.
 */
namespace VolumePilot.Core.Tests;

public class MonitorTests
{
    [Fact]
    public void MicrophoneLevelIsTheBoostedPeakCappedAtOne()
    {
        var monitor = new AudioMonitor { GainMultiplier = 2f };
        var levels = new List<float>();
        monitor.AudioLevelChanged += (s, level) => levels.Add(level);

        monitor.Feed(Signals.FloatSine(0.3));
        monitor.GainMultiplier = 5f;
        monitor.Feed(Signals.FloatSine(0.3));

        // Amplitude 0.3 times gain 2 gives a peak of 0.6.
        Assert.Equal(0.6f, levels[0], 3);
        // Gain 5 makes 1.5, which the level caps at 1.
        Assert.Equal(1f, levels[1]);
    }

    [Fact]
    public void SineLandsInItsBand()
    {
        // 3937.5 Hz is bin 84 of the 1024-point FFT at 48 kHz, and 8 bins make a band.
        var loopback = new LoopbackMonitor();
        double[]? spectrum = null;
        loopback.SpectrumChanged += (s, bands) => spectrum = bands;

        loopback.Feed(Signals.PcmSine(0.5, 3937.5));

        Assert.Equal(64, spectrum!.Length);
        // Bin 84 divided by 8 bins per band is 10.5, so the tone falls in band 10.
        Assert.Equal(10, Array.IndexOf(spectrum, spectrum.Max()));
        Assert.InRange(spectrum[10], 0.4, 0.6);
        Assert.True(spectrum.Where((v, i) => Math.Abs(i - 10) > 1).All(v => v < 0.05));
    }
}
