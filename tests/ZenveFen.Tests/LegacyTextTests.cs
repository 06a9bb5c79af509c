using Xunit;

namespace ZenveFen.Tests;

public class LegacyTextTests
{
    [Fact]
    public void PuaPreviewKeepsEachGlyphByte()
    {
        Assert.Equal("\uF0C2\uF0BF", TeluguPreviewBridge.ToPua("Â¿"));
        Assert.Equal("\uF020\uF095\n", TeluguPreviewBridge.ToPua(" •\n"));
    }

    [Fact]
    public void StoredTextRepairUndoesUtf8Mojibake()
    {
        Assert.Equal("కా", TeluguLegacyText.DecodeStoredText("à°•à°¾"));
        Assert.Equal("plain", TeluguLegacyText.DecodeStoredText("plain"));
        Assert.Equal("¿x", TeluguLegacyText.DecodeStoredText("¿x"));
    }

    [Fact]
    public void InjectorSendsLegacyGlyphsAsFontBytes()
    {
        Assert.Equal("\u0095a", InputInjector.NormalizeLegacyText("•a"));
        Assert.Equal("\uF095", InputInjector.PrepareText("•", TextInjectionMode.PuaSendInput));
        Assert.Equal("కా", InputInjector.PrepareText("కా", TextInjectionMode.Unicode));
    }
}
