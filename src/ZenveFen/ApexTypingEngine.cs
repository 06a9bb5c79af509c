/*
 * Turns Apex-layout key presses into Telugu text one syllable cluster at a time, where a cluster
 * is a base letter plus linked consonants, a vowel sign and a closing sign. ProcessKey updates the
 * cluster and returns a TypingResult telling the host how many characters to delete and what to
 * insert, so the cluster on screen is rewritten whole on each change. _clusterLegacyLength
 * remembers the length of the last output to delete next time, in whichever form FormatOutput
 * produced: Unicode or text converted by Telugu7Encoder. Backspace, Reset and any unmapped key
 * drop the cluster, so later keys start fresh.
 */
using System.Collections.Generic;
using System.Text;

namespace ZenveFen;

/// <summary>
/// Apex layout engine for Telugu 7 output.
/// Controls handled in this engine:
/// - Shift + H: virama (్) to form conjuncts
/// - H key (without Shift): forced conjunct link
/// - Shift + G: visarga (ః)
/// - G key (without Shift): anusvara (ం)
/// - Shift + letter where needed for rare vanguna (e.g. Shift+Y = క్ష)
/// </summary>
public sealed class ApexTypingEngine : ITeluguTypingEngine
{
    private readonly ApexCluster _cluster = new();
    /// <summary>
    /// False after a reset, an unmapped key or a sign key; while false, vowel keys give independent
    /// vowels instead of vowel signs.
    /// </summary>
    private bool _hasActiveCluster;
    /// <summary>
    /// Set by the unshifted H key; the next consonant joins the current cluster instead of starting
    /// a new one.
    /// </summary>
    private bool _pendingLink;
    /// <summary>
    /// Length of the output last emitted for the current cluster, measured after FormatOutput, so
    /// in legacy mode it counts converted glyph characters, not Unicode ones.
    /// </summary>
    private int _clusterLegacyLength;

    public string Name => "ZenveFen - Apex Layout";
    public string CurrentBuffer => _cluster.ToUnicode();

    /// <summary>
    /// Controls how output text should be represented.
    /// true  -> legacy Telugu 7 glyph string (default)
    /// false -> Telugu Unicode
    /// </summary>
    public bool IsLegacyOutput { get; set; } = true;

    /// <summary>
    /// No word candidates exist in this engine, so selection never produces output.
    /// </summary>
    public TypingResult SelectWord(string teluguUnicode) => TypingResult.None;

    /// <summary>
    /// Branch order decides shared keys: E after a consonant gives the sign ా (step 4), otherwise
    /// the vowel ఆ (step 5). Tracing J then E in Unicode mode: J inserts క (delete 0, length 1); E
    /// sets the matra, and ReplaceCluster deletes 1 and inserts కా, recording length 2.
    /// </summary>
    public TypingResult ProcessKey(char key, bool shift)
    {
        // 1) H = conjunct link key / Shift+H = virama
        if (IsLinkKey(key, shift))
        {
            if (_hasActiveCluster && IsConsonant(_cluster.BaseConsonant))
            {
                _pendingLink = true;
                // The link key inserts nothing; it only arms _pendingLink, and a consonant must
                // follow to form the conjunct.
                return TypingResult.Output(deleteLength: 0, textToInsert: "");
            }

            return TypingResult.None;
        }

        if (shift && (key is 'h' or 'H'))
        {
            if (_hasActiveCluster && IsConsonant(_cluster.BaseConsonant))
            {
                _pendingLink = false;
                // The virama is stored as the matra, so it replaces any vowel sign already typed
                // and is itself replaced by a later vowel sign.
                _cluster.Matra = "్";
                return ReplaceCluster();
            }

            Reset();
            // With no consonant to attach to, the virama is emitted alone and no cluster stays
            // active.
            return OutputNewCluster(text: "్"); // standalone virama
        }

        // 2) Pure sign keys
        string? sign = GetSign(key, shift);
        if (sign != null)
        {
            _pendingLink = false;
            if (_hasActiveCluster)
            {
                _cluster.Sign = sign;
                var replaceResult = ReplaceCluster();
                // The cluster data is kept but marked inactive, so the next key cannot extend it
                // and the next consonant clears it.
                _hasActiveCluster = false; // signs close the cluster in many schemes
                return replaceResult;
            }

            // With no active cluster the sign is emitted alone and the cluster model is left
            // untouched.
            return OutputNewCluster(text: sign);
        }

        // 3) Consonants
        string? consonant = GetConsonant(key, shift);
        if (consonant != null)
        {
            if (_pendingLink && _hasActiveCluster && IsConsonant(_cluster.BaseConsonant))
            {
                _pendingLink = false;
                // Tracing J, H, L in Unicode mode: క is emitted (length 1), H arms the link, and L
                // adds న, so ReplaceCluster deletes 1 and inserts క్న (length 3).
                _cluster.Conjuncts.Add(consonant);
                return ReplaceCluster();
            }

            _pendingLink = false;
            // A consonant without a pending link always starts a new cluster, leaving the previous
            // one on screen.
            _cluster.Clear();
            _cluster.BaseConsonant = consonant;
            _hasActiveCluster = true;

            return OutputNewCluster();
        }

        // 4) Matras / dependent vowels apply only after base consonant
        if (_hasActiveCluster && IsConsonant(_cluster.BaseConsonant))
        {
            string? matra = GetDependentVowelSign(key, shift);
            if (matra != null)
            {
                _pendingLink = false;
                _cluster.Matra = matra;
                return ReplaceCluster();
            }
        }

        // 5) Independent vowel
        string? indepVowel = GetIndependentVowel(key, shift);
        if (indepVowel != null)
        {
            _pendingLink = false;
            _cluster.Clear();
            // The vowel sits in BaseConsonant but fails IsConsonant, so later vowel-sign and link
            // keys do not attach to it, while sign keys still do: Q then G gives అం.
            _cluster.BaseConsonant = indepVowel;
            _hasActiveCluster = true;

            return OutputNewCluster();
        }

        Reset();
        return TypingResult.None;
    }

    public TypingResult ProcessBackspace()
    {
        // A pending link is the only state undone in place: the backspace just cancels it and the
        // cluster stays active.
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
        _cluster.Clear();
    }

    // ---------- KEY SETS ----------

    private static bool IsLinkKey(char key, bool isShiftDown) =>
        !isShiftDown && key is 'h' or 'H';

    /// <summary>
    /// Checks only the first character, so multi-letter values such as క్ష count as consonants
    /// because they start with క.
    /// </summary>
    private static bool IsConsonant(string unicode)
    {
        if (string.IsNullOrEmpty(unicode)) return false;
        char c = unicode[0];
        // KA..HA, RRA, plus vanguna like క్ష are treated as consonant blocks.
        return (c >= '\u0C15' && c <= '\u0C39') || c == '\u0C31';
    }

    /// <summary>
    /// Keys are uppercased first, so letter keys match whatever case the host passes; the shifted
    /// table lists both the unshifted and shifted punctuation characters, since either may arrive
    /// with Shift held.
    /// </summary>
    private static string? GetConsonant(char key, bool isShiftDown)
    {
        char upper = char.ToUpperInvariant(key);
        if (isShiftDown)
        {
            return upper switch
            {
                'J' => "ఖ",
                'X' => "ఘ",
                'R' => "ఙ",
                'M' => "ఛ",
                '/' or '?' => "ఝ",
                'T' => "ఞ",
                'Z' => "ఠ",
                'C' => "ఢ",
                'L' => "ణ",
                'S' => "థ",
                'D' => "ధ",
                ':' or ';' => "ఫ",
                'V' => "భ",
                'B' => "హ",
                'F' => "శ",
                '"' or '\'' => "ష",
                'A' => "ళ",
                'K' => "ఱ",
                'Y' => "క్ష", // common vanguna
                _ => null
            };
        }
        return upper switch
        {
            'J' => "క",
            'X' => "గ",
            'M' => "చ",
            '/' => "జ",
            'Z' => "ట",
            'C' => "డ",
            'S' => "త",
            'D' => "ద",
            'L' => "న",
            ';' => "ప",
            'V' => "బ",
            'B' => "మ",
            'N' => "య",
            'K' => "ర",
            'A' => "ల",
            'F' => "వ",
            '\'' => "స",
            _ => null
        };
    }

    private static string? GetIndependentVowel(char key, bool isShiftDown)
    {
        char upper = char.ToUpperInvariant(key);
        if (isShiftDown)
        {
            return upper switch
            {
                'E' => "ౠ",
                'W' => "ఋ",
                _ => null
            };
        }

        return upper switch
        {
            'Q' => "అ",
            'E' => "ఆ",
            'R' => "ఇ",
            'W' => "ఈ",
            'I' => "ఉ",
            'P' => "ఊ",
            'U' => "ఎ",
            'O' => "ఏ",
            '[' or '{' => "ఐ",
            'T' => "ఒ",
            'Y' => "ఓ",
            ']' or '}' => "ఔ",
            _ => null
        };
    }

    /// <summary>
    /// Uses the same keys as GetIndependentVowel, so one key gives a vowel sign after a consonant
    /// and an independent vowel otherwise.
    /// </summary>
    private static string? GetDependentVowelSign(char key, bool isShiftDown)
    {
        char upper = char.ToUpperInvariant(key);
        if (isShiftDown)
        {
            return upper switch
            {
                'E' => "ౄ",
                'W' => "ృ",
                _ => null
            };
        }

        return upper switch
        {
            'E' => "ా",
            'R' => "ి",
            'W' => "ీ",
            'I' => "ు",
            'P' => "ూ",
            'U' => "ె",
            'O' => "ే",
            '[' or '{' => "ై",
            'T' => "ొ",
            'Y' => "ో",
            ']' or '}' => "ౌ",
            _ => null
        };
    }

    private static string? GetSign(char key, bool isShiftDown)
    {
        char upper = char.ToUpperInvariant(key);
        // Support both symbol and non-shift fallback for 'G'
        if (isShiftDown && (upper == 'G' || key == '|' || key == '\\')) return "ః"; // visarga
        if (!isShiftDown && upper == 'G') return "ం"; // anusvara
        return null;
    }

    /// <summary>
    /// Records the new output's length so the next ReplaceCluster knows how much to delete; nothing
    /// already on screen is removed.
    /// </summary>
    private TypingResult OutputNewCluster(string? text = null)
    {
        string source = text ?? _cluster.ToUnicode();
        string output = FormatOutput(source);
        _clusterLegacyLength = output.Length;
        return TypingResult.Output(deleteLength: 0, textToInsert: output);
    }

    private TypingResult ReplaceCluster()
    {
        string source = _cluster.ToUnicode();
        string output = FormatOutput(source);
        // The previous length is taken before it is overwritten, so each replacement deletes
        // exactly what the last output inserted.
        int deleteLen = _clusterLegacyLength;
        _clusterLegacyLength = output.Length;
        return TypingResult.Output(deleteLength: deleteLen, textToInsert: output);
    }

    private string FormatOutput(string teluguUnicode)
    {
        // The whole cluster is converted each time, so legacy glyph order within the cluster is
        // recomputed on every key.
        if (!IsLegacyOutput) return teluguUnicode;
        return Telugu7Encoder.Convert(teluguUnicode);
    }

    // ---------- INTERNAL CLUSTER MODEL ----------

    private sealed class ApexCluster
    {
        public string BaseConsonant = "";
        public readonly List<string> Conjuncts = new();
        public string Matra = "";
        public string Sign = "";

        public void Clear()
        {
            BaseConsonant = "";
            Conjuncts.Clear();
            Matra = "";
            Sign = "";
        }

        public string ToUnicode()
        {
            // Builds base, then each conjunct consonant preceded by a virama, then the vowel sign,
            // then the closing sign; for base క, conjunct ష and matra ా this gives క్షా.
            var sb = new StringBuilder();
            sb.Append(BaseConsonant);
            foreach (var c in Conjuncts)
            {
                sb.Append('్');
                sb.Append(c);
            }
            sb.Append(Matra);
            sb.Append(Sign);
            return sb.ToString();
        }
    }
}
