namespace VolumePilot.Core.Services;

public interface ILicenseService
{
    bool IsPro { get; }

    /// <summary>
    /// Whether the feature with this key may be used.
    /// </summary>
    bool CheckFeature(string feature);
}
