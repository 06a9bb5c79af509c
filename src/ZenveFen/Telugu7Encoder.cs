/*
 * Turns Unicode Telugu text into a legacy font encoding, using glyph tables read once from a JSON
 * file beside the program. Convert walks the input left to right. At each position it first tries
 * Gunintam keys longer than two characters, longest first, and copies non-Telugu characters
 * through unchanged. Otherwise it reads one syllable (a base, any virama-linked vattus, then a
 * matra or a trailing virama) and writes the left vattus, the base glyph and the right vattus in
 * that order.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZenveFen;

/// <summary>
/// Converts Unicode Telugu text into the Telugu7 legacy font encoding.
/// </summary>
public static class Telugu7Encoder
{
    /// <summary>
    /// Base, Vattu and Gunintam map Unicode sequences to output text, and LeftVattu lists the vattu
    /// keys whose glyph is written before the base glyph.
    /// </summary>
    private sealed class MappingData
    {
        public Dictionary<string, string> Base { get; set; } = new();
        public Dictionary<string, string> Vattu { get; set; } = new();
        public Dictionary<string, string> Gunintam { get; set; } = new();
        public List<string> LeftVattu { get; set; } = new();
    }

    /// <summary>
    /// Static initializers run in text order, so this field must stay above PreSortedLigatures,
    /// which reads it. A missing file makes the type initializer throw, so every later Convert call
    /// fails.
    /// </summary>
    private static readonly MappingData Maps = Load();

    // Sort Gunintam phrases by length descending so longest sequences match first
    private static readonly KeyValuePair<string, string>[] PreSortedLigatures = 
        Maps.Gunintam
            .Where(entry => entry.Key.Length > 2)
            .OrderByDescending(entry => entry.Key.Length)
            .ToArray();

    private static MappingData Load()
    {
        var jsonPath = Path.Combine(AppContext.BaseDirectory, "Telugu7_FullMapping.json");
        var json = File.ReadAllText(jsonPath, Encoding.UTF8);
        // Case-insensitive names let keys such as base or vattu fill these properties, and a JSON
        // null yields empty maps.
        return JsonSerializer.Deserialize<MappingData>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? new MappingData();
    }

    private const char Virama = '్';
    private const string Ksha = "క్ష";
    private const string Matras = "ాిీుూృౄెేైొోౌౕౖౢౣ";

    private static bool IsTelugu(char c) => c >= 0x0C00 && c <= 0x0C7F;

    private static bool IsMatra(char c) => Matras.IndexOf(c) >= 0;

    public static string Convert(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        var sb = new StringBuilder();
        int index = 0;

        while (index < input.Length)
        {
            bool foundLigature = false;

            // Greedily match pre-sorted Gunintam phrases from the mapping JSON
            foreach (var entry in PreSortedLigatures)
            {
                // Keys are ordered by length, so a longer phrase beats a shorter one that shares
                // its start. Keys of equal length keep dictionary order, because OrderByDescending
                // is a stable sort.
                if (input.AsSpan(index).StartsWith(entry.Key, StringComparison.Ordinal))
                {
                    sb.Append(entry.Value);
                    index += entry.Key.Length;
                    foundLigature = true;
                    break;
                }
            }

            if (foundLigature) continue;

            char ch = input[index];
            if (!IsTelugu(ch))
            {
                sb.Append(ch);
                index++;
                continue;
            }


            // consonant / Ksha
            string baseChar = ch.ToString();
            int next = index + 1;
            if (input.AsSpan(index).StartsWith(Ksha, StringComparison.Ordinal))
            {
                baseChar = Ksha;
                next = index + Ksha.Length;
            }

            // collect vattus while pattern consonant + virama
            var vattus = new List<string>();
            // Each round needs a character after the virama. Example: if no Gunintam key matched
            // first, క్క gives base క, then the virama at 1 and vattu క, so next becomes 3. A
            // virama at the end of the input, or before a non-Telugu character, stops the loop and
            // is left for the trailing-virama check.
            while (next + 1 < input.Length && input[next] == Virama)
            {
                if (input.AsSpan(next + 1).StartsWith(Ksha, StringComparison.Ordinal))
                {
                    vattus.Add(Ksha);
                    next += 1 + Ksha.Length;
                }
                else if (IsTelugu(input[next + 1]))
                {
                    vattus.Add(input[next + 1].ToString());
                    next += 2;
                }
                else
                    break;
            }

            // optional matra
            string matra = string.Empty;
            if (next < input.Length && IsMatra(input[next]))
            {
                matra = input[next].ToString();
                next++;
            }

            // trailing virama (not vattu pattern)
            bool trailingVirama = false;
            if (matra.Length == 0 && next < input.Length && input[next] == Virama)
            {
                trailingVirama = true;
                next++;
            }

            // compose glyph
            string key = baseChar + matra;
            string glyph;
            // A combined base-plus-virama Gunintam entry wins. Clearing the flag stops the
            // separate virama glyph from also being appended below.
            if (trailingVirama && Maps.Gunintam.TryGetValue(baseChar + Virama, out var trailingGun))
            {
                glyph = trailingGun;
                trailingVirama = false;
            }
            else if (Maps.Gunintam.TryGetValue(key, out var gun))
            {
                glyph = gun;
            }
            else if (matra.Length > 0)
            {
                // Composes the base and the matra separately. An unmapped base is copied as its
                // Unicode text, while an unmapped matra is dropped.
                var baseMapped = Maps.Gunintam.TryGetValue(baseChar, out var g) ? g : (Maps.Base.TryGetValue(baseChar, out var b) ? b : baseChar);
                var matraMapped = Maps.Base.TryGetValue(matra, out var m) ? m : string.Empty;
                glyph = baseMapped + matraMapped;
            }
            else
            {
                glyph = Maps.Gunintam.TryGetValue(baseChar, out var g2) ? g2 : (Maps.Base.TryGetValue(baseChar, out var b2) ? b2 : baseChar);
            }

            // vattus
            var leftVattus = new StringBuilder();
            var rightVattus = new StringBuilder();
            foreach (var v in vattus)
            {
                // Vattus absent from the Vattu map are skipped, and each side keeps the input
                // order.
                if (Maps.Vattu.TryGetValue(v, out var vKey))
                {
                    if (Maps.LeftVattu.Contains(v))
                        leftVattus.Append(vKey);
                    else
                        rightVattus.Append(vKey);
                }
            }

            sb.Append(leftVattus);
            sb.Append(glyph);
            sb.Append(rightVattus);

            if (trailingVirama)
            {
                if (Maps.Base.TryGetValue(Virama.ToString(), out var vir))
                    sb.Append(vir);
            }

            // next is always past index, so every pass consumes at least one character.
            index = next;
        }

        return sb.ToString();
    }
}
