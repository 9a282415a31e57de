using NAudio.CoreAudioApi;

namespace VolumePilot.Core;

/// <summary>
/// One audio session of the default playback device, or the entry that stands for the device's
/// master volume.
/// </summary>
public class AudioSessionModel
{
    public string Name { get; set; } = "";
    public int ProcessId { get; set; }
    public string SessionIdentifier { get; set; } = "";
    public AudioSessionControl? Session { get; set; }
    public bool IsSystemMasterVolume { get; set; }

    public static AudioSessionModel CreateSystemMasterVolume() => new() { Name = "System Master Volume", IsSystemMasterVolume = true };
}
