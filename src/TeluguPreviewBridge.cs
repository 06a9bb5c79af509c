/*
 * Converts legacy 8-bit text into Private Use Area characters from U+F000 to U+F0FF for preview
 * display. Each character becomes its byte value plus 0xF000.
 */
using System.Text;

namespace ZenveFen
{
    public static class TeluguPreviewBridge
    {
        static TeluguPreviewBridge()
        {
            // Registering this provider makes code page 1252, used below, available to
            // Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static string ToPua(string legacyText)
        {
            if (string.IsNullOrEmpty(legacyText))
            {
                return string.Empty;
            }

            var result = new StringBuilder(legacyText.Length);

            foreach (char ch in legacyText)
            {
                if (ch == '\r' || ch == '\n' || ch == '\t')
                {
                    result.Append(ch);
                }
                else if (ch == ' ' || ch == '\u00A0')
                {
                    // A regular space and a no-break space both become the mapped form of byte
                    // 0x20.
                    result.Append('\uF020');
                }
                else if (ch >= 0xF000 && ch <= 0xF0FF)
                {
                    // Text already in the mapped range passes through unchanged, so converting
                    // twice gives the same result.
                    result.Append(ch);
                }
                else if (ch <= 0xFF)
                {
                    result.Append((char)(0xF000 + (byte)ch));
                }
                else
                {
                    // Characters above U+00FF are encoded to their Windows-1252 bytes, so '€'
                    // (U+20AC) becomes byte 0x80 and therefore U+F080.
                    var bytes = Encoding.GetEncoding(1252).GetBytes(ch.ToString());
                    foreach (byte b in bytes)
                    {
                        result.Append((char)(0xF000 + b));
                    }
                }
            }

            return result.ToString();
        }
    }
}
