namespace VolumePilot.Core;

/// <summary>
/// The settings the main window reads from and writes to settings.json.
/// </summary>
public class AppSettings
{
    private ProfileModel _customProfile = new();

    public string? LastTarget { get; set; }
    public string? SelectedProfileName { get; set; }
    // A literal null in the file still gives a profile, because the main window edits it in place.
    public ProfileModel CustomProfile { get => _customProfile; set => _customProfile = value ?? new(); }
    public Dictionary<string, ProfileModel>? ProfileOverrides { get; set; }
    public string? DesktopWallpaperMode { get; set; }
    public string? DesktopWallpaperImage { get; set; }
}
