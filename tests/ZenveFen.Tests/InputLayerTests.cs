using Xunit;

namespace ZenveFen.Tests;

public class InputLayerTests
{
    [Fact]
    public void PhotoshopToolKeysPassOnButTheTypeToolDoesNot()
    {
        foreach (char tool in "VMLWCKIJBSYEGOPAUHRZDXQF")
            Assert.True(KeyboardHook.IsPhotoshopNonTextToolKey(tool), tool.ToString());
        foreach (uint other in new uint[] { 'T', 'N', ' ', '1', 0x08, 0x0D })
            Assert.False(KeyboardHook.IsPhotoshopNonTextToolKey(other));
    }

    [Fact]
    public void SettingsAreSavedLoadedAndOldLayoutsMigrated()
    {
        string file = Path.Combine(TestEnvironment.AppDataFolder, "settings.json");

        new AppSettings { KeyboardLayout = "Apex", UnicodeOutput = true }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("Apex", true), (loaded.KeyboardLayout, loaded.UnicodeOutput));

        File.WriteAllText(file, "{\"KeyboardLayout\":\"Inscript\"}");
        Assert.Equal("Smart", AppSettings.Load().KeyboardLayout);
        Assert.Contains("\"Smart\"", File.ReadAllText(file));
    }
}
