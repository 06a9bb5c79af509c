using System.Text;

namespace ZenveFen;

/// <summary>
/// Smart layout engine (phonetic Roman): buffers the Roman letters of the word being typed and
/// after each letter replaces what it put on screen for this word with
/// <see cref="TeluguSmartEngine.Convert"/> of the buffer. A key that is not a letter ends the word.
/// </summary>
public sealed class SmartTypingEngine : ITeluguTypingEngine
{
    private readonly StringBuilder _roman = new();
    private int _screenLength;

    public string Name => "ZenveFen - Smart Layout";
    public string CurrentBuffer => _roman.ToString();

    /// <summary>
    /// true  -> legacy Telugu 7 glyph string (default)
    /// false -> Telugu Unicode
    /// </summary>
    public bool IsLegacyOutput { get; set; } = true;

    public TypingResult ProcessKey(char key, bool shift = false)
    {
        if (!char.IsAsciiLetter(key))
        {
            Reset();
            return TypingResult.None;
        }

        _roman.Append(shift ? char.ToUpperInvariant(key) : key);
        return Replace(TeluguSmartEngine.Convert(CurrentBuffer));
    }

    public TypingResult ProcessBackspace()
    {
        if (_roman.Length == 0) return TypingResult.None;

        _roman.Length--;
        return Replace(TeluguSmartEngine.Convert(CurrentBuffer));
    }

    public TypingResult SelectWord(string teluguUnicode)
    {
        if (string.IsNullOrEmpty(teluguUnicode)) return TypingResult.None;
        var result = Replace(teluguUnicode);
        Reset();
        return result;
    }

    public void Reset()
    {
        _roman.Clear();
        _screenLength = 0;
    }

    /// <summary>Replaces the word on screen with <paramref name="teluguUnicode"/>, keeping the buffer.</summary>
    internal TypingResult Replace(string teluguUnicode)
    {
        string output = IsLegacyOutput ? Telugu7Encoder.Convert(teluguUnicode) : teluguUnicode;
        int deleteLen = _screenLength;
        _screenLength = output.Length;
        return TypingResult.Output(deleteLength: deleteLen, textToInsert: output);
    }
}
