using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace VolumePilot.Core;

/// <summary>
/// The part that the microphone and the loopback monitor share: it runs one WASAPI capture and
/// turns each captured buffer into samples and a 64-band spectrum.
/// </summary>
public abstract class CaptureMonitor : IDisposable
{
    private const int Bands = 64;
    private const int FftExponent = 10;
    private const int FftSize = 1 << FftExponent;

    private WasapiCapture? _capture;

    public event EventHandler<double[]>? SpectrumChanged;

    /// <summary>
    /// Stops any earlier capture and starts the given one.
    /// </summary>
    protected void Begin(WasapiCapture capture)
    {
        Dispose();
        _capture = capture;
        capture.DataAvailable += (s, e) => ProcessBuffer(e.Buffer, e.BytesRecorded, capture.WaveFormat);
        capture.StartRecording();
    }

    internal void ProcessBuffer(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        if (format is WaveFormatExtensible extensible) format = extensible.ToStandardWaveFormat();
        int bytesPerSample = format.BitsPerSample / 8;
        int frames = bytesRecorded / format.BlockAlign;
        var mono = new float[frames];
        float peak = 0f;
        for (int f = 0; f < frames; f++)
        {
            float sum = 0f;
            for (int c = 0; c < format.Channels; c++)
            {
                float sample = ReadSample(buffer, f * format.BlockAlign + c * bytesPerSample, format);
                sum += sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }
            mono[f] = sum / format.Channels;
        }
        OnPeak(peak);
        SpectrumChanged?.Invoke(this, ComputeSpectrum(mono));
    }

    protected virtual void OnPeak(float peak) { }

    private static float ReadSample(byte[] buffer, int offset, WaveFormat format) => format.BitsPerSample switch
    {
        32 when format.Encoding == WaveFormatEncoding.IeeeFloat => BitConverter.ToSingle(buffer, offset),
        32 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
        24 => ((buffer[offset + 2] << 24) | (buffer[offset + 1] << 16) | (buffer[offset] << 8)) / 2147483648f,
        16 => BitConverter.ToInt16(buffer, offset) / 32768f,
        _ => (buffer[offset] - 128) / 128f
    };

    /// <summary>
    /// A Hann-windowed FFT of up to 1024 samples; its lower half is split evenly into 64 bands,
    /// each the largest magnitude in it, scaled so that a sine of amplitude A gives about A.
    /// </summary>
    private static double[] ComputeSpectrum(float[] samples)
    {
        int count = Math.Min(samples.Length, FftSize);
        var data = new Complex[FftSize];
        for (int i = 0; i < count; i++) data[i].X = (float)(samples[i] * FastFourierTransform.HannWindow(i, count));
        FastFourierTransform.FFT(true, FftExponent, data);

        // The forward FFT divides by its size, and the window halves the amplitude once more.
        double scale = count == 0 ? 0 : 4.0 * FftSize / count;
        int binsPerBand = FftSize / 2 / Bands;
        var bands = new double[Bands];
        for (int b = 0; b < Bands; b++)
        {
            for (int k = b * binsPerBand; k < (b + 1) * binsPerBand; k++)
            {
                double magnitude = Math.Sqrt(data[k].X * data[k].X + data[k].Y * data[k].Y) * scale;
                if (magnitude > bands[b]) bands[b] = magnitude;
            }
        }
        return bands;
    }

    public void Dispose()
    {
        _capture?.Dispose();
        _capture = null;
    }
}
