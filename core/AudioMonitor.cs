using NAudio.CoreAudioApi;

namespace VolumePilot.Core;

/// <summary>
/// Captures one microphone and reports its level and spectrum for every captured buffer.
/// </summary>
public class AudioMonitor : CaptureMonitor
{
    /// <summary>
    /// The profile's input boost: the peak is multiplied by it before it is reported.
    /// </summary>
    public float GainMultiplier { get; set; } = 1f;

    /// <summary>
    /// The boosted peak of each buffer, 0..1.
    /// </summary>
    public event EventHandler<float>? AudioLevelChanged;

    public void StartMonitoring(MMDevice device) => Begin(new WasapiCapture(device));

    protected override void OnPeak(float peak) => AudioLevelChanged?.Invoke(this, Math.Min(1f, peak * GainMultiplier));
}
