using System.Runtime.InteropServices;
using System.Text;

namespace ZenveFen;

/// <summary>
/// Low-level keyboard and mouse hooks that feed the user's keys to the current layout engine and
/// type its output into the foreground program through <see cref="InputInjector"/>. The hooks are
/// installed by the constructor on the calling (UI) thread and removed by <see cref="Dispose"/>.
/// Windows drops low-level hooks that answer slowly without a word, so a watchdog sends
/// <see cref="InputInjector.SendWatchdogPing"/> now and then and re-installs the hooks when a ping
/// does not come back.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204;
    private const uint LLKHF_INJECTED = 0x10;
    private const int VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_SHIFT = 0x10, VK_CONTROL = 0x11,
        VK_MENU = 0x12, VK_CAPITAL = 0x14, VK_ESCAPE = 0x1B, VK_SPACE = 0x20, VK_PRIOR = 0x21, VK_DOWN = 0x28,
        VK_INSERT = 0x2D, VK_DELETE = 0x2E, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_LSHIFT = 0xA0, VK_RMENU = 0xA5;
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(5);

    /// <summary>Photoshop's single-letter tool shortcuts, all but T (the Type tool).</summary>
    private const string PhotoshopToolKeys = "VMLWCKIJBSYEGOPAUHRZDXQF";

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int x;
        public int y;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetKeyState(int nVirtKey);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState, StringBuilder pwszBuff, int cchBuff, uint wFlags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? lpModuleName);

    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private readonly SynchronizationContext? _hookThread;
    private readonly Timer _watchdog;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    private volatile bool _pingPending;
    private bool _disposed;

    public KeyboardHook()
    {
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
        _hookThread = SynchronizationContext.Current;
        InstallHooks();
        _watchdog = new Timer(_ => Watchdog(), null, WatchdogInterval, WatchdogInterval);
    }

    /// <summary>The layout engine that receives the keys.</summary>
    public ITeluguTypingEngine Engine { get; set; } = new SmartTypingEngine();

    /// <summary>How legacy output is typed; Unicode output is always typed as it is.</summary>
    public TextInjectionMode InjectionMode { get; set; } = TextInjectionMode.AnsiSendInput;

    /// <summary>Telugu on: keys go to the engine. Off: every key passes on.</summary>
    public bool IsTextMode { get; set; } = true;

    /// <summary>Handed in by the suggestion window's owner: true when a screen point lies inside it.</summary>
    public Func<int, int, bool>? IsPointInsideSuggestions { get; set; }

    /// <summary>Raised after a key reached the engine or a click ended the word, so that the suggestion popup can follow.</summary>
    public event Action? KeyProcessed;

    public static bool IsPhotoshopNonTextToolKey(uint vk) =>
        vk >= 'A' && vk <= 'Z' && PhotoshopToolKeys.Contains((char)vk);

    private void InstallHooks()
    {
        RemoveHooks();
        IntPtr module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
    }

    private void RemoveHooks()
    {
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
    }

    private void Watchdog()
    {
        if (_disposed) return;
        if (_pingPending)
        {
            // The last ping never reached the hook: Windows has dropped it.
            if (_hookThread != null) _hookThread.Post(_ => { if (!_disposed) InstallHooks(); }, null);
            else InstallHooks();
        }
        _pingPending = true;
        InputInjector.SendWatchdogPing();
    }

    private IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if (info.dwExtraInfo == InputInjector.InjectedMarker && info.vkCode == InputInjector.WatchdogVirtualKey)
            {
                _pingPending = false;
                return (IntPtr)1;
            }

            bool keyDown = wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN;
            if (keyDown && (info.flags & LLKHF_INJECTED) == 0 && IsTextMode && HandleKey(info.vkCode, info.scanCode))
                return (IntPtr)1;
        }
        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    /// <summary>Gives the key to the engine; true when its output was typed and the key is swallowed.</summary>
    private bool HandleKey(uint vk, uint scanCode)
    {
        // Shift, Ctrl, Alt, Win and CapsLock alone keep the word; a shortcut with Ctrl, Alt or Win passes on and ends it.
        if (vk is >= VK_SHIFT and <= VK_MENU or VK_CAPITAL or VK_LWIN or VK_RWIN or >= VK_LSHIFT and <= VK_RMENU) return false;
        bool shortcut = IsDown(VK_CONTROL) || IsDown(VK_MENU) || IsDown(VK_LWIN) || IsDown(VK_RWIN);

        // Photoshop's tool shortcuts keep working while it is not editing text
        // (IsPhotoshopTextEditing without looking the foreground process up twice).
        if (IsPhotoshopNonTextToolKey(vk) && PhotoshopDetector.IsPhotoshopActive() && !PhotoshopDetector.IsControlInputFocused())
            return false;

        TypingResult result;
        if (vk == VK_BACK && !shortcut)
        {
            result = Engine.ProcessBackspace();
        }
        else if (shortcut || vk is VK_SPACE or VK_RETURN or VK_TAB or VK_ESCAPE or VK_INSERT or VK_DELETE || (vk >= VK_PRIOR && vk <= VK_DOWN))
        {
            Engine.Reset();
            result = TypingResult.None;
        }
        else
        {
            bool shift = IsDown(VK_SHIFT);
            var state = new byte[256];
            if (shift) state[VK_SHIFT] = 0x80;
            if ((GetKeyState(VK_CAPITAL) & 1) != 0) state[VK_CAPITAL] = 0x01;
            var buffer = new StringBuilder(4);
            if (ToUnicode(vk, scanCode, state, buffer, buffer.Capacity, 4) != 1 || char.IsControl(buffer[0])) return false;
            // A letter's case tells Shift or CapsLock, as the Flow and Smart layouts read it.
            result = Engine.ProcessKey(buffer[0], char.IsLetter(buffer[0]) ? char.IsUpper(buffer[0]) : shift);
        }

        if (result.Handled)
            InputInjector.Type(result.Backspaces, result.TextToSend, Engine.IsLegacyOutput ? InjectionMode : TextInjectionMode.Unicode);
        KeyProcessed?.Invoke();
        return result.Handled;
    }

    private IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (wParam == (IntPtr)WM_LBUTTONDOWN || wParam == (IntPtr)WM_RBUTTONDOWN))
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            if (IsPointInsideSuggestions?.Invoke(info.x, info.y) != true)
            {
                // A click elsewhere moves the caret: the word in progress ends.
                Engine.Reset();
                KeyProcessed?.Invoke();
            }
        }
        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watchdog.Dispose();
        RemoveHooks();
    }
}
