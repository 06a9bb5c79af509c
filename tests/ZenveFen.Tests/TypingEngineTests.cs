using System.Text;
using Xunit;

namespace ZenveFen.Tests;

public class TypingEngineTests
{
    /// <summary>Types keys into an engine the way the program does; upper case means Shift.</summary>
    private static string Type(ITeluguTypingEngine engine, string keys, StringBuilder? screen = null)
    {
        screen ??= new StringBuilder();
        foreach (char key in keys)
            Apply(screen, key == '\b' ? engine.ProcessBackspace() : engine.ProcessKey(key, char.IsUpper(key)));
        return screen.ToString();
    }

    private static void Apply(StringBuilder screen, TypingResult result)
    {
        if (!result.Handled) return;
        screen.Length = Math.Max(0, screen.Length - result.Backspaces);
        screen.Append(result.TextToSend);
    }

    private static string Legacy(string unicode) => Telugu7Encoder.Convert(unicode);

    [Fact]
    public void FlowLayoutTypesClustersWithTheLinkKey()
    {
        Assert.Equal(Legacy("అశ్వత్థామ"), Type(new FlowTypingEngine(), "ASfvtfTam"));
        Assert.Equal(Legacy("జ్ఞాని"), Type(new FlowTypingEngine(), "jfYani"));
        Assert.Equal("కం", Type(new FlowTypingEngine { IsLegacyOutput = false }, "kz"));
        Assert.Equal(Legacy("క్"), Type(new FlowTypingEngine(), "kF"));
    }

    [Fact]
    public void FlowBackspaceCancelsAPendingLinkOnly()
    {
        var flow = new FlowTypingEngine();
        Type(flow, "kf");
        var cancel = flow.ProcessBackspace();
        Assert.True(cancel.Handled);
        Assert.Equal(0, cancel.Backspaces);
        Assert.Equal("", cancel.TextToSend);
        Assert.Equal(Legacy("కా"), flow.ProcessKey('a').TextToSend);
        Assert.False(flow.ProcessBackspace().Handled);
    }

    [Fact]
    public void FlowShiftAndCapsLockGiveTheSameLetter()
    {
        Assert.Equal(new FlowTypingEngine().ProcessKey('k', shift: true).TextToSend, new FlowTypingEngine().ProcessKey('K').TextToSend);
        Assert.Equal(Legacy("ఖ"), new FlowTypingEngine().ProcessKey('K').TextToSend);
    }

    [Fact]
    public void FlowProcessorGivesWhatTheFlowEngineTypes()
    {
        var processor = new TeluguFlowProcessor();
        foreach (var keys in new[] { "ASfvtfTam", "gifn", "kfka", "rama kfrSna", "Zi", "<{|" })
        {
            var screen = new StringBuilder();
            var flow = new FlowTypingEngine();
            foreach (char key in keys)
            {
                var result = flow.ProcessKey(key, char.IsUpper(key));
                if (result.Handled) Apply(screen, result); else screen.Append(key);
            }
            Assert.Equal(screen.ToString(), processor.Convert(keys));
        }
    }

    [Fact]
    public void ApexLayoutTypesConjuncts()
    {
        Assert.Equal(Legacy("క్కా"), Type(new ApexTypingEngine(), "jhje"));
        Assert.Equal(Legacy("గ్ని"), Type(new ApexTypingEngine(), "xrhl"));
        Assert.Equal(Legacy("ఖ"), Type(new ApexTypingEngine(), "J")); // Shift+J or CapsLock+J
    }

    [Fact]
    public void SmartLayoutRedrawsTheWordAndEndsItOnANonLetter()
    {
        var smart = new SmartTypingEngine();
        Assert.Equal(Legacy("ప్రపంచం"), Type(smart, "prapancham"));
        Assert.Equal("prapancham", smart.CurrentBuffer);

        var unicode = new SmartTypingEngine { IsLegacyOutput = false };
        var screen = new StringBuilder();
        Assert.Equal("క్త", Type(unicode, "kta", screen));
        Assert.Equal("క", Type(unicode, "\b\b", screen));
        Assert.False(unicode.ProcessKey(' ').Handled);
        Assert.Equal("", unicode.CurrentBuffer);
        Assert.Equal("కఅ", Type(unicode, "a", screen));

        // Home, Ctrl+Z and the like end the word: the next letter redraws nothing before the caret.
        unicode.Reset();
        Assert.Equal(0, unicode.ProcessKey('a').Backspaces);
    }

    [Fact]
    public void SmartSelectWordReplacesTheWordInProgress()
    {
        var smart = new SmartTypingEngine();
        string typed = Type(smart, "manchi");
        var selected = smart.SelectWord("మంచిగా");
        Assert.Equal(typed.Length, selected.Backspaces);
        Assert.Equal(Legacy("మంచిగా"), selected.TextToSend);
        Assert.Equal("", smart.CurrentBuffer);
    }

    [Fact]
    public void SuggestionsPutTheCorpusWordFirstWithoutRepeats()
    {
        Assert.Equal("వెళ్ళండి", SuggestionEngine.GetSuggestions("vellandi", 1).Single().Telugu);
        Assert.Equal("ఎలా", SuggestionEngine.GetSuggestions("ela", 8)[0].Telugu);

        var prefix = SuggestionEngine.GetSuggestions("ches", 3);
        Assert.Equal(3, prefix.Count);
        Assert.Equal(prefix.Count, prefix.Select(s => s.Telugu).Distinct().Count());
        Assert.NotEmpty(SuggestionEngine.GetSuggestions("q", 8));
    }

    [Fact]
    public void GoogleEngineAppliesOnlyFreshCandidates()
    {
        var google = new GoogleTypingEngine();
        Assert.Equal(Legacy("క"), google.ProcessKey('k').TextToSend);
        int revision = google.Revision;

        Assert.False(google.TryApplyCandidates("k", revision - 1, new[] { "ఖ" }, true, out _));
        Assert.False(google.TryApplyCandidates("ka", revision, new[] { "ఖ" }, true, out _));
        Assert.True(google.TryApplyCandidates("k", revision, new[] { "ఖ", "క" }, true, out var applied));
        Assert.Equal(Legacy("ఖ"), applied.TextToSend);
        Assert.Equal(Legacy("క").Length, applied.Backspaces);
        Assert.Equal(2, google.GetCurrentCandidates("k").Count);

        google.ProcessKey('a');
        Assert.NotEqual(revision, google.Revision);
        Assert.Empty(google.GetCurrentCandidates("k"));
    }
}
