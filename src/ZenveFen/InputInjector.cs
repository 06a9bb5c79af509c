using System.Runtime.InteropServices;
using System.Text;

namespace ZenveFen;

/// <summary>How typed text reaches the foreground program.</summary>
public enum TextInjectionMode
{
    /// <summary>Each legacy glyph is sent as the character whose code is its Telugu7 font byte.</summary>
    AnsiSendInput,
    /// <summary>Each legacy glyph is sent as its Private Use Area code (U+F000 + font byte).</summary>
    PuaSendInput,
    /// <summary>The text is sent as it is (Unicode output).</summary>
    Unicode
}

/// <summary>
/// Types into the foreground window with SendInput: backspaces first, then the text as
/// Unicode key events. Every event carries <see cref="InjectedMarker"/> so that KeyboardHook
/// can tell its own keys from the user's.
/// </summary>
public static class InputInjector
{
    public static readonly IntPtr InjectedMarker = new(0x5A46454E);
    /// <summary>An unassigned virtual key: pressing it does nothing in any program.</summary>
    public const ushort WatchdogVirtualKey = 0xE8;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_BACK = 0x08;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
        // Pads the union to MOUSEINPUT's size, as SendInput expects.
        public uint padding1;
        public uint padding2;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    private static readonly Encoding Cp1252 = CreateCp1252();

    private static Encoding CreateCp1252()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252, new EncoderReplacementFallback(""), DecoderFallback.ReplacementFallback);
    }

    /// <summary>Turns each CP1252 character into the character whose code is its CP1252 byte ("•" → U+0095).</summary>
    public static string NormalizeLegacyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            byte[] bytes = ch > 0xFF ? Cp1252.GetBytes(ch.ToString()) : Array.Empty<byte>();
            sb.Append(bytes.Length == 1 ? (char)bytes[0] : ch);
        }
        return sb.ToString();
    }

    /// <summary>The characters that are sent for <paramref name="text"/> in the given mode.</summary>
    public static string PrepareText(string text, TextInjectionMode mode) => mode switch
    {
        TextInjectionMode.AnsiSendInput => NormalizeLegacyText(text),
        TextInjectionMode.PuaSendInput => TeluguPreviewBridge.ToPua(text),
        _ => text ?? string.Empty
    };

    /// <summary>Deletes <paramref name="backspaces"/> characters, then types <paramref name="text"/>.</summary>
    public static void Type(int backspaces, string text, TextInjectionMode mode)
    {
        var inputs = new List<INPUT>();
        for (int i = 0; i < backspaces; i++)
        {
            inputs.Add(Key(VK_BACK, 0, 0));
            inputs.Add(Key(VK_BACK, 0, KEYEVENTF_KEYUP));
        }
        foreach (char ch in PrepareText(text, mode))
        {
            inputs.Add(Key(0, ch, KEYEVENTF_UNICODE));
            inputs.Add(Key(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
        }
        if (inputs.Count > 0)
            SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
    }

    /// <summary>Sends one injected no-op key that KeyboardHook recognises as its own.</summary>
    public static void SendWatchdogPing()
    {
        var inputs = new[] { Key(WatchdogVirtualKey, 0, 0), Key(WatchdogVirtualKey, 0, KEYEVENTF_KEYUP) };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    private static INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags, dwExtraInfo = InjectedMarker }
    };
}
