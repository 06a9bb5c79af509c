namespace ZenveFen;

/// <summary>
/// A keyboard layout that turns key presses into Telugu text (Telugu7 legacy glyphs or Unicode).
/// </summary>
public interface ITeluguTypingEngine
{
    string Name { get; }

    /// <summary>The syllable or word being typed, in Unicode (Smart: its Roman letters).</summary>
    string CurrentBuffer { get; }

    bool IsLegacyOutput { get; set; }

    TypingResult ProcessKey(char key, bool shift = false);

    TypingResult ProcessBackspace();

    /// <summary>Replaces the word in progress with a chosen suggestion.</summary>
    TypingResult SelectWord(string teluguUnicode);

    void Reset();
}
