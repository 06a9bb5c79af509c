namespace ZenveFen;

/// <summary>Word suggestions for the Smart layout's Roman buffer.</summary>
public static class SuggestionEngine
{
    /// <summary>
    /// The corpus word for <paramref name="roman"/> first (else its Smart transliteration), then
    /// corpus words that start with it; no Telugu twice, at most <paramref name="max"/>.
    /// </summary>
    public static List<(string Roman, string Telugu)> GetSuggestions(string roman, int max)
    {
        var suggestions = new List<(string Roman, string Telugu)>();
        if (string.IsNullOrWhiteSpace(roman) || max <= 0) return suggestions;

        void Add(string r, string telugu)
        {
            if (suggestions.Count < max && !string.IsNullOrEmpty(telugu) && !suggestions.Any(s => s.Telugu == telugu))
                suggestions.Add((r, telugu));
        }

        Add(roman, TeluguCorpusEngine.TryGetExact(roman, out var exact) ? exact : TeluguSmartEngine.Convert(roman));
        foreach (var (key, telugu) in TeluguCorpusEngine.GetByPrefix(roman))
            Add(key, telugu);
        return suggestions;
    }
}
