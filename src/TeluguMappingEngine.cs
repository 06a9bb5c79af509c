/*
 * Loads two JSON rule lists from the application's base directory and builds ordinal,
 * case-sensitive lookup tables from them: one maps single keys to output text and the other maps
 * typed sequences to hotstring actions. Base key outputs are decoded with
 * TeluguLegacyText.DecodeStoredText once, at load time. Hotstring actions stay raw until looked
 * up; each lookup turns an action into a backspace count plus decoded replacement text. Both files
 * must exist when the engine is constructed, because File.ReadAllText throws if one is missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenveFen
{
    public sealed class TeluguMappingEngine
    {
        private sealed class BaseKeyRule
        {
            public string Key { get; set; } = "";
            public string Output { get; set; } = "";
        }

        private sealed class HotstringRule
        {
            public string Input { get; set; } = "";
            public string Action { get; set; } = "";
        }

        public Dictionary<string, string> BaseKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Hotstrings { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public TeluguMappingEngine()
        {
            var baseDir = AppContext.BaseDirectory;
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            var keysJson = File.ReadAllText(Path.Combine(baseDir, "Telugu_BaseKeys.json"));
            var keys = JsonSerializer.Deserialize<List<BaseKeyRule>>(keysJson, opts);

            var rulesJson = File.ReadAllText(Path.Combine(baseDir, "Telugu_Rules.json"));
            var rules = JsonSerializer.Deserialize<List<HotstringRule>>(rulesJson, opts);

            if (keys != null)
            {
                foreach (var k in keys)
                {
                    // When several entries share a Key, the last one in the file wins.
                    BaseKeys[k.Key] = TeluguLegacyText.DecodeStoredText(k.Output);
                }
            }

            if (rules != null)
            {
                foreach (var r in rules)
                {
                    // Actions are stored undecoded, because GetHotstring must first strip the
                    // control tokens.
                    Hotstrings[r.Input] = r.Action;
                }
            }
        }

        public string? GetBaseOutput(string key)
        {
            return BaseKeys.TryGetValue(key, out var value) ? value : null;
        }

        public (int Backspaces, string Text)? GetHotstring(string input)
        {
            if (!Hotstrings.TryGetValue(input, out var action))
            {
                return null;
            }

            int backspaces = 0;

            // Only the first token is counted and removed: "{Backspace}" gives 1, and "{Backspace
            // 3}x" gives 3 with "x" left over.
            var match = Regex.Match(action, @"\{Backspace(?: (\d+))?\}", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                backspaces = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 1;
                action = action.Remove(match.Index, match.Length);
            }

            // Unlike the backspace match, this replace is case-sensitive.
            action = action.Replace("{text}", "");
            return (backspaces, TeluguLegacyText.DecodeStoredText(action));
        }
    }
}
