/*
 * Runs a local HTTP server on localhost that serves a management dashboard page, a voice studio
 * page and icon files, plus a JSON API for banners, carousel interval, broadcast text, banner
 * analytics and voice typing actions. Start binds an HttpListener and runs ListenLoop on a
 * background task. ListenLoop hands each incoming request to HandleRequest on its own task.
 * HandleRequest adds CORS headers and answers preflight requests. It then requires the admin key
 * on banner, interval and broadcast writes, and the Origin check on voice routes, before
 * dispatching by lowercased path and method to handlers that parse JSON bodies and call
 * BannerStore or VoiceTypingService. All state is static and shared: the listener, its
 * cancellation source, the running flag and the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveFen
{
    public static class AdminServer
    {
        /// <summary>
        /// Created anew by each successful Start; Stop closes it, and Start can then create a fresh
        /// one.
        /// </summary>
        private static HttpListener? _listener;
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// Set only after the listener has started, so a failed bind leaves it false and a later
        /// Start can try again.
        /// </summary>
        private static bool _isRunning;
        public static int Port { get; private set; } = 5050;

        /// <summary>
        /// A second call while running is ignored, even with a different port, so changing ports
        /// needs Stop first.
        /// </summary>
        public static void Start(int port = 5050)
        {
            if (_isRunning) return;
            // Port is assigned before binding, so after a failed bind it still holds the port that
            // was attempted, as the error message shows.
            Port = port;

            try
            {
                _listener = new HttpListener();
                // Only the "localhost" host name is bound, so requests that name the machine
                // another way do not reach this listener.
                _listener.Prefixes.Add($"http://localhost:{Port}/");
                _listener.Start();
                
                _cts = new CancellationTokenSource();
                _isRunning = true;

                // Fire-and-forget: Start returns at once and the loop runs until Stop; its task is
                // never awaited, so the loop logs its own errors.
                _ = Task.Run(() => ListenLoop(_listener, _cts.Token));
                Console.WriteLine($"[AdminServer] Started on http://localhost:{Port}/admin");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AdminServer] Could not bind port {Port}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the flag first, so a repeated Stop returns early; errors during shutdown are
        /// swallowed.
        /// </summary>
        public static void Stop()
        {
            if (!_isRunning) return;
            _isRunning = false;
            try
            {
                // Cancelling alone does not wake a pending GetContextAsync; stopping the listener
                // turns IsListening false, so the loop ends when its pending wait fails.
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
        }

        /// <summary>
        /// A listener exception ends the loop for good. Any other exception is logged and the loop
        /// waits for the next request, as long as the token is live and the listener still listens.
        /// </summary>
        private static async Task ListenLoop(HttpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // Each request runs on its own task without being awaited, so handlers, and
                    // their calls into BannerStore and VoiceTypingService, can run concurrently.
                    _ = Task.Run(() => HandleRequest(context));
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex) { Console.WriteLine("[AdminServer] Loop error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Read from the environment on every access, so a changed variable takes effect for the
        /// next request without a restart.
        /// </summary>
        private static string AdminSecretKey => Environment.GetEnvironmentVariable("TD_ADMIN_KEY") ?? "";

        private static bool IsAuthorized(HttpListenerRequest req)
        {
            // With TD_ADMIN_KEY unset or blank, every protected write is refused with 401,
            // whatever header is sent.
            if (string.IsNullOrWhiteSpace(AdminSecretKey)) return false;
            var key = req.Headers["X-Admin-Key"];
            // Exact, case-sensitive string comparison of the X-Admin-Key header against the
            // environment value.
            return !string.IsNullOrWhiteSpace(key) && key == AdminSecretKey;
        }

        // Browsers name the page that sends a request; only the voice studio served here may type or copy.
        private static bool IsOwnPageOrNoBrowser(HttpListenerRequest req)
        {
            var origin = req.Headers["Origin"];
            // A request with no Origin header passes, as does one whose Origin exactly matches
            // this server's own address and current port; any other origin is refused.
            return origin == null || origin == $"http://localhost:{Port}";
        }

        /// <summary>
        /// Every branch must close the response, either directly or through SendJson; the order of
        /// checks matters, because authorization and the Origin check run before any handler is
        /// reached.
        /// </summary>
        private static async Task HandleRequest(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;

            // Enable CORS for browser-based management
            res.AddHeader("Access-Control-Allow-Origin", "*");
            res.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            res.AddHeader("Access-Control-Allow-Headers", "Content-Type, X-Admin-Key");
            
            // Preflight requests get 204 with the CORS headers and skip both the admin-key and
            // Origin checks.
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 204;
                res.Close();
                return;
            }

            // The path is lowercased before matching, so IDs taken from it are lowercase too:
            // "/api/banners/AB12" yields id "ab12".
            string path = req.Url?.AbsolutePath.ToLowerInvariant() ?? "/";
            string method = req.HttpMethod.ToUpperInvariant();

            try
            {
                // Authorization checks for write operations
                if (path == "/api/banners" && method == "POST" ||
                    (path.StartsWith("/api/banners/") && (method == "PUT" || method == "DELETE")) ||
                    path == "/api/settings/interval" && method == "POST" ||
                    path == "/api/system/broadcast" && method == "POST")
                {
                    // Only the four write routes listed above need the key; every other route,
                    // including the analytics POSTs below, proceeds without it.
                    if (!IsAuthorized(req))
                    {
                        res.StatusCode = 401;
                        SendJson(res, new { success = false, message = "Unauthorized: Admin Key required." });
                        return;
                    }
                }

                // Serve HTML Admin Dashboard UI
                if ((path == "/" || path == "/admin") && (method == "GET" || method == "HEAD"))
                {
                    await ServeDashboardHtml(res, method);
                    return;
                }

                // Serve Voice Engine dedicated dashboard UI
                if (path == "/voice" && (method == "GET" || method == "HEAD"))
                {
                    await ServeVoiceEngineHtml(res, method);
                    return;
                }

                // Serve runtime assets (for dashboard reliability; avoid passive 404s)
                if ((path == "/favicon.ico" || path == "/app.ico" || path == "/app_emblem.png") && (method == "GET" || method == "HEAD"))
                {
                    await ServeAssetFile(res, method, path);
                    return;
                }

                // Voice control endpoints used by Voice Engine HTML
                if (path.StartsWith("/api/voice/") && !IsOwnPageOrNoBrowser(req))
                {
                    // This check runs before the three voice routes below, so a foreign Origin
                    // gets 403 even for unknown /api/voice/ paths that would otherwise be 404.
                    res.StatusCode = 403;
                    SendJson(res, new { success = false, message = "Forbidden: only the voice studio page may use this." });
                    return;
                }
                if (path == "/api/voice/inject" && method == "POST")
                {
                    await HandleVoiceInject(req, res);
                    return;
                }
                if (path == "/api/voice/copy" && method == "POST")
                {
                    await HandleVoiceCopy(req, res);
                    return;
                }
                if (path == "/api/voice/topmost" && method == "POST")
                {
                    await HandleVoiceTopmost(req, res);
                    return;
                }

                // API: GET /api/banners - List all banners
                if (path == "/api/banners" && method == "GET")
                {
                    await HandleGetBanners(res);
                    return;
                }

                // API: POST /api/banners - Create a new banner
                if (path == "/api/banners" && method == "POST")
                {
                    await HandleAddBanner(req, res);
                    return;
                }

                // API: PUT /api/banners/{id} - Update banner
                if (path.StartsWith("/api/banners/") && method == "PUT")
                {
                    // The id is everything after the prefix, which can be empty ("/api/banners/")
                    // or contain further slashes; it is passed on unchanged.
                    string id = path["/api/banners/".Length..];
                    await HandleUpdateBanner(id, req, res);
                    return;
                }

                // API: DELETE /api/banners/{id} - Delete banner
                if (path.StartsWith("/api/banners/") && method == "DELETE")
                {
                    string id = path["/api/banners/".Length..];
                    HandleDeleteBanner(id, res);
                    return;
                }

                // API: POST /api/analytics/impression/{id} - Record banner impression
                if (path.StartsWith("/api/analytics/impression/") && method == "POST")
                {
                    string id = path["/api/analytics/impression/".Length..];
                    // The id is not checked here; what an unknown id does is up to BannerStore,
                    // and the reply is success either way.
                    BannerStore.RecordImpression(id);
                    SendJson(res, new { success = true });
                    return;
                }

                // API: POST /api/analytics/click/{id} - Record banner click
                if (path.StartsWith("/api/analytics/click/") && method == "POST")
                {
                    string id = path["/api/analytics/click/".Length..];
                    BannerStore.RecordClick(id);
                    SendJson(res, new { success = true });
                    return;
                }

                // API: POST /api/settings/interval - Save Carousel Interval
                if (path == "/api/settings/interval" && method == "POST")
                {
                    await HandleSetInterval(req, res);
                    return;
                }

                // API: POST /api/system/broadcast - Save Broadcast Alert
                if (path == "/api/system/broadcast" && method == "POST")
                {
                    await HandleSetBroadcast(req, res);
                    return;
                }

                // 404 Not Found
                res.StatusCode = 404;
                // The plain-text 404 body is written even for HEAD requests.
                byte[] err = Encoding.UTF8.GetBytes("Not Found");
                res.ContentType = "text/plain";
                res.OutputStream.Write(err, 0, err.Length);
                res.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AdminServer] Request error: {ex}");
                // Nested try because the handler may already have closed the response or sent
                // headers, making the status or write fail; that failure is dropped.
                try
                {
                    res.StatusCode = 500;
                    byte[] errBytes = Encoding.UTF8.GetBytes(ex.Message);
                    res.OutputStream.Write(errBytes, 0, errBytes.Length);
                    res.Close();
                }
                catch { }
            }
        }

        private static async Task ServeDashboardHtml(HttpListenerResponse res, string method)
        {
            // Looks first beside the executable, then three directories up from it, which reaches
            // the project folder when run from a build output folder such as
            // bin/Debug/<framework>.
            string baseFilePath = Path.Combine(AppContext.BaseDirectory, "AdminDashboard.html");
            if (!File.Exists(baseFilePath))
            {
                // Fallback for debug executions running from inner bin debug folders
                string devPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "AdminDashboard.html");
                if (File.Exists(devPath)) baseFilePath = devPath;
            }

            if (File.Exists(baseFilePath))
            {
                byte[] htmlBytes = await File.ReadAllBytesAsync(baseFilePath);
                res.ContentType = "text/html; charset=utf-8";
                // Content length is set for HEAD too, so a HEAD reply reports the size a GET would
                // send while writing no body.
                res.ContentLength64 = htmlBytes.Length;
                if (method != "HEAD")
                {
                    await res.OutputStream.WriteAsync(htmlBytes);
                }
                res.Close();
            }
            else
            {
                // The 404 branch sets no content type or length; the message is sent only for GET.
                res.StatusCode = 404;
                byte[] err = Encoding.UTF8.GetBytes("AdminDashboard.html not found");
                if (method != "HEAD")
                {
                    await res.OutputStream.WriteAsync(err);
                }
                res.Close();
            }
        }

        /// <summary>
        /// Same lookup and HEAD handling as ServeDashboardHtml, for VoiceEngine.html.
        /// </summary>
        private static async Task ServeVoiceEngineHtml(HttpListenerResponse res, string method)
        {
            string baseFilePath = Path.Combine(AppContext.BaseDirectory, "VoiceEngine.html");
            if (!File.Exists(baseFilePath))
            {
                // Fallback for debug executions running from inner bin debug folders
                string devPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "VoiceEngine.html");
                if (File.Exists(devPath)) baseFilePath = devPath;
            }

            if (File.Exists(baseFilePath))
            {
                byte[] htmlBytes = await File.ReadAllBytesAsync(baseFilePath);
                res.ContentType = "text/html; charset=utf-8";
                res.ContentLength64 = htmlBytes.Length;
                if (method != "HEAD")
                {
                    await res.OutputStream.WriteAsync(htmlBytes);
                }
                res.Close();
            }
            else
            {
                res.StatusCode = 404;
                byte[] err = Encoding.UTF8.GetBytes("VoiceEngine.html not found");
                if (method != "HEAD")
                {
                    await res.OutputStream.WriteAsync(err);
                }
                res.Close();
            }
        }

        private static async Task ServeAssetFile(HttpListenerResponse res, string method, string rawPath)
        {
            // Both icon paths map to the same app.ico file; the empty fallback is for a path
            // outside this table.
            string fileName = rawPath switch
            {
                "/favicon.ico" => "app.ico",
                "/app.ico" => "app.ico",
                "/app_emblem.png" => "app_emblem.png",
                _ => ""
            };

            if (string.IsNullOrWhiteSpace(fileName))
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }

            string filePath = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(filePath))
            {
                string devPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", fileName);
                if (File.Exists(devPath))
                    filePath = devPath;
            }

            if (!File.Exists(filePath))
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }

            byte[] fileBytes = await File.ReadAllBytesAsync(filePath);
            res.ContentType = fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/x-icon";
            res.ContentLength64 = fileBytes.Length;
            // Lets browsers cache the icon for one day (86400 seconds).
            res.AddHeader("Cache-Control", "public, max-age=86400");
            if (method != "HEAD")
            {
                await res.OutputStream.WriteAsync(fileBytes);
            }
            res.Close();
        }

        private static async Task HandleVoiceInject(HttpListenerRequest req, HttpListenerResponse res)
        {
            try
            {
                string body = await ReadRequestBody(req);
                using var doc = JsonDocument.Parse(body);
                // A missing or JSON-null field gives an empty string; a non-string value makes
                // GetString throw, which the catch below turns into a 500 JSON reply.
                string text = doc.RootElement.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "";
                // Layout falls back to "dtp" when the field is absent or null.
                string layout = doc.RootElement.TryGetProperty("layout", out var l) ? (l.GetString() ?? "dtp") : "dtp";

                // The returned flag is passed straight back to the page as success.
                bool accepted = VoiceTypingService.InjectVoiceText(text, layout);

                await SendJsonAsync(res, new { success = accepted });
            }
            catch (Exception ex)
            {
                res.StatusCode = 500;
                await SendJsonAsync(res, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Parses the same text and layout fields as HandleVoiceInject, but asks the voice service
        /// to copy rather than type.
        /// </summary>
        private static async Task HandleVoiceCopy(HttpListenerRequest req, HttpListenerResponse res)
        {
            try
            {
                string body = await ReadRequestBody(req);
                using var doc = JsonDocument.Parse(body);
                string text = doc.RootElement.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "";
                string layout = doc.RootElement.TryGetProperty("layout", out var l) ? (l.GetString() ?? "dtp") : "dtp";

                bool success = VoiceTypingService.CopyVoiceText(text, layout);

                await SendJsonAsync(res, new { success });
            }
            catch (Exception ex)
            {
                res.StatusCode = 500;
                await SendJsonAsync(res, new { success = false, message = ex.Message });
            }
        }

        private static async Task HandleVoiceTopmost(HttpListenerRequest req, HttpListenerResponse res)
        {
            try
            {
                string body = await ReadRequestBody(req);
                // An empty body or one without a "topmost" field requests topmost = true; a
                // non-boolean value throws and becomes a 500.
                bool topmost = true;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("topmost", out var t))
                    {
                        topmost = t.GetBoolean();
                    }
                }

                bool success = VoiceTypingService.SetVoiceStudioTopmost(topmost);

                // The reply echoes the requested topmost state, not one read back from the window.
                await SendJsonAsync(res, new { success, topmost });
            }
            catch (Exception ex)
            {
                res.StatusCode = 500;
                await SendJsonAsync(res, new { success = false, message = ex.Message });
            }
        }

        private static async Task HandleGetBanners(HttpListenerResponse res)
        {
            var banners = BannerStore.GetAllBanners();
            // The summary tuple is renamed into a nested analytics object, so a client reads one
            // response holding the list, the totals, the interval and the broadcast text.
            var (totalImp, totalClk, ctr, activeCount, totalCount) = BannerStore.GetAnalyticsSummary();
            var response = new
            {
                banners = banners,
                analytics = new
                {
                    totalImpressions = totalImp,
                    totalClicks = totalClk,
                    ctr = ctr,
                    activeBanners = activeCount,
                    totalBanners = totalCount
                },
                interval = BannerStore.CarouselIntervalSeconds,
                broadcast = BannerStore.BroadcastMessage
            };
            await SendJsonAsync(res, response);
        }

        private static async Task<string> ReadRequestBody(HttpListenerRequest req)
        {
            // A body of unknown length reports ContentLength64 of -1 and is read as empty, so the
            // JSON-parsing handlers then throw on Parse and answer 500.
            if (req.ContentLength64 <= 0) return "";
            byte[] buffer = new byte[req.ContentLength64];
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await req.InputStream.ReadAsync(buffer, offset, buffer.Length - offset);
                // Stops early if the stream ends before the declared length, decoding only the
                // bytes actually received.
                if (read <= 0) break;
                offset += read;
            }
            // Uses the charset the request declares, falling back to UTF-8.
            return (req.ContentEncoding ?? Encoding.UTF8).GetString(buffer, 0, offset);
        }

        /// <summary>
        /// Has no local try, so malformed JSON or wrongly typed fields reach HandleRequest's catch
        /// and come back as a plain-text 500.
        /// </summary>
        private static async Task HandleAddBanner(HttpListenerRequest req, HttpListenerResponse res)
        {
            string body = await ReadRequestBody(req);
            using var doc = JsonDocument.Parse(body);
            string title = doc.RootElement.TryGetProperty("title", out var t) ? (t.GetString() ?? "") : "";
            string img = doc.RootElement.TryGetProperty("imageUrl", out var i) ? (i.GetString() ?? "") : "";
            string url = doc.RootElement.TryGetProperty("targetUrl", out var u) ? (u.GetString() ?? "") : "";
            // isActive defaults to true when absent; JSON null or a non-boolean throws.
            bool act = doc.RootElement.TryGetProperty("isActive", out var a) ? a.GetBoolean() : true;

            var created = BannerStore.AddBanner(title, img, url, act);
            res.StatusCode = 200;
            await SendJsonAsync(res, new { success = true, banner = created });
        }

        private static async Task HandleUpdateBanner(string id, HttpListenerRequest req, HttpListenerResponse res)
        {
            string body = await ReadRequestBody(req);
            using var doc = JsonDocument.Parse(body);
            // Absent fields and fields sent as JSON null both become null here, so the two cases
            // reach UpdateBanner the same way.
            string? title = doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : null;
            string? img = doc.RootElement.TryGetProperty("imageUrl", out var i) ? i.GetString() : null;
            string? url = doc.RootElement.TryGetProperty("targetUrl", out var u) ? u.GetString() : null;
            // Unlike the string fields, JSON null for isActive or order throws instead of giving
            // null.
            bool? act = doc.RootElement.TryGetProperty("isActive", out var a) ? a.GetBoolean() : null;
            int? ord = doc.RootElement.TryGetProperty("order", out var o) ? o.GetInt32() : null;

            bool ok = BannerStore.UpdateBanner(id, title, img, url, act, ord);
            await SendJsonAsync(res, new { success = ok });
        }

        private static void HandleDeleteBanner(string id, HttpListenerResponse res)
        {
            bool ok = BannerStore.DeleteBanner(id);
            SendJson(res, new { success = ok });
        }

        private static async Task HandleSetInterval(HttpListenerRequest req, HttpListenerResponse res)
        {
            string body = await ReadRequestBody(req);
            using var doc = JsonDocument.Parse(body);
            // Any Int32 value is stored as given; without the field the current interval is kept,
            // and the reply still reports success with that interval.
            if (doc.RootElement.TryGetProperty("intervalSeconds", out var i))
            {
                BannerStore.CarouselIntervalSeconds = i.GetInt32();
            }
            await SendJsonAsync(res, new { success = true, interval = BannerStore.CarouselIntervalSeconds });
        }

        private static async Task HandleSetBroadcast(HttpListenerRequest req, HttpListenerResponse res)
        {
            string body = await ReadRequestBody(req);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m))
            {
                // JSON null clears the message to an empty string, while a missing field leaves it
                // unchanged.
                BannerStore.BroadcastMessage = m.GetString() ?? "";
            }
            await SendJsonAsync(res, new { success = true, broadcast = BannerStore.BroadcastMessage });
        }

        /// <summary>
        /// Serializes with default JsonSerializer options, so anonymous-object property names are
        /// written exactly as declared; closing the response ends the exchange, so nothing may be
        /// written after this call.
        /// </summary>
        private static void SendJson(HttpListenerResponse res, object data)
        {
            string json = JsonSerializer.Serialize(data);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = buffer.Length;
            res.OutputStream.Write(buffer, 0, buffer.Length);
            res.OutputStream.Flush();
            res.Close();
        }

        /// <summary>
        /// Writes synchronously through SendJson and returns an already-completed task, so awaiting
        /// it adds no asynchrony.
        /// </summary>
        private static Task SendJsonAsync(HttpListenerResponse res, object data)
        {
            SendJson(res, data);
            return Task.CompletedTask;
        }
    }
}
