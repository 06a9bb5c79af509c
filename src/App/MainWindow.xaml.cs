using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZenveFen
{
    /// <summary>
    /// The program's window: keyboard layout, Telugu on/off, the studios and the banner strip. It owns
    /// the keyboard hook that types the chosen layout into the foreground program.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly AppSettings _settings = AppSettings.Load();
        private readonly SuggestionWindow _suggestions = new();
        private readonly DispatcherTimer _carousel = new();
        private List<BannerItem> _banners = new();
        private int _bannerIndex = -1;

        public KeyboardHook Hook { get; } = new();

        public MainWindow()
        {
            InitializeComponent();
            LayoutBox.SelectedIndex = Math.Max(0, Array.IndexOf(AppSettings.Layouts, _settings.KeyboardLayout));
            OutputBox.SelectedIndex = _settings.UnicodeOutput ? 1 : 0;

            Hook.IsPointInsideSuggestions = (x, y) => _suggestions.IsPointInside(x, y);
            Hook.KeyProcessed += () => Dispatcher.BeginInvoke(UpdateSuggestions);
            _suggestions.WordChosen += ChooseWord;

            _carousel.Tick += (_, _) => ShowNextBanner();
            BannerStore.BannersUpdated += OnBannersUpdated;
            Closed += (_, _) =>
            {
                BannerStore.BannersUpdated -= OnBannersUpdated;
                _carousel.Stop();
                _suggestions.Close();
            };
            RefreshBanners();
        }

        private static ITeluguTypingEngine CreateEngine(string layout) => layout switch
        {
            "Flow" => new FlowTypingEngine(),
            "Apex" => new ApexTypingEngine(),
            _ => new SmartTypingEngine()
        };

        private void LayoutBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string layout = AppSettings.Layouts[Math.Max(0, LayoutBox.SelectedIndex)];
            Hook.Engine = CreateEngine(layout);
            Hook.Engine.IsLegacyOutput = !_settings.UnicodeOutput;
            _suggestions.Hide();
            if (_settings.KeyboardLayout == layout) return;
            _settings.KeyboardLayout = layout;
            _settings.Save();
        }

        private void OutputBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool unicode = OutputBox.SelectedIndex == 1;
            Hook.Engine.Reset();
            Hook.Engine.IsLegacyOutput = !unicode;
            _suggestions.Hide();
            if (_settings.UnicodeOutput == unicode) return;
            _settings.UnicodeOutput = unicode;
            _settings.Save();
        }

        private void TeluguToggle_Changed(object sender, RoutedEventArgs e)
        {
            Hook.IsTextMode = TeluguToggle.IsChecked == true;
            Hook.Engine.Reset();
            _suggestions.Hide();
        }

        private void CalligraphyBtn_Click(object sender, RoutedEventArgs e) => new CalligraphyStudio().Show();

        private void VoiceBtn_Click(object sender, RoutedEventArgs e) => Open($"http://localhost:{AdminServer.Port}/voice");

        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        }

        // ─── Suggestions (Smart layout) ─────────────────────────────

        private void UpdateSuggestions()
        {
            string roman = Hook.IsTextMode && Hook.Engine is SmartTypingEngine ? Hook.Engine.CurrentBuffer : "";
            if (roman.Length == 0)
                _suggestions.Hide();
            else
                _suggestions.ShowSuggestions(SuggestionEngine.GetSuggestions(roman, 8));
        }

        private void ChooseWord(string telugu)
        {
            var result = Hook.Engine.SelectWord(telugu);
            if (result.Handled)
                InputInjector.Type(result.Backspaces, result.TextToSend, Hook.Engine.IsLegacyOutput ? Hook.InjectionMode : TextInjectionMode.Unicode);
            _suggestions.Hide();
        }

        // ─── Banners ────────────────────────────────────────────────

        private void OnBannersUpdated() => Dispatcher.BeginInvoke(RefreshBanners);

        private void RefreshBanners()
        {
            _banners = BannerStore.GetActiveBanners();
            BroadcastText.Text = BannerStore.BroadcastMessage;
            BroadcastText.Visibility = string.IsNullOrWhiteSpace(BannerStore.BroadcastMessage) ? Visibility.Collapsed : Visibility.Visible;
            _bannerIndex = -1;
            ShowNextBanner();
            _carousel.Start();
        }

        private void ShowNextBanner()
        {
            _carousel.Interval = TimeSpan.FromSeconds(BannerStore.CarouselIntervalSeconds);
            BannerPanel.Visibility = _banners.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_banners.Count == 0) return;

            _bannerIndex = (_bannerIndex + 1) % _banners.Count;
            var banner = _banners[_bannerIndex];
            BannerTitle.Text = banner.Title;
            try
            {
                var uri = Uri.TryCreate(banner.ImageUrl, UriKind.Absolute, out var absolute)
                    ? absolute
                    : new Uri(Path.Combine(AppContext.BaseDirectory, banner.ImageUrl));
                BannerImage.Source = new BitmapImage(uri);
            }
            catch
            {
                BannerImage.Source = null;
            }
            BannerStore.RecordImpression(banner.Id);
        }

        private void Banner_Click(object sender, MouseButtonEventArgs e)
        {
            if (_bannerIndex < 0 || _bannerIndex >= _banners.Count) return;
            var banner = _banners[_bannerIndex];
            BannerStore.RecordClick(banner.Id);
            // Banners come from the web: open only web addresses, never a local file or program.
            if (Uri.TryCreate(banner.TargetUrl, UriKind.Absolute, out var target) && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                Open(target.AbsoluteUri);
        }
    }
}
