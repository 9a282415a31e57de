using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace VolumePilot.Core;

/// <summary>
/// Reads the Windows audio devices and sessions and sets their volumes. The enumerator is made on
/// first use, so creating a controller touches nothing.
/// </summary>
public class VolumeController
{
    private MMDeviceEnumerator? _enumerator;

    private MMDeviceEnumerator Enumerator => _enumerator ??= new MMDeviceEnumerator();
    private MMDevice PlaybackDevice => Enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

    public List<MMDevice> GetCaptureDevices() => Enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();

    public virtual List<AudioSessionModel> GetActiveSessions()
    {
        var result = new List<AudioSessionModel>();
        var manager = PlaybackDevice.AudioSessionManager;
        manager.RefreshSessions();
        var sessions = manager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            int pid = (int)session.GetProcessID;
            string name;
            try { name = pid == 0 ? session.DisplayName : Process.GetProcessById(pid).ProcessName; }
            catch (ArgumentException) { name = session.DisplayName; } // the process has already exited
            result.Add(new AudioSessionModel { Name = name, ProcessId = pid, SessionIdentifier = session.GetSessionInstanceIdentifier, Session = session });
        }
        return result;
    }

    /// <summary>
    /// The playback device's peak, 0..1; 0 when there is no playback device.
    /// </summary>
    public float GetMasterPeak()
    {
        try { return PlaybackDevice.AudioMeterInformation.MasterPeakValue; }
        catch { return 0f; }
    }

    public virtual float GetMasterVolume() => PlaybackDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
    public virtual void SetMasterVolume(float volume) => PlaybackDevice.AudioEndpointVolume.MasterVolumeLevelScalar = volume;
    public virtual float GetSessionVolume(AudioSessionModel session) => session.Session!.SimpleAudioVolume.Volume;
    public virtual void SetSessionVolume(AudioSessionModel session, float volume) => session.Session!.SimpleAudioVolume.Volume = volume;
}
