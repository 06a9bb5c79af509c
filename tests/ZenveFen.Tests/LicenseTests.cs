using Xunit;

namespace ZenveFen.Tests;

public class LicenseTests
{
    [Fact]
    public void MachineCodeHasTheKeyForm()
    {
        Assert.Matches("^TD-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", LicenseManager.GetMachineCode());
        Assert.Equal(LicenseManager.GetMachineCode(), LicenseManager.GetMachineCode());
    }

    [Fact]
    public void StartedTrialIsActiveForSevenDays()
    {
        Assert.True(LicenseManager.StartTrial(out _));

        var info = LicenseManager.GetLicenseInfo();

        Assert.Equal(LicenseStatus.ActiveTrial, info.Status);
        Assert.Equal(7, info.DaysRemaining);
        Assert.True(LicenseManager.IsUsable());
    }

    [Fact]
    public void WrongKeyIsRefusedAndWritesNothing()
    {
        Assert.False(LicenseManager.Activate("ACT30-0000-0000-0000-0000", out string message));
        Assert.False(string.IsNullOrEmpty(message));
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AppDataFolder, "license.lic")));
    }
}
