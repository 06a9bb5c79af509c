/*
 * Holds a case-insensitive map from romanized words to Telugu text, filled once from
 * telugu_corpus.json, and answers exact and prefix queries. The static constructor and each public
 * query call EnsureLoaded, whose double-checked lock reads the file at most once. Loading also
 * indexes each entry under its first one and first two characters, so GetByPrefix scans one small
 * list. TryGetExact falls back to spelling variants and passes every hit through
 * NormalizeCorpusEnding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZenveFen;

/// <summary>
/// Word lookup engine.
/// Loads a Romanized-to-Telugu word corpus and serves exact and prefix lookups.
/// </summary>
public static class TeluguCorpusEngine
{
    private static readonly Dictionary<string, string> _corpus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are one- or two-character prefixes compared ignoring case, and an entry lands in both
    /// its one-character and its two-character bucket. Corpus keys that differ only by case
    /// collapse to one entry in _corpus but all stay in the buckets.
    /// </summary>
    private static readonly Dictionary<string, List<(string Key, string Val)>> _prefixBuckets = new Dictionary<string, List<(string Key, string Val)>>(StringComparer.OrdinalIgnoreCase);
    private static bool _isLoaded;
    private static readonly object _lock = new object();

    public static int WordCount => _corpus.Count;
    public static bool IsLoaded => _isLoaded;

    static TeluguCorpusEngine()
    {
        EnsureLoaded();
    }

    public static void EnsureLoaded()
    {
        if (_isLoaded) return;
        lock (_lock)
        {
            if (_isLoaded) return;
            try
            {
                string expectedPath = Path.Combine(AppContext.BaseDirectory, "telugu_corpus.json");
                if (!File.Exists(expectedPath))
                {
                    // Check workspace root fallback for active development debug runs
                    string devPath = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "telugu_corpus.json");
                    if (File.Exists(devPath))
                    {
                        expectedPath = Path.GetFullPath(devPath);
                    }
                }

                if (File.Exists(expectedPath))
                {
                    var json = File.ReadAllBytes(expectedPath);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dict != null)
                    {
                        foreach (var kvp in dict)
                        {
                            _corpus[kvp.Key] = kvp.Value;

                            // Index into prefix buckets for fast prefix searching
                            string rKey = kvp.Key;
                            if (rKey.Length >= 1)
                            {
                                string p1 = rKey.Substring(0, 1);
                                if (!_prefixBuckets.TryGetValue(p1, out var b1))
                                {
                                    b1 = new List<(string Key, string Val)>();
                                    _prefixBuckets[p1] = b1;
                                }
                                b1.Add((kvp.Key, kvp.Value));

                                if (rKey.Length >= 2)
                                {
                                    string p2 = rKey.Substring(0, 2);
                                    if (!_prefixBuckets.TryGetValue(p2, out var b2))
                                    {
                                        b2 = new List<(string Key, string Val)>();
                                        _prefixBuckets[p2] = b2;
                                    }
                                    b2.Add((kvp.Key, kvp.Value));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Load failures leave the corpus empty
            }
            finally
            {
                // This is set in finally, so a failed or partial load is never retried. The corpus
                // stays empty, or keeps whatever entries were added before the error, for the life
                // of the process.
                _isLoaded = true;
            }
        }
    }



    public static bool TryGetExact(string roman, out string telugu)
    {
        EnsureLoaded();
        // Null, empty or whitespace-only input returns false without any lookup.
        if (string.IsNullOrWhiteSpace(roman))
        {
            telugu = string.Empty;
            return false;
        }

        if (_corpus.TryGetValue(roman, out var result))
        {
            telugu = NormalizeCorpusEnding(roman, result);
            return true;
        }

        // Interchangeable aspirated/unaspirated symmetry for exact matches (Th <-> t, Dh <-> d)
        if (roman.Length >= 4)
        {
            // Only th or dh to t or d is tried, replacing the first two characters: thala becomes
            // tala. Inputs shorter than four characters skip this step. The original roman, not
            // the variant, drives the ending normalization.
            if (roman.StartsWith("th", StringComparison.OrdinalIgnoreCase) || roman.StartsWith("Th", StringComparison.OrdinalIgnoreCase))
            {
                string symmetric = "t" + roman.Substring(2);
                if (_corpus.TryGetValue(symmetric, out var outResult))
                {
                    telugu = NormalizeCorpusEnding(roman, outResult);
                    return true;
                }
            }
            if (roman.StartsWith("dh", StringComparison.OrdinalIgnoreCase) || roman.StartsWith("Dh", StringComparison.OrdinalIgnoreCase))
            {
                string symmetric = "d" + roman.Substring(2);
                if (_corpus.TryGetValue(symmetric, out var outResult))
                {
                    telugu = NormalizeCorpusEnding(roman, outResult);
                    return true;
                }
            }
        }

        // Interchangeable "sth"/"st" symmetry for exact matches (musthabb <-> mustabb)
        if (roman.Length >= 5 && roman.IndexOf("sth", 1, StringComparison.OrdinalIgnoreCase) > 0)
        {
            // The lookbehind skips a leading sth and replaces every later one, and the IndexOf
            // guard from position 1 ensures at least one such occurrence. Example: musthabb
            // becomes mustabb.
            string symmetric = System.Text.RegularExpressions.Regex.Replace(roman, "(?i)(?<=.)sth", "st");
            if (_corpus.TryGetValue(symmetric, out var outResult))
            {
                telugu = NormalizeCorpusEnding(roman, outResult);
                return true;
            }
        }

        telugu = string.Empty;
        return false;
    }


    /// <summary>
    /// Rewrites a final మ్ to the anusvara ం for any word, and also rewrites a final ము when the
    /// roman spelling ends in am. Both endings are two UTF-16 units, hence Length - 2. Example: for
    /// roman pustakam, a Telugu value ending in ము ends in ం instead.
    /// </summary>
    private static string NormalizeCorpusEnding(string roman, string telugu)
    {
        if (string.IsNullOrEmpty(telugu)) return string.Empty;

        if (roman.EndsWith("am", StringComparison.OrdinalIgnoreCase))
        {
            if (telugu.EndsWith("ము"))
            {
                return telugu.Substring(0, telugu.Length - 2) + "ం";
            }
            if (telugu.EndsWith("మ్"))
            {
                return telugu.Substring(0, telugu.Length - 2) + "ం";
            }
        }
        else
        {
            if (telugu.EndsWith("మ్"))
            {
                return telugu.Substring(0, telugu.Length - 2) + "ం";
            }
        }

        return telugu;
    }

    /// <summary>
    /// As an iterator, this runs EnsureLoaded and the filtering only when enumeration starts, not
    /// when it is called. A one-character prefix uses its one-character bucket. Longer prefixes use
    /// the two-character bucket, and each entry is then checked against the full prefix. Results
    /// come in file order.
    /// </summary>
    public static IEnumerable<(string Key, string Val)> GetByPrefix(string prefix)
    {
        EnsureLoaded();
        if (string.IsNullOrEmpty(prefix)) yield break;
        
        string bucketKey = prefix.Length >= 2 ? prefix.Substring(0, 2) : prefix;
        if (_prefixBuckets.TryGetValue(bucketKey, out var bucket))
        {
            foreach (var item in bucket)
            {
                if (item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    yield return item;
                }
            }
        }
    }
}
