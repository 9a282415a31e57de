using NAudio.Wave;

namespace VolumePilot.Core.Tests;

/// <summary>
/// Builds captured buffers, as WASAPI hands them to the monitors, holding one sine.
/// </summary>
internal static class Signals
{
    public const int SampleRate = 48000;

    public static (byte[] Buffer, WaveFormat Format) FloatSine(double amplitude, double frequency = 1000, int channels = 2, int frames = 960)
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, channels);
        var buffer = new byte[frames * format.BlockAlign];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
                BitConverter.TryWriteBytes(buffer.AsSpan((f * channels + c) * 4), (float)(amplitude * Math.Sin(2 * Math.PI * frequency * f / SampleRate)));
        return (buffer, format);
    }

    public static (byte[] Buffer, WaveFormat Format) PcmSine(double amplitude, double frequency, int frames = 960)
    {
        var format = new WaveFormat(SampleRate, 16, 1);
        var buffer = new byte[frames * 2];
        for (int f = 0; f < frames; f++)
            BitConverter.TryWriteBytes(buffer.AsSpan(f * 2), (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * frequency * f / SampleRate)));
        return (buffer, format);
    }

    public static void Feed(this CaptureMonitor monitor, (byte[] Buffer, WaveFormat Format) signal) =>
        monitor.ProcessBuffer(signal.Buffer, signal.Buffer.Length, signal.Format);
}
