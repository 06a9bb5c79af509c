/*
 * Asks the update feed for the newest version and compares it with the running assembly's version.
 * It streams the installer into the temp folder and runs it only after WinVerifyTrust accepts the
 * file. CheckForUpdateAsync yields an UpdateInfo, DownloadInstallerAsync takes its DownloadUrl and
 * returns a local path, and StartInstallerAndExit checks that path, launches it and ends the
 * process. One static HttpClient serves both requests.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenveFen
{
    /// <summary>
    /// A default instance, with HasUpdate false and empty strings, is what the check returns on any
    /// failure.
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
    }

    /// <summary>
    /// Finds out from the update feed at {LicenseManager.ApiBaseUrl}/api/update/latest whether a
    /// newer ZenveFen exists, downloads its installer and starts it once its signature is trusted.
    /// </summary>
    public static class UpdateChecker
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// A missing assembly version becomes 0.0, so any parseable feed version counts as newer.
        /// </summary>
        public static Version CurrentVersion => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);

        /// <summary>Offline or a bad answer means no update.</summary>
        public static async Task<UpdateInfo> CheckForUpdateAsync()
        {
            try
            {
                // After five seconds the token cancels the request; the resulting exception is
                // caught below as "no update".
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                string json = await Http.GetStringAsync(LicenseManager.ApiBaseUrl + "/api/update/latest", cts.Token);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing property or a JSON null gives an empty string; a non-string value
                // makes GetString throw, which the catch turns into "no update".
                string latest = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
                string url = root.TryGetProperty("downloadUrl", out var u) ? u.GetString() ?? "" : "";
                return new UpdateInfo
                {
                    HasUpdate = Version.TryParse(latest, out var latestVersion) && latestVersion > CurrentVersion && url.Length > 0,
                    LatestVersion = latest,
                    DownloadUrl = url,
                    ReleaseNotes = root.TryGetProperty("releaseNotes", out var n) ? n.GetString() ?? "" : ""
                };
            }
            catch
            {
                return new UpdateInfo();
            }
        }

        /// <summary>Downloads the installer into the temp folder, reporting 0–100 %, and returns its path.</summary>
        public static async Task<string> DownloadInstallerAsync(UpdateInfo info, IProgress<int>? progress)
        {
            progress?.Report(0);
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // A URL path of /files/Setup.exe gives Setup.exe; a path ending in a slash gives an
            // empty name and the default below.
            string fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
            string path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "ZenveFenSetup.exe" : fileName);
            // Without a Content-Length this is -1 and only the 0 and 100 reports are sent.
            long total = response.Content.Headers.ContentLength ?? -1;
            long received = 0;
            var buffer = new byte[81920];

            // Both streams are disposed before the path is returned, so the file is closed when it
            // is checked and started.
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(path))
            {
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // For example, 40960 of 81920 bytes received reports 50.
                    if (total > 0) progress?.Report((int)(received * 100 / total));
                }
            }

            progress?.Report(100);
            return path;
        }

        /// <summary>Starts the installer only when it carries an Authenticode signature that Windows trusts.</summary>
        public static void StartInstallerAndExit(string installerPath)
        {
            if (!HasTrustedSignature(installerPath))
            {
                File.Delete(installerPath);
                throw new InvalidOperationException("The downloaded installer is not signed by a trusted publisher; it was not started.");
            }
            // Shell execution lets an installer that requires elevation raise the elevation
            // prompt.
            Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });
            Environment.Exit(0);
        }

        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Field order and types follow the Win32 WINTRUST_FILE_INFO and WINTRUST_DATA layouts,
        /// which WinVerifyTrust reads by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo { public uint cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        private static bool HasTrustedSignature(string path)
        {
            // hFile stays zero, so WinVerifyTrust opens the file by this unmanaged UTF-16 copy of
            // the path.
            var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = Marshal.StringToHGlobalUni(path) };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(file, pFile, false);
                // dwStateAction stays 0, so no state handle is left open that would need a second
                // closing call.
                var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = pFile };
                // WinVerifyTrust returns 0 only when the signature verifies and chains to a
                // trusted root; any other code counts as untrusted.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // Both unmanaged blocks are released even if marshalling or the call throws.
                Marshal.FreeHGlobal(pFile);
                Marshal.FreeHGlobal(file.pcwszFilePath);
            }
        }
    }
}
