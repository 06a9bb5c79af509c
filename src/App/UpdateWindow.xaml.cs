/*
 * Shows an available update with its release notes, records whether the user chose to install it,
 * and can then run the download and launch with progress shown in the same window. ShouldInstall
 * and DialogResult carry the choice out when the dialog closes. InstallAsync locks both buttons
 * and reports download percentages through a Progress<int>, which posts each report to the
 * synchronization context it was created on. It then hands the file to UpdateChecker, which ends
 * the process once the installer starts.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ZenveFen
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _update;
        /// <summary>
        /// Set by InstallAsync and never cleared, so once installing starts Later_Click does
        /// nothing.
        /// </summary>
        private bool _isInstalling;

        public bool ShouldInstall { get; private set; }

        public UpdateWindow(UpdateInfo update)
        {
            InitializeComponent();
            _update = update;
            VersionText.Text = $"ZenveFen v{update.LatestVersion}";
            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "Includes stability improvements and the latest ZenveFen features."
                : update.ReleaseNotes;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is not down, and the
            // empty catch swallows that.
            try
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch
            {
            }
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            ShouldInstall = true;
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling)
            {
                return;
            }

            ShouldInstall = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Runs on the UI thread because it writes controls directly and builds Progress there so
        /// reports come back to this thread.
        /// </summary>
        public async Task InstallAsync()
        {
            _isInstalling = true;
            LaterBtn.IsEnabled = false;
            UpdateNowBtn.IsEnabled = false;
            UpdateNowBtn.Content = "Installing...";
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressText.Text = $"Downloading v{_update.LatestVersion}...";

            var progress = new Progress<int>(percent =>
            {
                DownloadProgress.Value = percent;
                ProgressText.Text = $"Downloading v{_update.LatestVersion}... {percent}%";
            });

            var installerPath = await UpdateChecker.DownloadInstallerAsync(_update, progress);
            ProgressText.Text = "Installing update... ZenveFen will restart.";
            DownloadProgress.Value = 100;
            // On success the process exits inside this call; if the signature check fails, the
            // file is deleted and the exception leaves this method with both buttons still
            // disabled.
            UpdateChecker.StartInstallerAndExit(installerPath);
        }
    }
}
