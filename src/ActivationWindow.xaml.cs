using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZenveFen
{
    public partial class ActivationWindow : Window
    {
        private readonly DispatcherTimer _pollTimer;
        private bool _isChecking = false;

        public bool IsAuthorizedToProceed { get; private set; } = false;

        public ActivationWindow()
        {
            InitializeComponent();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _pollTimer.Tick += PollTimer_Tick;
            RefreshState();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Check the license status when the window loads
            await CheckLicenseStatusAsync(silent: true);
        }

        private void RefreshState()
        {
            var info = LicenseManager.GetLicenseInfo();
            // Update machine code regardless of state
            MachineCodeBox.Text = info.MachineCode;

            if (info.Status == LicenseStatus.ActiveTrial)
            {
                TrialBadge.Visibility = Visibility.Visible;
                TrialBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#064E3B"));
                TrialBadge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
                TrialBadgeText.Text = $"✨ {info.DaysRemaining} DAYS TRIAL REMAINING";
                TrialBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#34D399"));
                TrialCardDesc.Text = "Your 7-day free trial is currently active. Enjoy full unrestricted access to all Telugu fonts and keyboard layouts.";
                TrialBtnLabel.Text = $"Continue Free Trial ({info.DaysRemaining} Days Left)";
                TrialBtn.Visibility = Visibility.Visible;
                SetStatus($"✓ Free Trial active: {info.DaysRemaining} day(s) remaining with full studio access.", "#34D399");
            }
            else if (info.Status == LicenseStatus.TrialExpired)
            {
                TrialBadge.Visibility = Visibility.Visible;
                TrialBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#450A0A"));
                TrialBadge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                TrialBadgeText.Text = "⚠️ 7-DAY FREE TRIAL EXPIRED";
                TrialBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F87171"));
                TrialCardDesc.Text = "Your 7-day free trial has expired. To continue using ZenveFen without interruptions, please upgrade to a Pro license below.";
                TrialBtn.Visibility = Visibility.Collapsed;
                SetStatus("⚠️ Your 7-day free trial has expired. Upgrade to Lifetime Pro or monthly pass to continue.", "#F87171");
            }
            else if (info.Status == LicenseStatus.SubscriptionExpired)
            {
                TrialBadge.Visibility = Visibility.Visible;
                TrialBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#450A0A"));
                TrialBadge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                TrialBadgeText.Text = "⚠️ SUBSCRIPTION EXPIRED";
                TrialBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F87171"));
                TrialCardDesc.Text = "Your monthly subscription has ended. Please renew for ₹99 to reactivate your license.";
                TrialBtn.Visibility = Visibility.Collapsed;
                SetStatus("⚠️ Your subscription has expired. Please renew with ₹99 to continue using ZenveFen.", "#F87171");
            }
            else
            {
                // Not Started
                TrialBadge.Visibility = Visibility.Visible;
                TrialBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#064E3B"));
                TrialBadge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
                TrialBadgeText.Text = "✨ 7 DAYS FULL ACCESS FREE TRIAL";
                TrialBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#34D399"));
                TrialCardDesc.Text = "Enjoy full unrestricted access to 100+ Telugu fonts, Photoshop, InDesign & Word direct typing on this PC.";
                TrialBtnLabel.Text = "Start 7-Day Free Trial (Instant Access)";
                TrialBtn.Visibility = Visibility.Visible;
                SetStatus("Welcome to ZenveFen! Start your 7-day free trial or choose Pro license.", "#94A3B8");
            }
        }

        private void SetStatus(string text, string hexColor)
        {
            try
            {
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor));
                StatusText.Text = text;
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void PayAndUnlockBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = LicenseManager.GetPaymentUrl(""),
                    UseShellExecute = true
                });

                SetStatus("⏳ Checkout opened in browser... Software will automatically unlock once payment is completed.", "#38BDF8");
                CheckStatusBtn.Visibility = Visibility.Visible;
                if (!_pollTimer.IsEnabled)
                {
                    _pollTimer.Start();
                }
            }
            catch (Exception ex)
            {
                SetStatus("Could not open checkout page: " + ex.Message, "#EF4444");
            }
        }

        private async void PollTimer_Tick(object sender, EventArgs e)
        {
            await CheckLicenseStatusAsync(silent: false);
        }

        private async void CheckStatusBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckStatusBtn.IsEnabled = false;
            CheckStatusBtn.Content = "Checking...";
            await CheckLicenseStatusAsync(silent: false, showNotPaidNotice: true);
            CheckStatusBtn.Content = "🔄 Check Status";
            CheckStatusBtn.IsEnabled = true;
        }

        private async System.Threading.Tasks.Task CheckLicenseStatusAsync(bool silent, bool showNotPaidNotice = false)
        {
            if (_isChecking) return;
            _isChecking = true;
            try
            {
                var info = await System.Threading.Tasks.Task.Run(() => LicenseManager.GetLicenseInfo());
                if (info.Status == LicenseStatus.ActiveSubscription)
                {
                    _pollTimer.Stop();
                    SetStatus("🎉 Congratulations! Payment confirmed. ZenveFen license activated successfully!", "#10B981");
                    IsAuthorizedToProceed = true;
                    await System.Threading.Tasks.Task.Delay(1200);
                    this.DialogResult = true;
                    Close();
                }
                else
                {
                    if (showNotPaidNotice)
                    {
                        SetStatus("Payment not yet confirmed. Please complete payment in browser and click Check Status.", "#FBBF24");
                    }
                }
            }
            catch
            {
                // Silent handling
            }
            finally
            {
                _isChecking = false;
            }
        }

        private void TrialBtn_Click(object sender, RoutedEventArgs e)
        {
            var info = LicenseManager.GetLicenseInfo();
            if (info.Status == LicenseStatus.ActiveTrial && info.DaysRemaining > 0)
            {
                _pollTimer.Stop();
                IsAuthorizedToProceed = true;
                this.DialogResult = true;
                Close();
                return;
            }

            if (info.Status == LicenseStatus.TrialExpired)
            {
                SetStatus("⚠️ Your 7-day free trial has expired. Please unlock with online payment or enter license key.", "#EF4444");
                return;
            }

            if (LicenseManager.StartTrial(out string msg))
            {
                // Register the trial with the backend
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                        var jsonData = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            machineCode = LicenseManager.GetMachineCode(),
                            email = "trial_user@zenvefen.local"
                        });
                        using var content = new System.Net.Http.StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
                        await http.PostAsync(LicenseManager.ApiBaseUrl + "/api/trial/register", content);
                    }
                    catch { }
                });

                _pollTimer.Stop();
                IsAuthorizedToProceed = true;
                this.DialogResult = true;
                Close();
            }
            else
            {
                SetStatus("Could not start free trial: " + msg + ". Please contact support.", "#EF4444");
            }
        }

        private void ManualKeyToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            ManualKeyPanel.Visibility = ManualKeyPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(MachineCodeBox.Text);
                SetStatus("✓ Machine code copied to clipboard!", "#10B981");
            }
            catch { }
        }

        private void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            string key = KeyInputBox.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                SetStatus("Please enter a valid license key.", "#EF4444");
                return;
            }

            if (LicenseManager.Activate(key, out string msg))
            {
                _pollTimer.Stop();
                SetStatus("✓ Congratulations! Subscription activated successfully.", "#10B981");
                IsAuthorizedToProceed = true;
                this.DialogResult = true;
                Close();
            }
            else
            {
                SetStatus("❌ Invalid key! This key does not match this computer's machine code.", "#EF4444");
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            _pollTimer.Stop();
            this.DialogResult = false;
            Close();
        }
    }
}
