namespace ZenveFen;

/// <summary>
/// Smart-style engine that takes candidate words from an outside transliteration service:
/// it types the Smart layout's provisional text, and a candidate list for the current Roman
/// buffer and revision replaces it. It fetches nothing itself.
/// </summary>
public sealed class GoogleTypingEngine : ITeluguTypingEngine
{
    private readonly SmartTypingEngine _smart = new();
    private string _candidatesRoman = "";
    private List<string> _candidates = new();

    public string Name => "ZenveFen - Google Input";
    public string CurrentBuffer => _smart.CurrentBuffer;

    /// <summary>Changes with every change of the Roman buffer.</summary>
    public int Revision { get; private set; }

    public bool IsLegacyOutput
    {
        get => _smart.IsLegacyOutput;
        set => _smart.IsLegacyOutput = value;
    }

    public TypingResult ProcessKey(char key, bool shift = false) => Track(_smart.ProcessKey(key, shift));

    public TypingResult ProcessBackspace() => Track(_smart.ProcessBackspace());

    public TypingResult SelectWord(string teluguUnicode) => Track(_smart.SelectWord(teluguUnicode));

    public void Reset()
    {
        _smart.Reset();
        Revision++;
    }

    /// <summary>
    /// Takes the candidates for <paramref name="roman"/> at <paramref name="revision"/>; a stale list
    /// (other roman or revision) is refused. When <paramref name="apply"/>, the first candidate
    /// replaces the provisional text.
    /// </summary>
    public bool TryApplyCandidates(string roman, int revision, string[] candidates, bool apply, out TypingResult result)
    {
        result = TypingResult.None;
        if (roman != CurrentBuffer || revision != Revision || candidates == null) return false;

        _candidatesRoman = roman;
        _candidates = candidates.Where(c => !string.IsNullOrEmpty(c)).ToList();
        if (apply && _candidates.Count > 0)
            result = _smart.Replace(_candidates[0]);
        return true;
    }

    public IReadOnlyList<string> GetCurrentCandidates(string roman) =>
        roman == _candidatesRoman && roman == CurrentBuffer ? _candidates : Array.Empty<string>();

    private TypingResult Track(TypingResult result)
    {
        Revision++;
        return result;
    }
}
