using System.Windows;

namespace ZenveFen
{
    /// <summary>
    /// The start: licence gate, then --verify or the admin server, banners, MainWindow and the update check.
    /// </summary>
    public partial class App : Application
    {
        private MainWindow? _main;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (!LicenseManager.IsUsable())
            {
                var activation = new ActivationWindow();
                activation.ShowDialog();
                if (!activation.IsAuthorizedToProceed)
                {
                    Shutdown();
                    return;
                }
            }

            if (e.Args.Contains("--verify"))
            {
                VerificationTests.Run();
                Shutdown();
                return;
            }

            AdminServer.Start();
            _ = Task.Run(BannerStore.FetchRemoteBannersAsync);

            _main = new MainWindow();
            MainWindow = _main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            _main.Show();

            var update = await UpdateChecker.CheckForUpdateAsync();
            if (!update.HasUpdate) return;

            var offer = new UpdateWindow(update) { Owner = _main };
            offer.ShowDialog();
            if (!offer.ShouldInstall) return;

            var install = new UpdateWindow(update) { Owner = _main };
            install.Show();
            try
            {
                await install.InstallAsync();
            }
            catch
            {
                install.Close(); // download failed or the installer is not trusted: keep working with this version
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _main?.Hook.Dispose();
            AdminServer.Stop();
            base.OnExit(e);
        }
    }
}
