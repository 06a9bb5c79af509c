/*
 * Repairs text whose UTF-8 bytes were read as Windows-1252. It turns the text back into 1252 bytes
 * and decodes them as UTF-8.
 */
using System.Text;

namespace ZenveFen;

public static class TeluguLegacyText
{
    static TeluguLegacyText()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string DecodeStoredText(string text)
    {
        if (string.IsNullOrEmpty(text) || IsPlainAscii(text))
        {
            return text;
        }

        try
        {
            var raw = Encoding.GetEncoding(1252).GetBytes(text);
            var decoded = Encoding.UTF8.GetString(raw);
            // A replacement character means the bytes were not valid UTF-8, so the input is
            // returned unchanged.
            return decoded.Contains('�')
                ? text
                : decoded;
        }
        catch
        {
            return text;
        }
    }

    private static bool IsPlainAscii(string text)
    {
        foreach (var ch in text)
        {
            if (ch > 127)
            {
                return false;
            }
        }

        return true;
    }
}
