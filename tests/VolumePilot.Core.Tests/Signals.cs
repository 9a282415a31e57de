using NAudio.Wave;

namespace VolumePilot.Core.Tests;

/// <summary>
/// Builds captured buffers, as WASAPI hands them to the monitors, holding one sine.
/// </summary>
internal static class Signals
{
    private const int SampleRate = 48000;
    private const int Frames = 960;

    /// <summary>
    /// Stereo 32-bit float at 1 kHz: every 12th sample is a crest, so the peak is the amplitude.
    /// </summary>
    public static (byte[] Buffer, WaveFormat Format) FloatSine(double amplitude)
    {
        const int channels = 2, frequency = 1000;
        var format = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, channels);
        var buffer = new byte[Frames * format.BlockAlign];
        for (int f = 0; f < Frames; f++)
            for (int c = 0; c < channels; c++)
                BitConverter.TryWriteBytes(buffer.AsSpan((f * channels + c) * 4), (float)(amplitude * Math.Sin(2 * Math.PI * frequency * f / SampleRate)));
        return (buffer, format);
    }

    /// <summary>
    /// Mono 16-bit PCM.
    /// </summary>
    public static (byte[] Buffer, WaveFormat Format) PcmSine(double amplitude, double frequency)
    {
        var format = new WaveFormat(SampleRate, 16, 1);
        var buffer = new byte[Frames * 2];
        for (int f = 0; f < Frames; f++)
            BitConverter.TryWriteBytes(buffer.AsSpan(f * 2), (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * frequency * f / SampleRate)));
        return (buffer, format);
    }

    public static void Feed(this CaptureMonitor monitor, (byte[] Buffer, WaveFormat Format) signal) =>
        monitor.ProcessBuffer(signal.Buffer, signal.Buffer.Length, signal.Format);
}
