/*
 * Checks that a newly built LicenseService starts outside Pro and gates features by name, allowing
 * "Bars" but refusing "PerAppDucking".
 */
using VolumePilot.Core.Services;

namespace VolumePilot.Core.Tests;

public class LicenseServiceTests
{
    [Fact]
    public void FreeEditionAllowsFreeKeysAndRefusesProKeys()
    {
        var license = new LicenseService();

        Assert.False(license.IsPro);
        Assert.True(license.CheckFeature("Bars"));
        Assert.False(license.CheckFeature("PerAppDucking"));
    }
}
