// STAND-IN: a small local replacement for ZenveFen's web service at TD_API_BASE_URL, which
// can't be had here. The licence part grants nothing, ever: verify, activation and trial
// registration are refused (so LicenseManager keeps to its local licence and trial rules),
// and the payment page answers unpaid. The banner portal and update feed serve banners.json
// and update.json from the data folder.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZenveFen.StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;

    public StandInServer(int port, string dataDir)
    {
        _dataDir = dataDir;
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ListenLoop);
    }

    public void Dispose() => _listener.Close();

    private async Task ListenLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        string path = req.Url?.AbsolutePath ?? "/";
        try
        {
            switch (req.HttpMethod, path)
            {
                case ("GET", "/api/license/verify"):
                case ("POST", "/api/license/activate"):
                case ("POST", "/api/trial/register"):
                    Send(res, 403, "application/json", JsonSerializer.Serialize(new { error = "This stand-in grants no licence or trial." }));
                    break;
                case ("GET", "/"):
                    Send(res, 200, "text/html; charset=utf-8",
                        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>ZenveFen payment</title></head><body>" +
                        $"<h1>Payment is not available here</h1><p>Machine code {WebUtility.HtmlEncode(req.QueryString["hwid"] ?? "")}: unpaid.</p></body></html>");
                    break;
                case ("GET", "/api/banners"):
                    Send(res, 200, "application/json", File.ReadAllText(Path.Combine(_dataDir, "banners.json")));
                    break;
                case ("GET", "/api/update/latest"):
                    using (var feed = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dataDir, "update.json"))))
                    {
                        var root = feed.RootElement;
                        string installer = root.GetProperty("installer").GetString() ?? "";
                        Send(res, 200, "application/json", JsonSerializer.Serialize(new
                        {
                            version = root.GetProperty("version").GetString(),
                            downloadUrl = $"http://{req.Url!.Authority}/downloads/{Uri.EscapeDataString(installer)}",
                            releaseNotes = root.GetProperty("releaseNotes").GetString()
                        }));
                    }
                    break;
                case ("GET", _) when path.StartsWith("/downloads/"):
                    string file = Path.Combine(_dataDir, Path.GetFileName(Uri.UnescapeDataString(path)));
                    if (File.Exists(file)) Send(res, 200, "application/octet-stream", File.ReadAllBytes(file));
                    else Send(res, 404, "text/plain", "Not Found");
                    break;
                default:
                    Send(res, 404, "text/plain", "Not Found");
                    break;
            }
        }
        catch (Exception ex)
        {
            Send(res, 500, "text/plain", ex.Message);
        }
    }

    private static void Send(HttpListenerResponse res, int status, string contentType, string body) =>
        Send(res, status, contentType, Encoding.UTF8.GetBytes(body));

    private static void Send(HttpListenerResponse res, int status, string contentType, byte[] body)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body);
        res.Close();
    }
}
