namespace VolumePilot.Core.Services;

/// <summary>
/// The free edition: nothing activates a licence, so only the free features are allowed.
/// </summary>
public class LicenseService : ILicenseService
{
    private static readonly HashSet<string> FreeFeatures = new()
    {
        "DefaultDark", "Default", "Minimal", "Blocks", "None", "Disabled", "Wave", "Bars"
    };

    public bool IsPro => false;

    public bool CheckFeature(string feature) => IsPro || FreeFeatures.Contains(feature);
}
