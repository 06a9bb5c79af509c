/*
 * Hosts a local HTML drawing page in a WebView2 control and hands its canvas out as PNG bytes.
 * When the window loads, the control is initialized and navigated to the HTML file beside the
 * binaries. The page must then post "CANVAS_READY", because GetCanvasDataUrl refuses to run until
 * that message sets _webReady. Each export button asks the page's getCanvasDataURL function for a
 * base64 data URL and strips the prefix. The bytes are then written to a chosen file, put on the
 * clipboard, or both written to a temp file and clipboarded before an external editor is focused
 * or launched. Escape closes the window, and Ctrl+Z and Ctrl+Y are forwarded to the page.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace ZenveFen;

/// <summary>
/// Calligraphy Studio — hosts the HTML drawing canvas in WebView2 and hands the
/// artwork out as a transparent PNG (clipboard, file or Photoshop).
/// </summary>
public partial class CalligraphyStudio : Window
{
    /// <summary>
    /// Set only by OnWebMessage and never reset afterwards.
    /// </summary>
    private bool _webReady = false;

    public CalligraphyStudio()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        KeyDown += OnKeyDown;
    }

    // ─── WebView2 Init ──────────────────────────────────────────

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Must finish before CoreWebView2 is touched. The message handler is attached before
            // navigation so the ready message cannot arrive unobserved.
            await WebCanvas.EnsureCoreWebView2Async();
            WebCanvas.CoreWebView2.WebMessageReceived += OnWebMessage;
            WebCanvas.CoreWebView2.Settings.AreDevToolsEnabled = false;
            WebCanvas.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Turns off the control's built-in browser shortcuts inside the page.
            WebCanvas.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalligraphyEngine.html");
            // If the HTML file is absent, nothing loads and CANVAS_READY never arrives. Every
            // export then reports the still-loading error.
            if (File.Exists(htmlPath))
                WebCanvas.CoreWebView2.Navigate("file:///" + htmlPath.Replace('\\', '/'));

            if (StatusLabel != null)
                StatusLabel.Text = "⏳ Loading 20 Brushes & 20 Styles Studio...";
        }
        catch (Exception ex)
        {
            if (StatusLabel != null)
                StatusLabel.Text = "❌ WebView2 error: " + ex.Message;
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg = e.TryGetWebMessageAsString();
        // Any message other than "CANVAS_READY" is ignored.
        if (msg == "CANVAS_READY")
        {
            // Dispatcher.Invoke runs the flag and label update on the window's UI thread.
            Dispatcher.Invoke(() =>
            {
                _webReady = true;
                if (StatusLabel != null)
                    StatusLabel.Text = "✓ Ready: 20 Brushes & 20 Styles loaded — Draw with mouse or tablet";
            });
        }
    }

    // ─── Get Canvas Image ───────────────────────────────────────

    private async Task<string?> GetCanvasDataUrl()
    {
        // Throws instead of returning null, so each caller's catch block shows this text in the
        // status label.
        if (!_webReady) throw new InvalidOperationException("The canvas is still loading. Try again in a moment.");
        // ExecuteScriptAsync returns a JSON-encoded result, so a string arrives quoted and
        // escaped, and deserializing yields the raw data URL. A non-string result is returned as
        // its JSON text, such as "null", which fails the prefix checks later on.
        var result = await WebCanvas.CoreWebView2.ExecuteScriptAsync("getCanvasDataURL()");
        if (result.StartsWith("\""))
            result = JsonSerializer.Deserialize<string>(result)!;
        return result;
    }

    /// <summary>
    /// Decodes a PNG data URL into a frozen BitmapImage, returning null for any other prefix.
    /// OnLoad reads all pixels at EndInit so the stream is not needed afterwards, and Freeze makes
    /// the image usable from any thread.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapImage? DataUrlToBitmap(string dataUrl)
    {
        if (!dataUrl.StartsWith("data:image/png;base64,")) return null;
        byte[] data = Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(data);
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    // ─── COPY — Transparent artwork ─────────────────────────────

    private async void CopyBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (StatusLabel != null) StatusLabel.Text = "⏳ Copying transparent artwork...";

            string? dataUrl = await GetCanvasDataUrl();
            if (dataUrl == null) return;
            // Any result without the PNG prefix returns here without changing the status label.
            if (!dataUrl.StartsWith("data:image/png;base64,")) return;

            // Slicing at the prefix length leaves only the base64 payload.
            byte[] pngBytes = Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);

            var bmpImg = new System.Windows.Media.Imaging.BitmapImage();
            bmpImg.BeginInit();
            bmpImg.StreamSource = new MemoryStream(pngBytes);
            bmpImg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmpImg.EndInit();
            bmpImg.Freeze();

            // The clipboard gets two formats: a standard image from SetImage and a stream named
            // "PNG" that carries the original bytes, alpha included. Passing true to SetDataObject
            // keeps the data on the clipboard after the application exits.
            var dataObj = new System.Windows.DataObject();
            dataObj.SetImage(bmpImg);
            dataObj.SetData("PNG", new MemoryStream(pngBytes));
            System.Windows.Clipboard.SetDataObject(dataObj, true);

            if (StatusLabel != null)
                StatusLabel.Text = "📋 Transparent artwork copied! Paste in Photoshop with Ctrl+V (New Layer)";
        }
        catch (Exception ex)
        {
            if (StatusLabel != null) StatusLabel.Text = "❌ " + ex.Message;
        }
    }

    // ─── PNG EXPORT ─────────────────────────────────────────────

    private async void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Calligraphy Art",
                Filter = "PNG Image|*.png",
                FileName = "calligraphy_art.png",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            // Cancelling the dialog returns before the canvas is queried, so it never produces the
            // loading error.
            if (dlg.ShowDialog() != true) return;

            if (StatusLabel != null) StatusLabel.Text = "⏳ Exporting PNG...";

            string? dataUrl = await GetCanvasDataUrl();
            if (dataUrl == null) return;

            // Slices at the PNG prefix without checking it. A differently shaped result makes the
            // slice or the base64 decode throw, and the catch below reports it.
            byte[] pngBytes = Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);
            await File.WriteAllBytesAsync(dlg.FileName, pngBytes);

            if (StatusLabel != null)
                StatusLabel.Text = "✓ Saved: " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            if (StatusLabel != null) StatusLabel.Text = "❌ " + ex.Message;
        }
    }

    // ─── SEND TO PHOTOSHOP (foreground + transparent clipboard) ─

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    /// <summary>
    /// Win32 calls used to restore and focus an editor window that is already running. SW_RESTORE
    /// is the standard restore command for ShowWindow.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    private const int SW_RESTORE = 9;

    private async void PsBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A fixed temp file name, so each send overwrites the previous file.
            string tmpPath = Path.Combine(Path.GetTempPath(), "TeluguCalligraphyArt.png");

            if (StatusLabel != null) StatusLabel.Text = "⏳ Sending to Photoshop...";

            if (StatusLabel != null) StatusLabel.Text = "⏳ Preparing transparent calligraphy layer for Photoshop...";

            string? dataUrl = await GetCanvasDataUrl();
            if (dataUrl == null) return;
            if (!dataUrl.StartsWith("data:image/png;base64,")) return;

            // The bytes go to the temp file before the clipboard is set, so a fresh launch with
            // the file argument and a paste both get the same image.
            byte[] bytes = Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);

            // Save to file AND set transparent PNG to clipboard
            await File.WriteAllBytesAsync(tmpPath, bytes);

            var bmpImg = new System.Windows.Media.Imaging.BitmapImage();
            bmpImg.BeginInit();
            bmpImg.StreamSource = new MemoryStream(bytes);
            bmpImg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmpImg.EndInit();
            bmpImg.Freeze();

            var dataObj = new System.Windows.DataObject();
            dataObj.SetImage(bmpImg);
            dataObj.SetData("PNG", new MemoryStream(bytes));
            System.Windows.Clipboard.SetDataObject(dataObj, true);

            // ─── Check if Photoshop is already running ───
            using var psProcess = Process.GetProcessesByName("Photoshop").FirstOrDefault();
            // Only the first process with that name is checked. A process without a main window
            // handle counts as not running, and the code goes on to launch one.
            if (psProcess != null && psProcess.MainWindowHandle != IntPtr.Zero)
            {
                // Photoshop is already open — bring it to foreground
                ShowWindow(psProcess.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(psProcess.MainWindowHandle);

                if (StatusLabel != null)
                    StatusLabel.Text = "✓ Transparent Layer Ready! Switched to Photoshop — Press Ctrl+V on your canvas!";
                return;
            }

            // ─── Photoshop not running — find and open it ───
            string psExe = @"C:\Program Files\Adobe\Adobe Photoshop 2026\Photoshop.exe";
            // Checks fixed install folders, newest first. It yields "" when none exists, so the
            // File.Exists check below fails.
            if (!File.Exists(psExe))
                psExe = new[] {
                    @"C:\Program Files\Adobe\Adobe Photoshop 2025\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop 2024\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop 2023\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop 2022\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop 2021\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop CC 2019\Photoshop.exe",
                    @"C:\Program Files\Adobe\Adobe Photoshop CS6 (64 Bit)\Photoshop.exe"
                }.FirstOrDefault(File.Exists) ?? "";

            // When no executable is found, the status ends with a paste hint, since the clipboard
            // was already filled above.
            if (!File.Exists(psExe))
            {
                if (StatusLabel != null) StatusLabel.Text = "❌ Photoshop not found. Use Export PNG.";
                // Already on clipboard with transparency — copy worked
                if (StatusLabel != null) StatusLabel.Text = "📋 Copied with transparency! Open Photoshop and press Ctrl+V.";
                return;
            }

            // Launch Photoshop with the PNG file path
            Process.Start(new ProcessStartInfo
            {
                FileName = psExe,
                Arguments = $"\"{tmpPath}\"",
                UseShellExecute = true
            })?.Dispose();

            // The launch above quotes tmpPath so spaces in it survive as one argument. It disposes
            // the returned Process at once without waiting for the editor.
            if (StatusLabel != null)
                StatusLabel.Text = "🚀 Opened in Photoshop!";

            if (StatusLabel != null)
                StatusLabel.Text = "🚀 Launched in Photoshop! Press Ctrl+V to paste onto any open canvas.";
        }
        catch (Exception ex)
        {
            if (StatusLabel != null) StatusLabel.Text = "❌ " + ex.Message;
        }
    }

    // ─── Keyboard ───────────────────────────────────────────────

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window before any other check, whatever modifiers are held.
        if (e.Key == Key.Escape) { Close(); return; }

        // Only undo/redo shortcuts are forwarded to the canvas
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
        {
            // Marking the key handled stops further routing. The script runs fire-and-forget, and
            // its guard makes it a no-op when the page defines no undoAction.
            e.Handled = true;
            _ = WebCanvas.ExecuteScriptAsync("if(window.undoAction) window.undoAction();");
            return;
        }
        // The exact Control comparison means combinations such as Ctrl+Shift+Y are not forwarded.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y)
        {
            e.Handled = true;
            _ = WebCanvas.ExecuteScriptAsync("if(window.redoAction) window.redoAction();");
            return;
        }
    }

    // ─── Window drag ────────────────────────────────────────────

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Don't drag if clicking on WebView2
        if (e.Source is Microsoft.Web.WebView2.Wpf.WebView2)
            return;
        // Clicks whose source is the WebView2 control return early, so drawing on the canvas never
        // moves the window. Any other left-button press drags it.
        DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
