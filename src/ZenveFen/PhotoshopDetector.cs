using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenveFen;

/// <summary>
/// Tells which program is in front and whether it is editing text. Each answer is false, 0 or ""
/// where a Windows call fails.
/// </summary>
public static class PhotoshopDetector
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hwndActive;
        public IntPtr hwndFocus;
        public IntPtr hwndCapture;
        public IntPtr hwndMenuOwner;
        public IntPtr hwndMoveSize;
        public IntPtr hwndCaret;
        public RECT rcCaret;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    public static uint GetForegroundProcessId()
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            return pid;
        }
        catch
        {
            return 0;
        }
    }

    public static string GetActiveApplicationName()
    {
        try
        {
            uint pid = GetForegroundProcessId();
            return pid == 0 ? "" : Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            return "";
        }
    }

    public static bool IsPhotoshopActive() =>
        GetActiveApplicationName().Equals("Photoshop", StringComparison.OrdinalIgnoreCase);

    /// <summary>The foreground thread has a focused edit control or a caret.</summary>
    public static bool IsControlInputFocused()
    {
        try
        {
            uint threadId = GetWindowThreadProcessId(GetForegroundWindow(), out _);
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            if (threadId == 0 || !GetGUIThreadInfo(threadId, ref info)) return false;
            if (info.hwndCaret != IntPtr.Zero) return true;
            if (info.hwndFocus == IntPtr.Zero) return false;
            var className = new StringBuilder(256);
            GetClassName(info.hwndFocus, className, className.Capacity);
            return className.ToString().Contains("Edit", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Photoshop is in front with a caret or a text input focused.</summary>
    public static bool IsPhotoshopTextEditing() => IsPhotoshopActive() && IsControlInputFocused();
}
