using System.Text;

namespace ZenveFen;

/// <summary>
/// Rolling-buffer processor that accumulates the output string,
/// tracks the typed input characters, and applies hotstring overrides
/// matched on the suffix of the typed input.
/// </summary>
public sealed class TeluguFlowProcessor
{
    private readonly TeluguMappingEngine engine = new();

    public string Convert(string input)
    {
        var sb = new StringBuilder();
        var typedInput = new StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            char ch = input[i];
            typedInput.Append(ch);
            
            // Uppercase letters are looked up as "+" and the lowercase letter, e.g. 'K' becomes
            // "+k".
            string key = char.IsUpper(ch) ? "+" + char.ToLowerInvariant(ch) : ch.ToString();
            var glyph = engine.GetBaseOutput(key);

            if (glyph != null)
            {
                sb.Append(glyph);
            }
            else
            {
                sb.Append(ch);
            }

            // Check hotstring overrides on the precise rolling input buffer suffix
            string typedSoFar = typedInput.ToString();
            // Suffixes are tried from the whole typed buffer down to the last character, so the
            // longest matching hotstring wins. At most one hotstring is applied per character. The
            // buffer is never trimmed, so this work grows with input length.
            for (int k = 0; k < typedSoFar.Length; k++)
            {
                string sfx = typedSoFar.Substring(k);
                var hot = engine.GetHotstring(sfx);
                if (hot != null)
                {
                    int backspaces = hot.Value.Backspaces;
                    // Clamped so that a hotstring removes no more than the output holds.
                    if (backspaces > sb.Length) backspaces = sb.Length;
                    if (backspaces > 0)
                    {
                        sb.Remove(sb.Length - backspaces, backspaces);
                    }
                    sb.Append(hot.Value.Text);
                    break;
                }
            }
        }

        return sb.ToString();
    }
}
