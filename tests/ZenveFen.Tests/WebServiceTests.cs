using System.Text.Json;
using System.Text.Json.Nodes;
using ZenveFen.StandIn;
using Xunit;

namespace ZenveFen.Tests;

/// <summary>LicenseManager, BannerStore and UpdateChecker against the stand-in web service.</summary>
public sealed class WebServiceTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("zenvefen-standin-").FullName;
    private readonly StandInServer _server;
    private readonly string _baseUrl;

    public WebServiceTests()
    {
        int port = TestEnvironment.FreePort();
        _server = new StandInServer(port, _dataDir);
        _server.Start();
        _baseUrl = $"http://localhost:{port}";
        Environment.SetEnvironmentVariable("TD_API_BASE_URL", _baseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TD_API_BASE_URL", TestEnvironment.ClosedApiUrl);
        _server.Dispose();
    }

    private void WriteFeed(string version) =>
        File.WriteAllText(Path.Combine(_dataDir, "update.json"), JsonSerializer.Serialize(new { version, installer = "Setup.exe", releaseNotes = "notes" }));

    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = new();
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task UpdateCheckFindsOnlyNewerVersions()
    {
        WriteFeed("9.1.0");
        var newer = await UpdateChecker.CheckForUpdateAsync();
        Assert.True(newer.HasUpdate);
        Assert.Equal("9.1.0", newer.LatestVersion);
        Assert.Equal(_baseUrl + "/downloads/Setup.exe", newer.DownloadUrl);
        Assert.Equal("notes", newer.ReleaseNotes);

        WriteFeed(UpdateChecker.CurrentVersion.ToString());
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).HasUpdate);

        File.WriteAllText(Path.Combine(_dataDir, "update.json"), "not json");
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).HasUpdate);

        Environment.SetEnvironmentVariable("TD_API_BASE_URL", TestEnvironment.ClosedApiUrl);
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).HasUpdate);
    }

    [Fact]
    public async Task InstallerIsDownloadedWithProgress()
    {
        var installer = new byte[300_000];
        new Random(7).NextBytes(installer);
        File.WriteAllBytes(Path.Combine(_dataDir, "Setup.exe"), installer);
        WriteFeed("9.1.0");
        var recorder = new Recorder();

        string path = await UpdateChecker.DownloadInstallerAsync(await UpdateChecker.CheckForUpdateAsync(), recorder);

        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(0, recorder.Values.First());
        Assert.Equal(100, recorder.Values.Last());
        Assert.True(recorder.Values.Count > 3);
        Assert.Equal(recorder.Values.OrderBy(v => v), recorder.Values);
    }

    [Fact]
    public void RefusedVerificationKeepsTheLocalTrialRulesAndActivationIsRefused()
    {
        string trialFile = Path.Combine(TestEnvironment.AppDataFolder, "trial.dat");
        if (File.Exists(trialFile)) File.Delete(trialFile);
        Assert.Equal(LicenseStatus.Unlicensed, LicenseManager.GetLicenseInfo().Status);
        Assert.False(LicenseManager.IsUsable());

        Assert.True(LicenseManager.StartTrial(out _));
        var info = LicenseManager.GetLicenseInfo();
        Assert.Equal(LicenseStatus.ActiveTrial, info.Status);
        Assert.Equal(7, info.DaysRemaining);

        // A trial last seen three hours from now: the clock was set back.
        var trial = JsonNode.Parse(File.ReadAllText(trialFile))!;
        trial["LastSeen"] = DateTime.UtcNow.AddHours(3).ToString("O");
        File.WriteAllText(trialFile, trial.ToJsonString());
        Assert.Equal(LicenseStatus.TrialExpired, LicenseManager.GetLicenseInfo().Status);
        Assert.False(LicenseManager.IsUsable());

        Assert.False(LicenseManager.Activate("TD-1234-5678-9ABC-DEF0", out _));
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AppDataFolder, "license.lic")));
        Assert.Contains("/?hwid=TD-", LicenseManager.GetPaymentUrl());
    }

    [Fact]
    public async Task BannerSyncReplacesLocalBannersKeepingCounters()
    {
        File.WriteAllText(Path.Combine(_dataDir, "banners.json"), JsonSerializer.Serialize(new
        {
            banners = new[] { new { id = "portal-a", title = "A", imageUrl = "a.jpg", targetUrl = "https://a.example", isActive = true, order = 1 } },
            carouselIntervalSeconds = 9,
            broadcastMessage = "hello"
        }));
        await BannerStore.FetchRemoteBannersAsync();
        var before = BannerStore.GetById("portal-a")!;
        var counters = (before.Impressions + 1, before.Clicks + 1);
        BannerStore.RecordImpression("portal-a");
        BannerStore.RecordClick("portal-a");

        File.WriteAllText(Path.Combine(_dataDir, "banners.json"), JsonSerializer.Serialize(new
        {
            banners = new[]
            {
                new { id = "portal-a", title = "A2", imageUrl = "a.jpg", targetUrl = "", isActive = true, order = 2 },
                new { id = "portal-b", title = "B", imageUrl = "b.jpg", targetUrl = "https://b.example", isActive = false, order = 1 }
            },
            carouselIntervalSeconds = 9,
            broadcastMessage = "hello"
        }));
        await BannerStore.FetchRemoteBannersAsync();

        Assert.Equal(new[] { "portal-b", "portal-a" }, BannerStore.GetAllBanners().Select(b => b.Id));
        var a = BannerStore.GetById("portal-a")!;
        Assert.Equal("A2", a.Title);
        Assert.Equal(counters, (a.Impressions, a.Clicks));
        Assert.Equal(new[] { "portal-a" }, BannerStore.GetActiveBanners().Select(b => b.Id));
        Assert.Equal(9, BannerStore.CarouselIntervalSeconds);
        Assert.Equal("hello", BannerStore.BroadcastMessage);
    }
}
