using System.Text;

namespace ZenveFen;

/// <summary>
/// Flow layout engine for Telugu 7 output: a phonetic layout where the plain key gives the
/// plain letter or vowel sign and Shift (or CapsLock) the aspirated or other variant, or the
/// independent vowel.
/// Keys:
/// - k క / K ఖ, g గ / G ఘ, c చ / C ఛ, j జ / J ఝ, q ట / Q ఠ, w డ / W ఢ, t త / T థ, d ద / D ధ,
///   n న / N ణ, p ప / P ఫ, b బ / B భ, m మ / M ఙ, y య / Y ఞ, r ర / R ఱ, l ల / L ళ, s స / S శ,
///   v వ / V ఆ, h హ / H ః (visarga), x క్ష / X ష, Shift+Z స్త్ర
/// - vowel signs (after a consonant; alone they type the bare sign) / independent vowels:
///   a ా / A అ, i ి / I ఇ, u ు / U ఉ, e ె / E ఎ, o ొ / O ఒ, , ీ / &lt; ఈ, [ ూ / { ఊ,
///   \ ో / | ఓ, ] ే / } ఏ, ; ై / : ఐ, ' ౌ / " ఔ, = ృ / + ఋ, ` ౄ / ~ ౠ
/// - f: conjunct link (the next consonant joins the cluster as a vattu)
/// - Shift + F: virama (్)
/// - z: anusvara (ం)
/// </summary>
public sealed class FlowTypingEngine : ITeluguTypingEngine
{
    public static readonly IReadOnlyDictionary<char, string> Consonants = new Dictionary<char, string>
    {
        ['k'] = "క", ['K'] = "ఖ", ['g'] = "గ", ['G'] = "ఘ", ['c'] = "చ", ['C'] = "ఛ", ['j'] = "జ", ['J'] = "ఝ",
        ['q'] = "ట", ['Q'] = "ఠ", ['w'] = "డ", ['W'] = "ఢ", ['t'] = "త", ['T'] = "థ", ['d'] = "ద", ['D'] = "ధ",
        ['n'] = "న", ['N'] = "ణ", ['p'] = "ప", ['P'] = "ఫ", ['b'] = "బ", ['B'] = "భ", ['m'] = "మ", ['M'] = "ఙ",
        ['y'] = "య", ['Y'] = "ఞ", ['r'] = "ర", ['R'] = "ఱ", ['l'] = "ల", ['L'] = "ళ", ['s'] = "స", ['S'] = "శ",
        ['v'] = "వ", ['h'] = "హ", ['x'] = "క్ష", ['X'] = "ష", ['Z'] = "స్త్ర"
    };

    public static readonly IReadOnlyDictionary<char, string> VowelSigns = new Dictionary<char, string>
    {
        ['a'] = "ా", ['i'] = "ి", ['u'] = "ు", ['e'] = "ె", ['o'] = "ొ", [','] = "ీ", ['['] = "ూ",
        ['\\'] = "ో", [']'] = "ే", [';'] = "ై", ['\''] = "ౌ", ['='] = "ృ", ['`'] = "ౄ"
    };

    public static readonly IReadOnlyDictionary<char, string> IndependentVowels = new Dictionary<char, string>
    {
        ['A'] = "అ", ['V'] = "ఆ", ['I'] = "ఇ", ['U'] = "ఉ", ['E'] = "ఎ", ['O'] = "ఒ", ['<'] = "ఈ", ['{'] = "ఊ",
        ['|'] = "ఓ", ['}'] = "ఏ", [':'] = "ఐ", ['"'] = "ఔ", ['+'] = "ఋ", ['~'] = "ౠ"
    };

    public static readonly IReadOnlyDictionary<char, string> Signs = new Dictionary<char, string>
    {
        ['z'] = "ం", ['H'] = "ః"
    };

    public const char LinkKey = 'f';
    public const char ViramaKey = 'F';

    private string _base = "";
    private readonly List<string> _conjuncts = new();
    private string _matra = "";
    private bool _hasActiveCluster;
    private bool _pendingLink;
    private int _clusterLegacyLength;

    public string Name => "ZenveFen - Flow Layout";
    public string CurrentBuffer => ClusterUnicode();

    /// <summary>
    /// true  -> legacy Telugu 7 glyph string (default)
    /// false -> Telugu Unicode
    /// </summary>
    public bool IsLegacyOutput { get; set; } = true;

    public TypingResult SelectWord(string teluguUnicode) => TypingResult.None;

    public TypingResult ProcessKey(char key, bool shift = false)
    {
        // Shift and CapsLock give the same letter.
        char k = shift && char.IsLetter(key) ? char.ToUpperInvariant(key) : key;
        bool afterConsonant = _hasActiveCluster && IsConsonant(_base);

        if (k == LinkKey)
        {
            if (!afterConsonant) return TypingResult.None;
            _pendingLink = true;
            return TypingResult.Output(deleteLength: 0, textToInsert: "");
        }

        if (k == ViramaKey)
        {
            _pendingLink = false;
            if (!afterConsonant)
            {
                Reset();
                return OutputNewCluster("్");
            }
            _matra = "్";
            return ReplaceCluster();
        }

        if (Signs.TryGetValue(k, out var sign))
        {
            _pendingLink = false;
            if (!_hasActiveCluster) return OutputNewCluster(sign);
            var result = ReplaceCluster(sign);
            _hasActiveCluster = false; // a sign closes the cluster
            return result;
        }

        if (Consonants.TryGetValue(k, out var consonant))
        {
            if (_pendingLink && afterConsonant)
            {
                _pendingLink = false;
                _conjuncts.Add(consonant);
                return ReplaceCluster();
            }
            return StartCluster(consonant);
        }

        if (VowelSigns.TryGetValue(k, out var matra))
        {
            _pendingLink = false;
            if (!afterConsonant)
            {
                Reset();
                return OutputNewCluster(matra);
            }
            _matra = matra;
            return ReplaceCluster();
        }

        if (IndependentVowels.TryGetValue(k, out var vowel))
            return StartCluster(vowel);

        Reset();
        return TypingResult.None;
    }

    public TypingResult ProcessBackspace()
    {
        if (_pendingLink)
        {
            _pendingLink = false;
            return TypingResult.Output(deleteLength: 0, textToInsert: "");
        }

        // Backspace at engine level: clear cluster and let app handle raw character backspace.
        Reset();
        return TypingResult.None;
    }

    public void Reset()
    {
        _hasActiveCluster = false;
        _pendingLink = false;
        _clusterLegacyLength = 0;
        _base = "";
        _conjuncts.Clear();
        _matra = "";
    }

    private static bool IsConsonant(string unicode) =>
        !string.IsNullOrEmpty(unicode) && unicode[0] >= 'క' && unicode[0] <= 'హ';

    private string ClusterUnicode(string sign = "")
    {
        var sb = new StringBuilder(_base);
        foreach (var c in _conjuncts) sb.Append('్').Append(c);
        return sb.Append(_matra).Append(sign).ToString();
    }

    private TypingResult StartCluster(string letter)
    {
        Reset();
        _base = letter;
        _hasActiveCluster = true;
        return OutputNewCluster(letter);
    }

    private TypingResult OutputNewCluster(string text)
    {
        string output = FormatOutput(text);
        _clusterLegacyLength = output.Length;
        return TypingResult.Output(deleteLength: 0, textToInsert: output);
    }

    private TypingResult ReplaceCluster(string sign = "")
    {
        string output = FormatOutput(ClusterUnicode(sign));
        int deleteLen = _clusterLegacyLength;
        _clusterLegacyLength = output.Length;
        return TypingResult.Output(deleteLength: deleteLen, textToInsert: output);
    }

    private string FormatOutput(string teluguUnicode) =>
        IsLegacyOutput ? Telugu7Encoder.Convert(teluguUnicode) : teluguUnicode;
}
