using NAudio.Wave;

namespace VolumePilot.Core;

/// <summary>
/// Captures what the default playback device plays and reports its spectrum.
/// </summary>
public class LoopbackMonitor : CaptureMonitor
{
    public void StartMonitoring() => Begin(new WasapiLoopbackCapture());
}
