namespace VolumePilot.Core;

/// <summary>
/// One set of ducking values; the main window keeps the Custom profile and saved overrides of the
/// built-in profiles as JSON in the settings file.
/// </summary>
public class ProfileModel
{
    public float Sensitivity { get; set; }
    public float InputBoost { get; set; } = 1f;
    public float DuckingAmount { get; set; }
    public float Hysteresis { get; set; }
    public float Smoothing { get; set; }
    public int AttackTime { get; set; }
    public int ReleaseTime { get; set; }
    public int HoldTime { get; set; }
}
