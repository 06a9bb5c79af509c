/*
 * Converts romanized Telugu text into Telugu script. It uses mapping tables read from a JSON file
 * plus a per-user word list, and both are loaded once by the static constructor. Convert either
 * returns protected text (numbers, URLs, paths) unchanged or tries the lookups in order: phrase,
 * user word, common word, external corpus. Anything still unmatched goes to a greedy left-to-right
 * transliterator. That transliterator picks the longest matching roman key at each position and
 * decides whether to add a vowel sign, a virama, an anusvara or a vocalic-R sign. All state is
 * static and shared, and LoadFromSmartJson replaces the tables in place at runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenveFen
{
    public static class TeluguSmartEngine
    {
        /// <summary>
        /// True only after a JSON table file was found and fully parsed; any missing file or parse
        /// error leaves it false with every table empty.
        /// </summary>
        public static bool IsLoadedFromJson { get; private set; } = false;
        /// <summary>
        /// U+0C4D, the sign that suppresses a consonant's inherent vowel; appended to form clusters
        /// and explicit half-consonants.
        /// </summary>
        private const char Virama = '్';

        /// <summary>
        /// Phrase and word exception lookups ignore case, unlike the roman keys of the
        /// transliteration tables, which are matched ordinally after canonicalization.
        /// </summary>
        private static readonly Dictionary<string, string> PhraseExceptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> WordExceptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only by LoadUserDictionary and never cleared, so a JSON reload or fallback leaves
        /// user entries intact.
        /// </summary>
        private static readonly Dictionary<string, string> UserDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        public static string LoadedJsonPath { get; private set; } = string.Empty;

        /// <summary>
        /// Each table is sorted by descending roman length; Match still scans every entry, so the
        /// sort only decides which equal-length duplicate comes first.
        /// </summary>
        private static (string Roman, string Telugu)[] SpecialSequences = Array.Empty<(string, string)>();
        private static (string Roman, string Telugu)[] Consonants = Array.Empty<(string, string)>();
        private static (string Roman, string Independent, string Mark)[] Vowels = Array.Empty<(string, string, string)>();

        private static readonly Regex UrlRegex = new Regex(@"(?i)\b(?:https?://|www\.)\S+", RegexOptions.Compiled);
        private static readonly Regex EmailRegex = new Regex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);
        private static readonly Regex WindowsPathRegex = new Regex(@"\b[A-Za-z]:\\[^\s]+", RegexOptions.Compiled);
        private static readonly Regex NumberRegex = new Regex(@"^\d+(?:[.,]\d+)?$", RegexOptions.Compiled);
        private static readonly Regex MentionOrHashRegex = new Regex(@"^[@#][A-Za-z0-9_]+$", RegexOptions.Compiled);

        /// <summary>
        /// Tables load first, then the user dictionary; both swallow their own errors, so type
        /// initialization does not fail on a bad or missing file.
        /// </summary>
        static TeluguSmartEngine()
        {
            LoadFromSmartJson();
            LoadUserDictionary();
        }

        /// <summary>
        /// With no argument, four candidate locations are tried in order: the app folder, the
        /// per-user LocalApplicationData folder, three levels above the app folder, and the working
        /// directory. The first existing file wins; a custom path is the only candidate when given.
        /// </summary>
        public static bool LoadFromSmartJson(string? customPath = null)
        {
            try
            {
                string? jsonPath = (string.IsNullOrEmpty(customPath) 
                    ? new[] {
                        Path.Combine(AppContext.BaseDirectory, "ZenveFen_Smart.json"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveFen", "ZenveFen_Smart.json"),
                        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "ZenveFen_Smart.json"),
                        "ZenveFen_Smart.json"
                    } 
                    : new[] { customPath }
                ).FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));

                // Having no file is not an error, but it still wipes any tables that were loaded
                // earlier.
                if (jsonPath == null)
                {
                    ApplyDefaultFallback();
                    return false;
                }

                string json = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Later JSON keys overwrite earlier ones, and because the comparer ignores case,
                // "Ravi" and "ravi" collapse to one entry.
                PhraseExceptions.Clear();
                if (root.TryGetProperty("phraseExceptions", out var pe) && pe.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in pe.EnumerateObject()) PhraseExceptions[prop.Name] = prop.Value.GetString() ?? string.Empty;
                }

                WordExceptions.Clear();
                if (root.TryGetProperty("wordExceptions", out var we) && we.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in we.EnumerateObject()) WordExceptions[prop.Name] = prop.Value.GetString() ?? string.Empty;
                }

                var specials = new List<(string Roman, string Telugu)>();
                if (root.TryGetProperty("specialSequences", out var ss) && ss.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in ss.EnumerateArray())
                    {
                        // GetProperty throws when an entry lacks "telugu", which lands in the
                        // catch and discards the whole load, not just this entry.
                        var tel = item.GetProperty("telugu").GetString() ?? string.Empty;
                        if (item.TryGetProperty("roman", out var rom) && rom.ValueKind == JsonValueKind.Array)
                            foreach (var r in rom.EnumerateArray()) if (!string.IsNullOrEmpty(r.GetString())) specials.Add((r.GetString()!, tel));
                    }
                }
                // OrderByDescending is stable, so among equal-length keys the JSON order is kept
                // and the earliest one wins in Match.
                SpecialSequences = specials.OrderByDescending(s => s.Roman.Length).ToArray();

                var cons = new List<(string Roman, string Telugu)>();
                if (root.TryGetProperty("consonants", out var cn) && cn.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in cn.EnumerateArray())
                    {
                        var tel = item.GetProperty("telugu").GetString() ?? string.Empty;
                        if (item.TryGetProperty("roman", out var rom) && rom.ValueKind == JsonValueKind.Array)
                            foreach (var r in rom.EnumerateArray()) if (!string.IsNullOrEmpty(r.GetString())) cons.Add((r.GetString()!, tel));
                    }
                }
                Consonants = cons.OrderByDescending(c => c.Roman.Length).ToArray();

                var indepVowels = new Dictionary<string, string>(StringComparer.Ordinal);
                if (root.TryGetProperty("independentVowels", out var iv) && iv.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in iv.EnumerateArray())
                    {
                        var tel = item.GetProperty("telugu").GetString() ?? string.Empty;
                        if (item.TryGetProperty("roman", out var rom) && rom.ValueKind == JsonValueKind.Array)
                            foreach (var r in rom.EnumerateArray()) if (!string.IsNullOrEmpty(r.GetString())) indepVowels[r.GetString()!] = tel;
                    }
                }

                var depVowels = new Dictionary<string, string>(StringComparer.Ordinal);
                if (root.TryGetProperty("dependentVowels", out var dv) && dv.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in dv.EnumerateArray())
                    {
                        var sign = item.GetProperty("sign").GetString() ?? string.Empty;
                        if (item.TryGetProperty("roman", out var rom) && rom.ValueKind == JsonValueKind.Array)
                            foreach (var r in rom.EnumerateArray()) if (!string.IsNullOrEmpty(r.GetString())) depVowels[r.GetString()!] = sign;
                    }
                }

                var vowel = new List<(string Roman, string Independent, string Mark)>();
                // Merges both vowel tables by roman key. A key present on only one side gets an
                // empty string for the other, so such a vowel after a consonant appends no sign
                // and leaves the inherent vowel.
                foreach (var key in indepVowels.Keys.Union(depVowels.Keys).Distinct())
                {
                    var indep = indepVowels.TryGetValue(key, out var ind) ? ind : string.Empty;
                    var mark = depVowels.TryGetValue(key, out var m) ? m : string.Empty;
                    vowel.Add((key, indep, mark));
                }
                Vowels = vowel.OrderByDescending(v => v.Roman.Length).ToArray();

                IsLoadedFromJson = true;
                LoadedJsonPath = jsonPath;
                return true;
            }
            catch
            {
                ApplyDefaultFallback();
                return false;
            }
        }

        /// <summary>
        /// Empties every JSON-derived table so transliteration still runs and passes unmapped
        /// letters through unchanged.
        /// </summary>
        private static void ApplyDefaultFallback()
        {
            // Minimal runtime guardrails (no giant in-code library)
            IsLoadedFromJson = false;
            LoadedJsonPath = string.Empty;
            PhraseExceptions.Clear();
            WordExceptions.Clear();
            SpecialSequences = Array.Empty<(string, string)>();
            Consonants = Array.Empty<(string, string)>();
            Vowels = Array.Empty<(string, string, string)>();
        }

        private static void LoadUserDictionary()
        {
            try
            {
                string fixedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveFen", "custom_smart_words.json");
                string oldPath = Path.Combine(AppContext.BaseDirectory, "custom_smart_words.json");
                // The per-user LocalApplicationData file takes precedence over one beside the
                // executable; only one of them is read.
                string? activePath = File.Exists(fixedPath) ? fixedPath : (File.Exists(oldPath) ? oldPath : null);

                if (activePath != null && File.Exists(activePath))
                {
                    string json = File.ReadAllText(activePath, System.Text.Encoding.UTF8);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dict != null)
                    {
                        // Entries merge into any existing ones rather than replacing the whole
                        // dictionary; unreadable JSON is ignored silently.
                        foreach (var kvp in dict) UserDictionary[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A live read-only view of the word exceptions, so it reflects later reloads.
        /// </summary>
        public static IReadOnlyDictionary<string, string> PublicCommonWords => WordExceptions;

        /// <summary>
        /// Protection and phrase lookup use the trimmed text, but the space test uses the raw
        /// input. So "pani " with a trailing space goes through ConvertSentence, which keeps that
        /// space, while a protected input is returned untrimmed.
        /// </summary>
        public static string Convert(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            string t = input.Trim();
            if (IsProtected(t))
                return input;

            // Phrase exceptions are checked before the space split, so a whole multi-word phrase
            // can map as one unit.
            if (PhraseExceptions.TryGetValue(t, out var phrase)) return phrase;

            if (input.Contains(' '))
                return ConvertSentence(input);

            if (UserDictionary.TryGetValue(t, out var user)) return user;
            if (WordExceptions.TryGetValue(t, out var exc)) return exc;
            
            // ShouldUseCorpusExact already rejects capitals, so the corpus result is dropped only
            // when the word has "tt" and the corpus form contains ట్ట. For example, with "pattu"
            // whose corpus form holds ట్ట, the word falls through to the transliterator.
            if (ShouldUseCorpusExact(t) && TeluguCorpusEngine.TryGetExact(t, out var corpus) && (t.Contains('T') || !t.Contains("tt") || !corpus.Contains("ట్ట")))
                return corpus;
            
            return TransliterateSingleWord(input);
        }

        private static bool IsProtected(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (text.Equals("Photoshop", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Adobe", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Adobe Photoshop", StringComparison.OrdinalIgnoreCase))
                return true;

            // Accepts plain digits or one decimal part with a dot or comma, such as "3.14" or
            // "1,000"; "1,000,000" is not matched.
            if (NumberRegex.IsMatch(text)) return true;
            if (MentionOrHashRegex.IsMatch(text)) return true;
            if (UrlRegex.IsMatch(text)) return true;
            if (EmailRegex.IsMatch(text)) return true;
            if (WindowsPathRegex.IsMatch(text)) return true;

            return false;
        }

        private static string ConvertSentence(string sentence)
        {
            var sb = new StringBuilder();
            // The capturing group makes Regex.Split keep each whitespace run as its own token, so
            // spacing is rebuilt exactly. Input that starts with whitespace yields a leading empty
            // token, which is skipped.
            string[] tokens = Regex.Split(sentence, @"(\s+)");

            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token))
                    continue;

                if (char.IsWhiteSpace(token[0]))
                {
                    sb.Append(token);
                    continue;
                }

                if (IsProtected(token))
                {
                    sb.Append(token);
                    continue;
                }

                // Each token follows the same lookup order as Convert, minus phrase exceptions,
                // and is looked up without trimming.
                if (UserDictionary.TryGetValue(token, out var user))
                {
                    sb.Append(user);
                    continue;
                }
                if (WordExceptions.TryGetValue(token, out var exc))
                {
                    sb.Append(exc);
                    continue;
                }

                if (ShouldUseCorpusExact(token) && TeluguCorpusEngine.TryGetExact(token, out var corpus))
                {
                    if (token.Contains('T') || !token.Contains("tt") || !corpus.Contains("ట్ట"))
                    {
                        sb.Append(corpus);
                        continue;
                    }
                }

                sb.Append(TransliterateSingleWord(token));
            }

            return sb.ToString();
        }

        private static string TransliterateSingleWord(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            string text = CanonicalizeRomanInput(input);
            var result = new StringBuilder();
            int index = 0;

            // Each pass consumes at least one character, so the loop always ends. Rule priority
            // follows the order of the branches below: q, anusvara, special sequence, ha-dda
            // cluster, doubled letter, consonant, initial ru, vowel, pass-through.
            while (index < text.Length)
            {
                if (!char.IsLetter(text[index]))
                {
                    result.Append(text[index]);
                    index++;
                    continue;
                }

                // Canonicalization lowercases 'Q', so both cases insert an explicit virama and are
                // consumed without output of their own.
                if (text[index] == 'q')
                {
                    result.Append(Virama);
                    index++;
                    continue;
                }

                if (IsSunna(text, index))
                {
                    result.Append('ం');
                    index++;
                    continue;
                }

                // For a special sequence ending in r that is followed by one u, only the first
                // character of its Telugu mapping is kept, plus the vocalic-R sign ృ, and the u is
                // consumed. A doubled uu, or "tr" followed by "uvu", skips this and takes the
                // normal path.
                var specialMatch = Match(text, index, SpecialSequences);
                if (specialMatch.HasValue)
                {
                    string roman = specialMatch.Value.Roman;

                    // 'r' vocalic sequences take priority over any cluster combining if next vowel is 'u' or 'U'
                    if (roman.EndsWith("r", StringComparison.OrdinalIgnoreCase) && index + roman.Length < text.Length)
                    {
                        if (text[index + roman.Length] == 'u' || text[index + roman.Length] == 'U')
                        {
                            bool nextIsU = (index + roman.Length + 1 < text.Length && (text[index + roman.Length + 1] == 'u' || text[index + roman.Length + 1] == 'U'));
                            bool isTruvu = roman.Equals("tr", StringComparison.OrdinalIgnoreCase) && index + roman.Length + 2 <= text.Length && string.Compare(text, index + roman.Length + 1, "vu", 0, 2, StringComparison.OrdinalIgnoreCase) == 0;
                            
                            if (!nextIsU && !isTruvu)
                            {
                                char baseC = specialMatch.Value.Telugu[0];
                                result.Append(baseC);
                                result.Append('ృ');
                                index += roman.Length + 1;
                                continue;
                            }
                        }
                    }

                    // A non-initial "sth" always becomes స్త regardless of its table mapping. At
                    // index 0 it falls through to the generic branch.
                    if (roman.Equals("sth", StringComparison.OrdinalIgnoreCase) && index > 0)
                    {
                        index += roman.Length;
                        var vowelMatchSth = MatchVowel(text, index, Vowels);
                        result.Append("స్త");
                        if (vowelMatchSth.HasValue)
                        {
                            result.Append(vowelMatchSth.Value.Mark);
                            index += vowelMatchSth.Value.Roman.Length;
                        }
                        else
                        {
                            if (index < text.Length)
                            {
                                if (Match(text, index, Consonants).HasValue || Match(text, index, SpecialSequences).HasValue)
                                {
                                    result.Append(Virama);
                                }
                            }
                        }
                        continue;
                    }

                    // The vowel is matched after the sequence is consumed; when none follows, a
                    // virama is added only if another consonant or sequence starts next. A
                    // word-final consonant thus keeps its inherent vowel.
                    index += specialMatch.Value.Roman.Length;

                    var vowelMatch = MatchVowel(text, index, Vowels);
                    result.Append(specialMatch.Value.Telugu);

                    if (vowelMatch.HasValue)
                    {
                        result.Append(vowelMatch.Value.Mark);
                        index += vowelMatch.Value.Roman.Length;
                    }
                    else if (!IsVowelStart(roman[roman.Length - 1]) && EndsWithConsonant(specialMatch.Value.Telugu))
                    {
                        if (index < text.Length)
                        {
                            if (Match(text, index, Consonants).HasValue || Match(text, index, SpecialSequences).HasValue)
                            {
                                result.Append(Virama);
                            }
                        }
                    }
                    continue;
                }

                // Handles "dda" only right after "ha", as in "hadda", emitting ద్ధ and consuming
                // the trailing 'a' as the inherent vowel.
                if (IsHaAspiratedDaCluster(text, index))
                {
                    result.Append('ద');
                    result.Append(Virama);
                    result.Append('ధ');
                    index += 3;
                    continue;
                }

                // A doubled non-vowel letter whose single form is a one-character consonant emits
                // that consonant plus virama and advances by one. The second copy is then read as
                // a normal consonant; for "amma", with m mapped, this yields మ్ then మ.
                if (index + 2 <= text.Length &&
                    char.ToLowerInvariant(text[index]) == char.ToLowerInvariant(text[index + 1]) &&
                    !IsVowelStart(text[index]))
                {
                    var doubleSingle = Match(text, index, Consonants);
                    if (doubleSingle.HasValue && doubleSingle.Value.Roman.Length == 1)
                    {
                        result.Append(doubleSingle.Value.Telugu);
                        result.Append(Virama);
                        index++;
                        continue;
                    }
                }

                var consonantMatch = Match(text, index, Consonants);
                if (consonantMatch.HasValue)
                {
                    index += consonantMatch.Value.Roman.Length;

                    // Consonant + "ru" takes the vocalic sign when "ru" is final or followed by a consonant other than 'r'
                    if (consonantMatch.Value.Roman != "r" && index + 2 <= text.Length && string.Compare(text, index, "ru", 0, 2, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (index + 2 == text.Length || !IsVowelStart(text[index + 2]))
                        {
                            if (!(index + 2 < text.Length && (text[index + 2] == 'r' || text[index + 2] == 'R')))
                            {
                                result.Append(consonantMatch.Value.Telugu);
                                result.Append('ృ');
                                index += 2;
                                continue;
                            }
                        }
                    }

                    // Records whether this consonant continues a cluster, so a word-final cluster
                    // such as "...kt" ends with a virama on t as well, unlike a lone final
                    // consonant.
                    bool prevWasVir = result.Length > 0 && result[result.Length - 1] == '్';

                    var vowelMatch = MatchVowel(text, index, Vowels);
                    result.Append(consonantMatch.Value.Telugu);

                    if (vowelMatch.HasValue)
                    {
                        result.Append(vowelMatch.Value.Mark);
                        index += vowelMatch.Value.Roman.Length;
                    }
                    else
                    {
                        if (index < text.Length && (Match(text, index, Consonants).HasValue || Match(text, index, SpecialSequences).HasValue))
                        {
                            result.Append(Virama);
                        }
                        else if (prevWasVir) result.Append(Virama);
                    }
                    continue;
                }

                // Reached only when no consonant key matched here; "ru" becomes the independent
                // vowel ఋ only at word start or after a non-letter.
                if (index + 2 <= text.Length && string.Compare(text, index, "ru", 0, 2, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (index == 0 || !char.IsLetter(text[index - 1]))
                    {
                        result.Append('ఋ');
                        index += 2;
                        continue;
                    }
                }

                var vowelMatch2 = MatchVowel(text, index, Vowels);
                if (vowelMatch2.HasValue)
                {
                    result.Append(vowelMatch2.Value.Independent);
                    index += vowelMatch2.Value.Roman.Length;
                    continue;
                }

                // An unmapped letter, including any letter when the tables are empty, is copied as
                // is.
                result.Append(text[index++]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Detects anusvara: a lowercase n or m after a, e, i, o or u and before a consonant from
        /// the table, excluding l, m, r, v, w, y, and also n for 'n'. Word-final m after a vowel
        /// counts, so "ganga" gives ం at the first n and so does "idam" at the end, but final n
        /// never does.
        /// </summary>
        private static bool IsSunna(string text, int index)
        {
            char c = text[index];
            if (c != 'n' && c != 'm') return false;
            if (index == 0) return false;

            char prev = text[index - 1];
            if (!IsVowelStart(prev)) return false;

            if (index + 1 >= text.Length)
                return c == 'm';

            char next = text[index + 1];
            if (IsVowelStart(next)) return false;

            if (c == 'n')
            {
                if (next == 'l' || next == 'm' || next == 'n' || next == 'r' || next == 'v' || next == 'w' || next == 'y')
                    return false;
            }
            else
            {
                if (next == 'l' || next == 'm' || next == 'r' || next == 'v' || next == 'w' || next == 'y')
                    return false;
            }

            return Match(text, index + 1, Consonants).HasValue;
        }

        /// <summary>
        /// Requires "ha" before the "dd" and an 'a' after it, so it never fires before index 2 or
        /// without a following 'a'.
        /// </summary>
        private static bool IsHaAspiratedDaCluster(string text, int index)
        {
            if (index < 2 || index + 2 >= text.Length) return false;
            if (text[index] != 'd' || text[index + 1] != 'd' || text[index + 2] != 'a') return false;
            return (text[index - 2] == 'h' && text[index - 1] == 'a');
        }

        /// <summary>
        /// The corpus is consulted only for all-letter, all-lowercase words of five or more
        /// characters, so short words and words with capitals are always transliterated.
        /// </summary>
        private static bool ShouldUseCorpusExact(string roman)
        {
            if (roman.Length < 5)
                return false;

            if (!roman.All(char.IsLetter))
                return false;

            if (roman.Any(char.IsUpper))
                return false;

            return true;
        }

        /// <summary>
        /// Treats the Telugu consonant block U+0C15 to U+0C39 and the two letters U+0C58 and U+0C59
        /// as consonant endings.
        /// </summary>
        private static bool EndsWithConsonant(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            char c = s[s.Length - 1];
            return (c >= '\u0C15' && c <= '\u0C39') || c == '\u0C58' || c == '\u0C59' || c == '\u0C31' || c == '\u0C33';
        }

        /// <summary>
        /// Only the five Latin vowel letters count; 'r' is never treated as a vowel here.
        /// </summary>
        private static bool IsVowelStart(char value)
        {
            return value == 'A' || value == 'E' || value == 'I' || value == 'O' || value == 'U' ||
                   value == 'a' || value == 'e' || value == 'i' || value == 'o' || value == 'u';
        }

        /// <summary>
        /// Keeps the listed capitals, which the tables can use as distinct keys such as retroflex
        /// or long forms, and lowercases all other characters. 'S' is kept whether or not 'h'
        /// follows.
        /// </summary>
        private static string CanonicalizeRomanInput(string input)
        {
            var sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == 'S' && i + 1 < input.Length && char.ToLowerInvariant(input[i + 1]) == 'h')
                {
                    sb.Append('S');
                }
                else
                {
                    sb.Append(c == 'A' || c == 'B' || c == 'D' || c == 'E' || c == 'G' || c == 'I' || c == 'J' || c == 'K' ||
                              c == 'L' || c == 'N' || c == 'O' || c == 'P' || c == 'R' || c == 'S' || c == 'T' || c == 'U' ||
                              c == 'V' || c == 'W' ? c : char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the longest option that is an ordinal, case-sensitive prefix of the text at
        /// index. On equal lengths the earlier option wins, because only a strictly longer one
        /// replaces the current best; null means no match.
        /// </summary>
        private static (string Roman, string Telugu)? Match(string text, int index, (string Roman, string Telugu)[] options)
        {
            (string Roman, string Telugu)? best = null;
            foreach (var option in options)
            {
                if (best == null || option.Roman.Length > best.Value.Roman.Length)
                {
                    if (index + option.Roman.Length <= text.Length &&
                        string.Compare(text, index, option.Roman, 0, option.Roman.Length, StringComparison.Ordinal) == 0)
                    {
                        best = option;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The same longest-prefix rule applied to vowel rows, returning both the independent form
        /// and the dependent sign.
        /// </summary>
        private static (string Roman, string Independent, string Mark)? MatchVowel(string text, int index, (string Roman, string Independent, string Mark)[] options)
        {
            (string Roman, string Independent, string Mark)? best = null;
            foreach (var option in options)
            {
                if (best == null || option.Roman.Length > best.Value.Roman.Length)
                {
                    if (index + option.Roman.Length <= text.Length &&
                        string.Compare(text, index, option.Roman, 0, option.Roman.Length, StringComparison.Ordinal) == 0)
                    {
                        best = option;
                    }
                }
            }
            return best;
        }
    }
}
