using Xunit;

namespace ZenveFen.Tests;

public class TeluguTextTests
{
    [Fact]
    public void SmartLayoutTransliteratesWordsAndSentences()
    {
        Assert.Equal("తెలుగు", TeluguSmartEngine.Convert("telugu"));
        Assert.Equal("రాష్ట్రం", TeluguSmartEngine.Convert("rAShTraM"));
        Assert.Equal("నేను బాగున్నాను", TeluguSmartEngine.Convert("nenu bagunnanu"));
    }

    [Fact]
    public void SmartLayoutLeavesProtectedTokensAlone()
    {
        Assert.Equal("https://example.org/a", TeluguSmartEngine.Convert("https://example.org/a"));
        Assert.Equal("2026", TeluguSmartEngine.Convert("2026"));
        Assert.Equal("చూడు 12 #telugu", TeluguSmartEngine.Convert("chUDu 12 #telugu"));
    }

    [Fact]
    public void SmartLayoutTakesLowerCaseWordsFromTheCorpus()
    {
        Assert.True(TeluguCorpusEngine.TryGetExact("vachanu", out string corpus));
        Assert.Equal(corpus, TeluguSmartEngine.Convert("vachanu"));
        Assert.NotEqual(corpus, TeluguSmartEngine.Convert("vAchanu"));
    }

    [Fact]
    public void CorpusFindsExactSymmetricAndPrefixWords()
    {
        Assert.True(TeluguCorpusEngine.TryGetExact("Tinnava", out string exact));
        Assert.Equal("తిన్నావా", exact);
        Assert.True(TeluguCorpusEngine.TryGetExact("thinnava", out string th));
        Assert.Equal("తిన్నావా", th);
        Assert.True(TeluguCorpusEngine.TryGetExact("dhaggara", out string dh));
        Assert.Equal("దగ్గర", dh);
        Assert.False(TeluguCorpusEngine.TryGetExact("zzzz", out _));

        var byPrefix = TeluguCorpusEngine.GetByPrefix("chest").Select(x => x.Key).ToList();
        Assert.Contains("chestunnav", byPrefix);
        Assert.All(byPrefix, k => Assert.StartsWith("chest", k));
    }

    [Fact]
    public void EncoderKeepsPolluAndVattuAndPassesOtherText()
    {
        Assert.NotEqual(Telugu7Encoder.Convert("మోహన"), Telugu7Encoder.Convert("మోహన్"));
        Assert.StartsWith(Telugu7Encoder.Convert("మోహన"), Telugu7Encoder.Convert("మోహన్"));

        string ka = Telugu7Encoder.Convert("క");
        string kka = Telugu7Encoder.Convert("క్క");
        Assert.Equal(2, kka.Length);
        Assert.StartsWith(ka, kka);
        Assert.NotEqual(ka + ka, kka);

        Assert.Equal("Photoshop 2026, ok!", Telugu7Encoder.Convert("Photoshop 2026, ok!"));
        Assert.DoesNotContain(Telugu7Encoder.Convert("శ్రీరామ జయం"), c => c >= '\u0C00' && c <= '\u0C7F');
    }
}
