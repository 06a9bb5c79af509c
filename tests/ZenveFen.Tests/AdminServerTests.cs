using System.Net;
using System.Text.Json;
using Xunit;

namespace ZenveFen.Tests;

public class AdminServerTests
{
    private static readonly HttpClient Http = StartServer();

    private static HttpClient StartServer()
    {
        AdminServer.Start(TestEnvironment.FreePort());
        return new HttpClient { BaseAddress = new Uri($"http://localhost:{AdminServer.Port}/") };
    }

    private static HttpRequestMessage WithKey(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.Add("X-Admin-Key", TestEnvironment.AdminKey);
        if (body != null) req.Content = Json(body);
        return req;
    }

    // Browsers send a Content-Length; AdminServer reads the body by it.
    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task BannerIsAddedListedAndDeletedWithTheAdminKey()
    {
        var add = await Http.SendAsync(WithKey(HttpMethod.Post, "api/banners", new { title = "Fonts", imageUrl = "Banners/banner1.jpg", targetUrl = "https://example.org" }));
        Assert.Equal(HttpStatusCode.OK, add.StatusCode);
        using var added = JsonDocument.Parse(await add.Content.ReadAsStringAsync());
        string id = added.RootElement.GetProperty("banner").GetProperty("id").GetString()!;

        using var list = JsonDocument.Parse(await Http.GetStringAsync("api/banners"));
        Assert.Contains(list.RootElement.GetProperty("banners").EnumerateArray(), b => b.GetProperty("id").GetString() == id && b.GetProperty("title").GetString() == "Fonts");
        Assert.Equal(BannerStore.GetAllBanners().Count, list.RootElement.GetProperty("analytics").GetProperty("totalBanners").GetInt32());

        var delete = await Http.SendAsync(WithKey(HttpMethod.Delete, "api/banners/" + id));
        Assert.Contains("true", await delete.Content.ReadAsStringAsync());
        Assert.Null(BannerStore.GetById(id));
    }

    [Fact]
    public async Task WritesWithoutTheAdminKeyAreRefused()
    {
        var add = await Http.PostAsync("api/banners", Json(new { title = "x", imageUrl = "y" }));
        Assert.Equal(HttpStatusCode.Unauthorized, add.StatusCode);

        var broadcast = new HttpRequestMessage(HttpMethod.Post, "api/system/broadcast") { Content = Json(new { message = "hi" }) };
        broadcast.Headers.Add("X-Admin-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.SendAsync(broadcast)).StatusCode);
    }

    [Theory]
    [InlineData("admin", "text/html", "X-Admin-Key")]
    [InlineData("voice", "text/html", VoiceTypingService.VoiceStudioTitle)]
    [InlineData("favicon.ico", "image/x-icon", null)]
    public async Task PagesAndArtAreServed(string path, string contentType, string? contains)
    {
        var res = await Http.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.StartsWith(contentType, res.Content.Headers.ContentType!.ToString());
        if (contains != null) Assert.Contains(contains, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task VoiceInjectAndCopyRefuseEmptyText()
    {
        foreach (var path in new[] { "api/voice/inject", "api/voice/copy" })
        {
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = Json(new { text = " ", layout = "dtp" }) };
            req.Headers.Add("Origin", $"http://localhost:{AdminServer.Port}"); // the voice studio page
            var res = await Http.SendAsync(req);
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            Assert.False(doc.RootElement.GetProperty("success").GetBoolean());
        }
    }

    [Fact]
    public async Task VoiceEndpointsRefusePagesOfOtherSites()
    {
        foreach (var path in new[] { "api/voice/inject", "api/voice/copy", "api/voice/topmost" })
        {
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = Json(new { text = "అమ్మ", layout = "dtp" }) };
            req.Headers.Add("Origin", "http://other.example");
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(req)).StatusCode);
        }
    }
}
