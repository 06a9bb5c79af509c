/*
 * Keeps a list of banners, a carousel interval and a broadcast message in static memory, backed by
 * a JSON file beside the executable. The static constructor loads that file or, when it is missing
 * or unreadable, seeds three defaults and writes them out. Each method that reads or changes the
 * list takes SyncLock, and each local change rewrites the whole file through Save. Content changes
 * also raise BannersUpdated, while impression and click counts are saved without an event.
 * FetchRemoteBannersAsync replaces the list from an HTTP endpoint and carries over the counters of
 * banners whose ids match.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenveFen;

public static class BannerStore
{
    /// <summary>
    /// Resolved once, at type initialization, from the application base directory rather than the
    /// working directory.
    /// </summary>
    private static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "banners_data.json");
    /// <summary>
    /// Every method that reads or changes _banners does so while holding this lock.
    /// </summary>
    private static readonly object SyncLock = new();
    /// <summary>
    /// Reassigned as a whole by Load, SeedDefaults and a successful remote sync. The add, update
    /// and delete methods change it in place.
    /// </summary>
    private static List<BannerItem> _banners = new();
    /// <summary>
    /// The 5-second default is also what Load falls back to when the stored value is zero or
    /// negative.
    /// </summary>
    private static int _carouselIntervalSeconds = 5;
    private static string _broadcastMessage = "";

    /// <summary>
    /// Read again on every access, so a changed environment variable takes effect on the next
    /// fetch. Trailing slashes are trimmed so that appending "/api/banners" leaves a single slash.
    /// </summary>
    private static string ApiBaseUrl => (Environment.GetEnvironmentVariable("TD_API_BASE_URL") ?? "https://banner-portal.example").TrimEnd('/');
    /// <summary>
    /// One client is shared by every fetch. Its own 5-second timeout runs alongside the per-request
    /// token, and whichever fires first cancels the call.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Fires when banners are added, edited or deleted locally, when the broadcast
    /// message changes, or after a successful sync from the site.
    /// </summary>
    public static event System.Action? BannersUpdated;

    /// <summary>
    /// Runs before any member is first used, so that first caller pays for the file read and, when
    /// no valid file exists, for the seed write.
    /// </summary>
    static BannerStore()
    {
        Load();
    }

    /// <summary>
    /// Replaces local banners only when the response holds at least one entry with a non-blank
    /// title and image URL. Every exception is swallowed, so callers never see a failure from this
    /// method.
    /// </summary>
    public static async Task FetchRemoteBannersAsync()
    {
        try
        {
            string url = ApiBaseUrl + "/api/banners";
            // One token bounds the request and the body read together to 5 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var resp = await _httpClient.GetAsync(url, cts.Token);
            // A non-success status returns without touching local data or raising BannersUpdated.
            if (!resp.IsSuccessStatusCode) return; // offline fallback
            string json = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("banners", out JsonElement bannersElem) && bannersElem.ValueKind == JsonValueKind.Array)
            {
                var parsedBanners = new List<BannerItem>();
                foreach (var b in bannersElem.EnumerateArray())
                {
                    // An absent or null string property becomes "". A property of another JSON
                    // kind makes GetString throw, and the outer catch then abandons the whole
                    // sync.
                    string parsedId = b.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
                    string parsedTitle = b.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "" : "";
                    string parsedImageUrl = b.TryGetProperty("imageUrl", out var imgProp) ? imgProp.GetString() ?? "" : "";
                    string parsedTargetUrl = b.TryGetProperty("targetUrl", out var targetProp) ? targetProp.GetString() ?? "" : "";
                    // An absent isActive counts as active. An absent order becomes 0, which sorts
                    // ahead of locally added banners, whose Order starts at 1.
                    bool parsedIsActive = !b.TryGetProperty("isActive", out var activeProp) || activeProp.GetBoolean();
                    int parsedOrder = b.TryGetProperty("order", out var orderProp) ? orderProp.GetInt32() : 0;

                    // Entries without a title or image URL are dropped. A blank id is replaced by
                    // a fresh 32-hex-digit GUID, and a blank target URL by the fixed default
                    // address.
                    if (!string.IsNullOrWhiteSpace(parsedTitle) && !string.IsNullOrWhiteSpace(parsedImageUrl))
                    {
                        parsedBanners.Add(new BannerItem
                        {
                            Id = string.IsNullOrWhiteSpace(parsedId) ? Guid.NewGuid().ToString("N") : parsedId,
                            Title = parsedTitle,
                            ImageUrl = parsedImageUrl,
                            TargetUrl = string.IsNullOrWhiteSpace(parsedTargetUrl) ? "https://banner-portal.example" : parsedTargetUrl,
                            IsActive = parsedIsActive,
                            Order = parsedOrder,
                            CreatedAt = DateTime.Now
                        });
                    }
                }

                // An empty result is treated like a failed fetch, so a remote list with no usable
                // entries never wipes the local banners.
                if (parsedBanners.Count > 0)
                {
                    lock (SyncLock)
                    {
                        // Preserve impression/click counters for banners that already exist locally.
                        var existing = _banners.ToDictionary(x => x.Id, x => (x.Impressions, x.Clicks));
                        foreach (var b in parsedBanners)
                        {
                            if (existing.TryGetValue(b.Id, out var counts))
                            {
                                b.Impressions = counts.Impressions;
                                b.Clicks = counts.Clicks;
                            }
                        }
                        _banners = parsedBanners;

                        // A remote interval outside 2..60 is ignored rather than clamped. For
                        // example, 90 keeps the current value, while assigning 90 to
                        // CarouselIntervalSeconds stores 60.
                        if (root.TryGetProperty("carouselIntervalSeconds", out var intervalProp))
                        {
                            int parsedInterval = intervalProp.GetInt32();
                            if (parsedInterval >= 2 && parsedInterval <= 60)
                                _carouselIntervalSeconds = parsedInterval;
                        }

                        // A present message replaces the local one even when it is null or empty.
                        // An absent one keeps the local text.
                        if (root.TryGetProperty("broadcastMessage", out var msgProp))
                            _broadcastMessage = msgProp.GetString() ?? "";

                        Save();
                    }

                    // Raised after the lock is released and only when a non-empty sync was
                    // applied. It runs on whichever thread the method resumed on after its awaits.
                    BannersUpdated?.Invoke();
                }
            }
        }
        catch
        {
            // Silently fall back to local banners_data.json when site banner API is unreachable.
        }
    }

    /// <summary>
    /// The setter clamps to 2..60, so 1 becomes 2 and 120 becomes 60. It persists the value but
    /// raises no BannersUpdated.
    /// </summary>
    public static int CarouselIntervalSeconds
    {
        get => _carouselIntervalSeconds;
        set
        {
            _carouselIntervalSeconds = Math.Clamp(value, 2, 60);
            Save();
        }
    }

    /// <summary>
    /// A null value is stored as "". The state is saved first and listeners are notified
    /// afterwards.
    /// </summary>
    public static string BroadcastMessage
    {
        get => _broadcastMessage;
        set
        {
            _broadcastMessage = value ?? "";
            Save();
            BannersUpdated?.Invoke();
        }
    }

    public static List<BannerItem> GetAllBanners()
    {
        // Sorted by Order ascending, newest CreatedAt first among equal orders. The returned list
        // is a fresh copy, but its items are the stored instances.
        lock (SyncLock) return _banners.OrderBy(b => b.Order).ThenByDescending(b => b.CreatedAt).ToList();
    }

    public static List<BannerItem> GetActiveBanners()
    {
        // Uses the same ordering as GetAllBanners, keeping only active banners.
        lock (SyncLock) return _banners.Where(b => b.IsActive).OrderBy(b => b.Order).ThenByDescending(b => b.CreatedAt).ToList();
    }

    public static BannerItem? GetById(string id)
    {
        // Exact, case-sensitive id match. Returns null when no banner has that id.
        lock (SyncLock) return _banners.FirstOrDefault(b => b.Id == id);
    }

    /// <summary>
    /// Order is set to count + 1: with three banners, the new one gets 4. After deletions or a
    /// remote sync this can tie with an existing order, and the newer CreatedAt then sorts it first
    /// among the ties.
    /// </summary>
    public static BannerItem AddBanner(string title, string imageUrl, string targetUrl, bool isActive = true)
    {
        lock (SyncLock)
        {
            var b = new BannerItem
            {
                Title = title,
                ImageUrl = imageUrl,
                TargetUrl = targetUrl,
                IsActive = isActive,
                Order = _banners.Count + 1,
                CreatedAt = DateTime.Now
            };
            _banners.Add(b);
            Save();
            BannersUpdated?.Invoke();
            return b;
        }
    }

    /// <summary>
    /// A null argument leaves that field unchanged, so fields cannot be cleared to null here,
    /// though an empty string is applied. Returns false only for an unknown id; otherwise it saves
    /// and notifies even when no argument was given.
    /// </summary>
    public static bool UpdateBanner(string id, string? title = null, string? imageUrl = null, string? targetUrl = null, bool? isActive = null, int? order = null)
    {
        lock (SyncLock)
        {
            var b = _banners.FirstOrDefault(x => x.Id == id);
            if (b == null) return false;
            if (title != null) b.Title = title;
            if (imageUrl != null) b.ImageUrl = imageUrl;
            if (targetUrl != null) b.TargetUrl = targetUrl;
            if (isActive.HasValue) b.IsActive = isActive.Value;
            if (order.HasValue) b.Order = order.Value;
            Save();
            BannersUpdated?.Invoke();
            return true;
        }
    }

    public static bool DeleteBanner(string id)
    {
        lock (SyncLock)
        {
            // Removes every entry with that id. The file is saved and the event raised only when
            // at least one entry was removed.
            int cnt = _banners.RemoveAll(b => b.Id == id);
            if (cnt > 0)
            {
                Save();
                BannersUpdated?.Invoke();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Unknown ids are ignored. Each recorded impression rewrites the whole JSON file and raises no
    /// event.
    /// </summary>
    public static void RecordImpression(string id)
    {
        lock (SyncLock)
        {
            var b = _banners.FirstOrDefault(x => x.Id == id);
            if (b != null)
            {
                b.Impressions++;
                Save();
            }
        }
    }

    /// <summary>
    /// Mirrors RecordImpression for the click counter.
    /// </summary>
    public static void RecordClick(string id)
    {
        lock (SyncLock)
        {
            var b = _banners.FirstOrDefault(x => x.Id == id);
            if (b != null)
            {
                b.Clicks++;
                Save();
            }
        }
    }

    public static (int totalImpressions, int totalClicks, double ctr, int activeCount, int totalCount) GetAnalyticsSummary()
    {
        lock (SyncLock)
        {
            int imp = _banners.Sum(b => b.Impressions);
            int clk = _banners.Sum(b => b.Clicks);
            // Returns the percentage rounded to two places. With the seed data, 15 clicks over 135
            // impressions gives 11.11. Zero impressions yield 0 instead of a division by zero.
            double ctr = imp > 0 ? Math.Round((clk / (double)imp) * 100.0, 2) : 0.0;
            int active = _banners.Count(b => b.IsActive);
            return (imp, clk, ctr, active, _banners.Count);
        }
    }

    private static void Load()
    {
        lock (SyncLock)
        {
            try
            {
                // A missing file, a read or parse error, or a payload whose banners are null all
                // fall through to seeding, and the seeded data then overwrites the file.
                if (File.Exists(DataFile))
                {
                    string json = File.ReadAllText(DataFile);
                    var payload = JsonSerializer.Deserialize<BannerDataPayload>(json);
                    if (payload != null && payload.Banners != null)
                    {
                        _banners = payload.Banners;
                        // A stored interval of zero or less becomes 5. Positive values are taken
                        // as stored, without clamping to 2..60.
                        _carouselIntervalSeconds = payload.CarouselIntervalSeconds > 0 ? payload.CarouselIntervalSeconds : 5;
                        _broadcastMessage = payload.BroadcastMessage ?? "";
                        return;
                    }
                }
            }
            catch { }

            // Fallback seeds
            SeedDefaults();
            Save();
        }
    }

    /// <summary>
    /// Serializes the full current state on each call. Any I/O or serialization error is swallowed,
    /// and the in-memory state is kept.
    /// </summary>
    private static void Save()
    {
        try
        {
            var payload = new BannerDataPayload
            {
                Banners = _banners,
                CarouselIntervalSeconds = _carouselIntervalSeconds,
                BroadcastMessage = _broadcastMessage,
                LastUpdated = DateTime.Now
            };
            string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(DataFile, json);
        }
        catch { }
    }

    /// <summary>
    /// The seed counters start non-zero (135 impressions and 15 clicks in all), so the analytics
    /// summary has figures on first run.
    /// </summary>
    private static void SeedDefaults()
    {
        _banners = new List<BannerItem>
        {
            new BannerItem
            {
                Title = "Telugu Premium Fonts Pack",
                ImageUrl = "Banners/banner1.jpg",
                TargetUrl = "https://www.google.com/search?q=telugu+premium+fonts",
                IsActive = true,
                Order = 1,
                Impressions = 50,
                Clicks = 6
            },
            new BannerItem
            {
                Title = "Wedding PSD Albums & Flex Templates",
                ImageUrl = "Banners/banner2.jpg",
                TargetUrl = "https://www.google.com/search?q=photoshop+psd+templates",
                IsActive = true,
                Order = 2,
                Impressions = 45,
                Clicks = 5
            },
            new BannerItem
            {
                Title = "Photoshop Direct Telugu DTP Masterclass",
                ImageUrl = "Banners/banner3.jpg",
                TargetUrl = "https://www.google.com/search?q=photoshop+dtp+training",
                IsActive = true,
                Order = 3,
                Impressions = 40,
                Clicks = 4
            }
        };
    }

    /// <summary>
    /// Fixed JSON property names let Save and Load agree on the file layout. Load never reads
    /// LastUpdated.
    /// </summary>
    private class BannerDataPayload
    {
        [JsonPropertyName("banners")]
        public List<BannerItem> Banners { get; set; } = new List<BannerItem>();

        [JsonPropertyName("carouselIntervalSeconds")]
        public int CarouselIntervalSeconds { get; set; } = 5;

        [JsonPropertyName("broadcastMessage")]
        public string BroadcastMessage { get; set; } = "";

        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }
}
