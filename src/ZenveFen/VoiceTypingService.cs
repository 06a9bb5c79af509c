using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenveFen;

/// <summary>
/// Hands the text of the voice studio (VoiceEngine.html, served by AdminServer at /voice) to the
/// program the user works in. Layout "dtp" means Telugu7 legacy text, any other layout Unicode.
/// </summary>
public static class VoiceTypingService
{
    /// <summary>The title of VoiceEngine.html, by which its browser window is found.</summary>
    public const string VoiceStudioTitle = "ZenveFen Voice Studio";

    private const uint GW_HWNDNEXT = 2;
    private const int SW_RESTORE = 9, GWL_EXSTYLE = -20, WS_EX_TOPMOST = 0x0008;
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr hMem);

    private static string ConvertForLayout(string text, string layout) =>
        IsLegacy(layout) ? Telugu7Encoder.Convert(text) : text;

    private static bool IsLegacy(string layout) => string.Equals(layout, "dtp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Brings the work window (Photoshop where it runs) to the front and types the text into it.</summary>
    public static bool InjectVoiceText(string text, string layout)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            string output = ConvertForLayout(text, layout);
            IntPtr target = Process.GetProcessesByName("Photoshop").Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            if (target == IntPtr.Zero)
            {
                // The first plain window behind the voice studio's browser is the one the user worked in
                // (topmost windows, such as MainWindow and a kept-on-top studio, and ZenveFen's own are skipped).
                target = GetWindow(GetForegroundWindow(), GW_HWNDNEXT);
                while (target != IntPtr.Zero && !IsWorkWindow(target)) target = GetWindow(target, GW_HWNDNEXT);
            }
            if (target == IntPtr.Zero) return false;

            if (IsIconic(target)) ShowWindow(target, SW_RESTORE);
            if (!BringToFront(target)) return false;
            Thread.Sleep(150);
            InputInjector.Type(0, output, IsLegacy(layout) ? TextInjectionMode.AnsiSendInput : TextInjectionMode.Unicode);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsWorkWindow(IntPtr hWnd) =>
        IsWindowVisible(hWnd) && (GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOPMOST) == 0 &&
        GetWindowThreadProcessId(hWnd, out uint processId) != 0 && processId != Environment.ProcessId;

    /// <summary>
    /// Windows lets a background process (the user clicked in the browser) take the foreground only
    /// while its input is attached to the foreground window's thread. True when the target came to the front.
    /// </summary>
    private static bool BringToFront(IntPtr target)
    {
        uint ownThread = GetCurrentThreadId();
        uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        bool attached = foregroundThread != ownThread && AttachThreadInput(ownThread, foregroundThread, true);
        try { SetForegroundWindow(target); }
        finally { if (attached) AttachThreadInput(ownThread, foregroundThread, false); }
        return GetForegroundWindow() == target;
    }

    /// <summary>Puts the converted text on the Windows clipboard.</summary>
    public static bool CopyVoiceText(string text, string layout)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            string output = ConvertForLayout(text, layout);
            // With no owner window, EmptyClipboard leaves the clipboard ownerless and SetClipboardData fails.
            if (!OpenClipboard(Process.GetCurrentProcess().MainWindowHandle)) return false;
            try
            {
                EmptyClipboard();
                byte[] bytes = Encoding.Unicode.GetBytes(output + "\0");
                IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes.Length);
                IntPtr ptr = GlobalLock(hMem);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                GlobalUnlock(hMem);
                return SetClipboardData(CF_UNICODETEXT, hMem) != IntPtr.Zero;
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sets or clears always-on-top for the voice studio's browser window.</summary>
    public static bool SetVoiceStudioTopmost(bool topmost)
    {
        try
        {
            IntPtr studio = IntPtr.Zero;
            EnumWindows((hWnd, _) =>
            {
                var title = new StringBuilder(256);
                GetWindowText(hWnd, title, title.Capacity);
                if (!title.ToString().Contains(VoiceStudioTitle, StringComparison.OrdinalIgnoreCase)) return true;
                studio = hWnd;
                return false;
            }, IntPtr.Zero);
            if (studio == IntPtr.Zero) return false;
            return SetWindowPos(studio, new IntPtr(topmost ? -1 : -2), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
        catch
        {
            return false;
        }
    }
}
