using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZenveFen
{
    /// <summary>
    /// A small topmost popup by the mouse that lists Smart layout suggestions. It never takes the
    /// focus, so a chosen word is typed into the program the user works in.
    /// </summary>
    public partial class SuggestionWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);

        private sealed record Suggestion(string Roman, string Telugu);

        /// <summary>Raised with the Telugu (Unicode) word that the user clicked.</summary>
        public event Action<string>? WordChosen;

        public SuggestionWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
            };
        }

        public void ShowSuggestions(IEnumerable<(string Roman, string Telugu)> suggestions)
        {
            SuggestionList.ItemsSource = suggestions.Select(s => new Suggestion(s.Roman, s.Telugu)).ToList();
            if (GetCursorPos(out var cursor))
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                Left = cursor.X / dpi.DpiScaleX + 12;
                Top = cursor.Y / dpi.DpiScaleY + 16;
            }
            if (!IsVisible) Show();
        }

        /// <summary>True only while the popup is shown and the screen point lies inside it.</summary>
        public bool IsPointInside(double x, double y)
        {
            if (!IsVisible) return false;
            var p = PointFromScreen(new Point(x, y));
            return p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight;
        }

        private void SuggestionList_Click(object sender, MouseButtonEventArgs e)
        {
            if (SuggestionList.SelectedItem is Suggestion s) WordChosen?.Invoke(s.Telugu);
        }
    }
}
