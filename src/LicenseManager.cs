/*
 * Decides whether this PC may use the application by checking, in order, an online licensing
 * service, a cached license file and a signed local trial file, and it also handles key activation
 * and starting the trial. A machine code is hashed from registry values and the C: volume serial,
 * and offline keys and trial signatures are HMAC-SHA256 values keyed with bytes built once into a
 * static field. GetLicenseInfo and Activate both try HTTP first and fall back to local checks.
 * Every successful activation writes license.lic under the user's roaming application-data folder,
 * and later local reads accept it only when its stored machine code matches the current one.
 * IsUsableLocalFast repeats the local checks with no network call and no trial file write.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Globalization;
using Microsoft.Win32;

namespace ZenveFen
{
    /// <summary>
    /// IsUsable counts Licensed, ActiveTrial and ActiveSubscription as usable. The other three
    /// values block use.
    /// </summary>
    public enum LicenseStatus
    {
        Licensed,
        ActiveTrial,
        TrialExpired,
        Unlicensed,
        ActiveSubscription,
        SubscriptionExpired
    }

    /// <summary>
    /// Result returned by every license check. DaysRemaining is 999 for a lifetime license file.
    /// For the online "unregistered" answer with no running trial it is 7, the length of the trial
    /// on offer.
    /// </summary>
    public struct LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public int DaysRemaining { get; set; }
        public string MachineCode { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Handle offline licensing, 1 PC hardware code fingerprinting, 30-day/365-day/lifetime PIN keys,
    /// and a secure 7-day anti-tamper embedded free trial system.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Win32 call used by GetMachineCode only to read the volume serial of C:\. The name and
        /// file-system buffers are passed as null with size 0 because only the serial is needed,
        /// and the boolean result is not checked.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder? volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

        // 1. SECRET KEY: assembled at runtime from several parts.
        private static readonly byte[] MasterSecretKey = BuildSecretKey();

        /// <summary>
        /// Joins five UTF-8 fragments, in order, into one byte array used as the HMAC key by
        /// GenerateActivationKey, ValidateKey and ComputeTrialSignature. Changing any fragment
        /// changes every generated key and trial signature. Keys already issued would then fail
        /// ValidateKey, and existing trial files would fail the signature check.
        /// </summary>
        private static byte[] BuildSecretKey()
        {
            byte[] s1 = Encoding.UTF8.GetBytes("REPLACE_");
            byte[] s2 = Encoding.UTF8.GetBytes("WITH_MAST");
            byte[] s3 = Encoding.UTF8.GetBytes("ER_KEY_PL");
            byte[] s4 = Encoding.UTF8.GetBytes("ACEHOLDER");
            byte[] s5 = Encoding.UTF8.GetBytes("_VALUE_00");
            
            byte[] combined = new byte[s1.Length + s2.Length + s3.Length + s4.Length + s5.Length];
            int pos = 0;
            // pos advances by each fragment's length, so each piece lands right after the previous
            // one with no gap or overlap.
            foreach (var section in new[] { s1, s2, s3, s4, s5 })
            {
                Buffer.BlockCopy(section, 0, combined, pos, section.Length);
                pos += section.Length;
            }
            return combined;
        }

        /// <summary>
        /// Recomputed on each access, and the folder is not created here. Writers call
        /// Directory.CreateDirectory before writing, and readers check File.Exists. Because the
        /// base is the per-user roaming folder, the license and trial files are kept per Windows
        /// user.
        /// </summary>
        private static string AppDataFolder
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "ZenveFen");
            }
        }

        private static string LicenseFilePath => Path.Combine(AppDataFolder, "license.lic");
        private static string TrialFilePath => Path.Combine(AppDataFolder, "trial.dat");
        /// <summary>
        /// The environment variable overrides the default base. Trailing slashes are trimmed so
        /// that appended paths such as "/api/license/verify" join with a single slash.
        /// </summary>
        public static string ApiBaseUrl => (Environment.GetEnvironmentVariable("TD_API_BASE_URL") ?? "https://licensing.example").TrimEnd('/');
        /// <summary>
        /// Within this class the event is raised only through NotifyLicenseRevoked.
        /// </summary>
        public static event System.Action? LicenseRevoked;
        public static void NotifyLicenseRevoked()
        {
            // An exception from a handler is swallowed so it never reaches the caller. With
            // several subscribers, a throwing handler still stops the handlers after it.
            try { LicenseRevoked?.Invoke(); } catch { }
        }

        /// <summary>
        /// 2. HARDWARE FINGERPRINTING: Generates a stable machine code bound to MachineGuid, CPU identifier and system volume serial.
        /// </summary>
        public static string GetMachineCode()
        {
            // Each trait is read in its own try, so a failure leaves that part empty (or the
            // serial 0) while the other parts still count. The outer catch covers hashing and
            // formatting.
            try
            {
                // Windows machine GUID
                string machineGuid = "";
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        // A missing key or value yields an empty string rather than null, so the
                        // fingerprint format stays fixed.
                        machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? "";
                    }
                }
                catch { }

                // Processor identifier
                string cpuId = "";
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    {
                        cpuId = key?.GetValue("Identifier")?.ToString() ?? "";
                    }
                }
                catch { }

                // Disk volume serial (Primary disk ID)
                uint serialNumber = 0;
                try
                {
                    // Only drive C: is read. If the call fails, the serial contributes to the
                    // fingerprint as whatever is left in serialNumber.
                    GetVolumeInformation(@"C:\", null, 0, out serialNumber, out _, out _, null, 0);
                }
                catch { }

                // Combine deterministic traits
                string fingerprintRaw = $"{machineGuid}|{cpuId}|{serialNumber:X8}|TD_HWID_SALT_2026";
                
                // Hash to standard license key format: "TD-XXXX-XXXX-XXXX-XXXX"
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintRaw));
                // SHA-256 gives 32 bytes, so this is 64 uppercase hex characters. Only the first
                // 16 are used below.
                string hex = Convert.ToHexString(hash);
                
                // Example: a hex string starting "1A2B3C4D5E6F7081" yields
                // "TD-1A2B-3C4D-5E6F-7081". The "TD-" prefix is also what the license-file checks
                // accept as a key prefix.
                return $"TD-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
            }
            catch
            {
                // Constant, so every machine whose fingerprinting throws gets the same code.
                return "TD-GENERIC-NODE-0001"; // Fallback if fingerprinting fails
            }
        }

        /// <summary>
        /// Generates offline activation key code corresponding to Master key validation scheme.
        /// </summary>
        public static string GenerateActivationKey(string machineCode, int days = 30)
        {
            // Trimming and upper-casing make the key independent of how the machine code was
            // typed.
            string normalized = machineCode.Trim().ToUpperInvariant();
            // Tier selection: days of 900 or more give "ACTLT", exactly 365 gives "ACT36", and
            // every other value, including 0, 100 or 366, gives "ACT30". ValidateKey relies on 30,
            // 365 and 999 mapping to the three different prefixes.
            string prefix = days >= 900 ? "ACTLT" : (days == 365 ? "ACT36" : "ACT30");
            // The prefix is part of the HMAC input, so the same machine code produces a different
            // hex core for each tier.
            string payload = normalized + ":" + prefix;
            using (var hmac = new HMACSHA256(MasterSecretKey))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                string hex = Convert.ToHexString(hash);
                string core = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                // The result is the tier prefix plus four groups of four hex characters, for
                // example "ACT36-9F0C-11AB-7E22-C4D0".
                return $"{prefix}-{core}";
            }
        }

        /// <summary>
        /// Regenerates each valid key for machineCode and compares, in the order 30-day, 365-day,
        /// lifetime, then legacy. The first match sets daysGranted. A null machineCode throws from
        /// Trim inside GenerateActivationKey.
        /// </summary>
        public static bool ValidateKey(string machineCode, string enteredKey, out int daysGranted)
        {
            daysGranted = 0;
            // A null, empty or blank key returns false with daysGranted 0, before any HMAC work.
            if (string.IsNullOrWhiteSpace(enteredKey)) return false;

            // The comparisons below are also case-insensitive, so the upper-casing matters only
            // for consistency of the normalized value.
            string normalized = enteredKey.Trim().ToUpperInvariant();

            // Check 30-Day codes
            string key30 = GenerateActivationKey(machineCode, 30);
            if (string.Equals(key30, normalized, StringComparison.OrdinalIgnoreCase))
            {
                daysGranted = 30;
                return true;
            }

            // Check 365-Day codes
            string key365 = GenerateActivationKey(machineCode, 365);
            if (string.Equals(key365, normalized, StringComparison.OrdinalIgnoreCase))
            {
                daysGranted = 365;
                return true;
            }

            // Check Lifetime codes (ACTLT prefix)
            string keyLifetime = GenerateActivationKey(machineCode, 999);
            if (string.Equals(keyLifetime, normalized, StringComparison.OrdinalIgnoreCase))
            {
                // Activate adds these days to the current time, so a lifetime key stores an expiry
                // 999 days ahead rather than "LIFETIME".
                daysGranted = 999;
                return true;
            }

            // Fallback legacy code check
            using (var hmac = new HMACSHA256(MasterSecretKey))
            {
                // The legacy form is the HMAC of the machine code alone, with no tier suffix, and
                // is written with an "ACT-" prefix. A match grants 30 days.
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(machineCode.Trim().ToUpperInvariant()));
                string hex = Convert.ToHexString(hash);
                string fallbackKey = $"ACT-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
                if (string.Equals(fallbackKey, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    daysGranted = 30;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Precedence is online answer, then license file, then trial file, then Unlicensed. Each
        /// call recomputes the machine code, may block for up to the 5-second HTTP timeout, and may
        /// rewrite trial.dat through UpdateTrialLastSeen.
        /// </summary>
        public static LicenseInfo GetLicenseInfo()
        {
            string machineCode = GetMachineCode();

            // 0. Try online activation first (SaaS source of truth)
            if (TryGetOnlineLicenseInfo(machineCode, out LicenseInfo onlineInfo))
                return onlineInfo;

            // 1. Check existing valid license
            if (File.Exists(LicenseFilePath))
            {
                // Any read, JSON or parse error is swallowed and control falls through to the
                // trial check.
                try
                {
                    string json = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
                    var record = System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(json);
                    // A license file whose stored machine code differs from this PC's code is
                    // ignored, so a copied file does not carry over.
                    if (record != null && string.Equals(record.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
                    {
                        // The record is accepted when its key validates for the stored machine
                        // code or when it starts with "TD-". The granted days are discarded, so
                        // the remaining time comes from ExpiresAt and not from the key's tier.
                        if (ValidateKey(record.MachineCode, record.Key, out _) || record.Key.StartsWith("TD-", StringComparison.OrdinalIgnoreCase))
                        {
                            // Check if it's lifetime (no expiration) or a dated subscription
                            if (string.IsNullOrWhiteSpace(record.ExpiresAt) || record.ExpiresAt.Equals("LIFETIME", StringComparison.OrdinalIgnoreCase))
                            {
                                // A blank ExpiresAt or the literal "LIFETIME" is treated as a
                                // lifetime license with 999 days.
                                return new LicenseInfo
                                {
                                    Status = LicenseStatus.ActiveSubscription,
                                    DaysRemaining = 999,
                                    MachineCode = machineCode,
                                    Message = "సబ్‌స్క్రిప్షన్ యాక్టివ్‌గా ఉంది (పూర్తి యాక్సెస్)"
                                };
                            }

                            // Uses the current culture with no style flags, unlike the trial
                            // checks. If parsing fails, nothing is returned here and the trial
                            // check runs next.
                            if (DateTime.TryParse(record.ExpiresAt, out DateTime exp))
                            {
                                TimeSpan diff = exp - DateTime.UtcNow;
                                // Math.Ceiling counts partial days as whole ones. For example, 0.2
                                // days left gives 1, and 0.5 days past the expiry gives 0, which
                                // is treated as expired.
                                int remainingDays = (int)Math.Ceiling(diff.TotalDays);
                                if (remainingDays > 0)
                                {
                                    return new LicenseInfo
                                    {
                                        Status = LicenseStatus.ActiveSubscription,
                                        DaysRemaining = remainingDays,
                                        MachineCode = machineCode,
                                        Message = $"సబ్‌స్క్రిప్షన్ యాక్టివ్‌గా ఉంది (ఇంకా {remainingDays} రోజులు మిగిలి ఉన్నాయి)"
                                    };
                                }
                                else
                                {
                                    return new LicenseInfo
                                    {
                                        Status = LicenseStatus.SubscriptionExpired,
                                        DaysRemaining = 0,
                                        MachineCode = machineCode,
                                        Message = "మీ నెలవారీ సబ్‌స్క్రిప్షన్ గడువు ముగిసింది. దయచేసి ₹99 తో రెన్యూ చేసుకోండి."
                                    };
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 2. Check 7-day Embedded Anti-tamper Trial
            var trialRecord = ReadTrialRecord(machineCode);
            // ReadTrialRecord returns null for a missing file, another machine's file or a bad
            // signature, and all of these end as Unlicensed.
            if (trialRecord != null)
            {
                // Start and expiry already parsed inside ReadTrialRecord, but LastSeen is not
                // covered by the signature and is checked only here. A failure of either parse
                // leaves the trial ignored.
                if (!DateTime.TryParse(trialRecord.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime expiryDate) ||
                    !DateTime.TryParse(trialRecord.LastSeen, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime lastSeen))
                {
                    // Cannot parse trial dates safely, treat as unlicensed
                }
                else
                {
                    // Anti-Tamper Check: If the computer current clock time is MORE than 2 hours BEHIND lastSeen,
                    // the OS clock has been set backwards.
                    if (DateTime.UtcNow < lastSeen.AddHours(-2))
                    {
                        // Returned before UpdateTrialLastSeen, so the stored LastSeen is not
                        // pulled back. For example, with LastSeen 12:00 UTC, a clock at 09:59 is
                        // blocked and a clock at 10:30 passes.
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.TrialExpired,
                            DaysRemaining = 0,
                            MachineCode = machineCode,
                            Message = "సిస్టమ్ తేదీ మార్చబడింది. దయచేసి సరైన తేదీ సెట్ చేసి లేదా లైసెన్స్ కీతో యాక్టివేట్ చేయండి."
                        };
                    }

                    // Track last seen time updates
                    UpdateTrialLastSeen(machineCode, trialRecord);

                    // Computed after LastSeen has been written, and it compares against the signed
                    // expiry, so editing LastSeen cannot extend the trial.
                    TimeSpan diff = expiryDate - DateTime.UtcNow;
                    // For example, 6.1 days left gives 7, and any time past the expiry gives 0 or
                    // less.
                    int remainingDays = (int)Math.Ceiling(diff.TotalDays);

                    if (remainingDays > 0)
                    {
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.ActiveTrial,
                            DaysRemaining = remainingDays,
                            MachineCode = machineCode,
                            Message = $"ఉచిత ట్రయల్ యాక్టివ్‌గా ఉంది (ఇంకా {remainingDays} రోజులు ఉచితం)"
                        };
                    }
                    else
                    {
                        return new LicenseInfo
                        {
                            Status = LicenseStatus.TrialExpired,
                            DaysRemaining = 0,
                            MachineCode = machineCode,
                            Message = "మీ 7 రోజుల ఉచిత ట్రయల్ ముగిసింది. నెలకు కేవలం ₹99 తో కొనసాగించండి."
                        };
                    }
                }
            }

            // 3. Unlicensed virgin state
            return new LicenseInfo
            {
                Status = LicenseStatus.Unlicensed,
                DaysRemaining = 0,
                MachineCode = machineCode,
                Message = "లైసెన్స్ అవసరం. నెలకు ₹99."
            };
        }

        /// <summary>
        /// Runs the full GetLicenseInfo, including the HTTP attempt and a possible trial-file
        /// write.
        /// </summary>
        public static bool IsUsable()
        {
            var info = GetLicenseInfo();
            return info.Status == LicenseStatus.Licensed || info.Status == LicenseStatus.ActiveTrial || info.Status == LicenseStatus.ActiveSubscription;
        }

        /// <summary>
        /// Reads cached license.lic + trial.dat only (no HTTP), for a fast local usability check.
        /// </summary>
        public static bool IsUsableLocalFast()
        {
            // Every exception, including a file read or JSON error, ends in false.
            try
            {
                string machineCode = GetMachineCode();

                // Same acceptance rules as GetLicenseInfo's license-file branch. The only
                // difference is that expiry is tested as exp > now instead of counting ceiling
                // days.
                if (File.Exists(LicenseFilePath))
                {
                    string json = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
                    var record = System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(json);
                    if (record != null && string.Equals(record.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
                    {
                        if (ValidateKey(record.MachineCode, record.Key, out _) ||
                            record.Key.StartsWith("TD-", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.IsNullOrWhiteSpace(record.ExpiresAt) ||
                                record.ExpiresAt.Equals("LIFETIME", StringComparison.OrdinalIgnoreCase))
                                return true;

                            if (DateTime.TryParse(record.ExpiresAt, out DateTime exp) && exp > DateTime.UtcNow)
                                return true;
                        }
                    }
                }

                // Needs a trial record with a valid signature and a future expiry. There is no
                // LastSeen clock check here, and LastSeen is not updated.
                var trial = ReadTrialRecord(machineCode);
                if (trial != null &&
                    DateTime.TryParse(trial.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime trialExp) &&
                    trialExp > DateTime.UtcNow)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// When the online attempt fails, its message is always replaced by one from the offline
        /// branch below.
        /// </summary>
        public static bool Activate(string enteredKey, out string message)
        {
            string machineCode = GetMachineCode();

            // Try online activation first
            if (TryActivateOnline(machineCode, enteredKey, out message))
                return true;

            // Validate is its authentic key for this machine
            if (ValidateKey(machineCode, enteredKey, out int grantedDays))
            {
                try
                {
                    // The expiry is the current UTC time plus the days from ValidateKey: 30, 365
                    // or 999.
                    DateTime expires = DateTime.UtcNow.AddDays(grantedDays);
                    var newRecord = new LicenseRecord
                    {
                        MachineCode = machineCode,
                        Key = enteredKey.Trim().ToUpperInvariant(),
                        ActivatedAt = DateTime.UtcNow.ToString("O"),
                        ExpiresAt = expires.ToString("O")
                    };

                    // CreateDirectory does nothing if the folder already exists. The write below
                    // replaces any existing license.lic.
                    Directory.CreateDirectory(AppDataFolder);
                    string json = System.Text.Json.JsonSerializer.Serialize(newRecord, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(LicenseFilePath, json, Encoding.UTF8);
                    
                    message = $"యాక్టివేషన్ విజయవంతమైంది! ({grantedDays} రోజులు చెల్లుబాటు అవుతుంది)";
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed write returns false even though the key itself was valid.
                    message = "లైసెన్స్ ఫైల్ రాయడం వీలుకాలేదు: " + ex.Message;
                    return false;
                }
            }
            else
            {
                // Reached for a blank key as well as for a key that does not match this machine
                // code.
                message = "చెల్లని యాక్టివేషన్ కీ! ఈ కంప్యూటర్ మెషిన్ కోడ్‌కు ఈ కీ మ్యాచ్ కాలేదు.";
                return false;
            }
        }

        /// <summary>
        /// The machine code is escaped as the hwid value. An email is trimmed, escaped and appended
        /// only when it is not blank, and "#pricing" is added as the fragment.
        /// </summary>
        public static string GetPaymentUrl(string email = "")
        {
            string machineCode = GetMachineCode();
            string query = $"hwid={Uri.EscapeDataString(machineCode)}";
            if (!string.IsNullOrWhiteSpace(email))
                query += $"&email={Uri.EscapeDataString(email.Trim())}";
            return $"{ApiBaseUrl}/?{query}#pricing";
        }

        /// <summary>
        /// Returns true only for the server statuses "licensed" with valid true, "trial" and
        /// "unregistered". Any other status, a non-success HTTP code (GetStringAsync throws), a
        /// timeout or malformed JSON returns false, so the caller uses local files.
        /// </summary>
        private static bool TryGetOnlineLicenseInfo(string machineCode, out LicenseInfo info)
        {
            info = new LicenseInfo();
            try
            {
                // A new client is created per call, and the request blocks the calling thread for
                // up to 5 seconds.
                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                string json = client.GetStringAsync($"{ApiBaseUrl}/api/license/verify?hwid={Uri.EscapeDataString(machineCode)}").GetAwaiter().GetResult();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                string status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                // A "valid" property that is not a JSON boolean throws, is caught, and leads to
                // false.
                bool valid = root.TryGetProperty("valid", out var v) && v.GetBoolean();

                if (status == "licensed" && valid)
                {
                    // With no expires_at, the license is assumed to run 30 days from now.
                    int daysLeft = 30;
                    DateTime expiresAt = DateTime.UtcNow.AddDays(30);
                    if (root.TryGetProperty("expires_at", out var exp))
                    {
                        expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(exp.GetInt64()).UtcDateTime;
                        // expires_at is in Unix milliseconds. The Max keeps at least 1 day, so
                        // even a past server expiry reports 1 day. For example, 2.3 days ahead
                        // gives 3.
                        daysLeft = Math.Max(1, (int)Math.Ceiling((expiresAt - DateTime.UtcNow).TotalDays));
                    }
                    // A failed cache write is ignored, and the online result is still returned.
                    try
                    {
                        string key = root.TryGetProperty("license_key", out var lk) ? lk.GetString() ?? "" : "";
                        // A blank server key is replaced by a locally generated one. Since
                        // GenerateActivationKey maps any day count to one of the three tiers, that
                        // key always passes ValidateKey when the license file is read offline
                        // later.
                        if (string.IsNullOrWhiteSpace(key))
                            key = GenerateActivationKey(machineCode, daysLeft);
                        var newRecord = new LicenseRecord
                        {
                            MachineCode = machineCode,
                            Key = key,
                            ActivatedAt = DateTime.UtcNow.ToString("O"),
                            ExpiresAt = expiresAt.ToString("O"),
                        };
                        Directory.CreateDirectory(AppDataFolder);
                        string lsJson = System.Text.Json.JsonSerializer.Serialize(newRecord, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(LicenseFilePath, lsJson, Encoding.UTF8);
                    }
                    catch { }

                    info = new LicenseInfo
                    {
                        Status = LicenseStatus.ActiveSubscription,
                        DaysRemaining = daysLeft,
                        MachineCode = machineCode,
                        Message = $"సబ్‌స్క్రిప్షన్ యాక్టివ్‌గా ఉంది (ఇంకా {daysLeft} రోజులు మిగిలి ఉన్నాయి)",
                    };
                    return true;
                }

                if (status == "trial")
                {
                    // A missing days_left gives 0. This branch does not touch any local file.
                    int daysLeft = root.TryGetProperty("days_left", out var d) ? d.GetInt32() : 0;
                    info = new LicenseInfo
                    {
                        Status = valid ? LicenseStatus.ActiveTrial : LicenseStatus.TrialExpired,
                        DaysRemaining = daysLeft,
                        MachineCode = machineCode,
                        Message = valid ? $"Free trial active ({daysLeft} days remaining)" : "Your 7-day free trial has expired. Please pay and activate.",
                    };
                    return true;
                }

                if (status == "unregistered")
                {
                    // Fall back to local trial tracking
                    var localTrial = ReadTrialRecord(machineCode);
                    // Only a trial with a valid signature and a future expiry counts here.
                    // LastSeen is neither checked nor updated.
                    if (localTrial != null && DateTime.TryParse(localTrial.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime localExpiry) && localExpiry > DateTime.UtcNow)
                    {
                        int days = Math.Max(1, (int)Math.Ceiling((localExpiry - DateTime.UtcNow).TotalDays));
                        info = new LicenseInfo { Status = LicenseStatus.ActiveTrial, DaysRemaining = days, MachineCode = machineCode, Message = $"Free trial active ({days} days remaining)" };
                    }
                    else
                    {
                        // No trial started yet
                        info = new LicenseInfo { Status = LicenseStatus.Unlicensed, DaysRemaining = 7, MachineCode = machineCode, Message = "7-Day Free Trial available" };
                    }
                    // Returning true stops GetLicenseInfo from reading license.lic for an
                    // "unregistered" answer.
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Posts a JSON body with the normalized key and machine code, and waits up to 8 seconds.
        /// </summary>
        private static bool TryActivateOnline(string machineCode, string enteredKey, out string message)
        {
            message = "";
            try
            {
                var payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    key = enteredKey.Trim().ToUpperInvariant(),
                    device_fingerprint = machineCode
                });

                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                using var content = new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json");
                using var response = client.PostAsync($"{ApiBaseUrl}/api/license/activate", content).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // On a non-success status, an "error" string from the response body becomes the
                // message. A missing field or unparsable body gives "Activation failed".
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        using var errDoc = System.Text.Json.JsonDocument.Parse(body);
                        message = errDoc.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "Activation failed" : "Activation failed";
                    }
                    catch { message = "Activation failed"; }
                    return false;
                }

                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                // With no expires_at in a success response, the expiry defaults to 30 days from
                // now.
                long expMs = root.TryGetProperty("expires_at", out var exp) ? exp.GetInt64() : DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
                DateTime expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expMs).UtcDateTime;

                var newRecord = new LicenseRecord
                {
                    MachineCode = machineCode,
                    Key = enteredKey.Trim().ToUpperInvariant(),
                    ActivatedAt = DateTime.UtcNow.ToString("O"),
                    ExpiresAt = expiresAt.ToString("O")
                };
                Directory.CreateDirectory(AppDataFolder);
                string json = System.Text.Json.JsonSerializer.Serialize(newRecord, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(LicenseFilePath, json, Encoding.UTF8);

                message = "Activation successful. License is now locked to this PC.";
                return true;
            }
            catch
            {
                // This also catches JSON parse errors and local file-write failures after a
                // successful response, and all of them are reported with the same
                // unreachable-server message.
                message = "Online activation server is not reachable. Please check internet and try again.";
                return false;
            }
        }

        /// <summary>
        /// Writes a fresh 7-day trial whether or not trial.dat already exists, replacing any
        /// earlier file.
        /// </summary>
        public static bool StartTrial(out string message)
        {
            message = "";
            string machineCode = GetMachineCode();
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                DateTime start = DateTime.UtcNow;
                DateTime expiry = start.AddDays(7); // 7 days only

                // The signature covers the machine code, start and expiry only. LastSeen is left
                // out so UpdateTrialLastSeen can rewrite it without re-signing.
                string signature = ComputeTrialSignature(machineCode, start, expiry);
                var record = new TrialRecord
                {
                    MachineCode = machineCode,
                    StartedAt = start.ToString("O"),
                    ExpiresAt = expiry.ToString("O"),
                    LastSeen = start.ToString("O"),
                    Signature = signature
                };

                string json = System.Text.Json.JsonSerializer.Serialize(record, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(TrialFilePath, json, Encoding.UTF8);
                
                message = "7-day free trial activated successfully!";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Starts a trial only when trial.dat is absent, so an existing file is kept as it is
        /// whether or not it is valid. StartTrial's message and any failure are discarded.
        /// </summary>
        private static void EnsureTrialInitialized(string machineCode)
        {
            try
            {
                if (!File.Exists(TrialFilePath))
                {
                    StartTrial(out _);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a missing file, unreadable JSON, another machine's code, unparsable
        /// start or expiry, or a signature mismatch. Only a fully checked record is returned.
        /// </summary>
        private static TrialRecord? ReadTrialRecord(string machineCode)
        {
            try
            {
                if (!File.Exists(TrialFilePath)) return null;
                string json = File.ReadAllText(TrialFilePath, Encoding.UTF8);
                var record = System.Text.Json.JsonSerializer.Deserialize<TrialRecord>(json);
                if (record == null) return null;

                // Validate machine code binding
                if (!string.Equals(record.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase)) return null;

                // Validate cryptographic HMAC signature to check for tampering
                if (DateTime.TryParse(record.StartedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime start) &&
                    DateTime.TryParse(record.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime expiry))
                {
                    // The dates are parsed back from the file and re-formatted to whole seconds
                    // inside ComputeTrialSignature. That is why sub-second digits in the stored
                    // "O" strings do not affect the match.
                    string expectedSig = ComputeTrialSignature(machineCode, start, expiry);
                    if (string.Equals(expectedSig, record.Signature, StringComparison.OrdinalIgnoreCase))
                    {
                        return record;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Changes the caller's record in place and rewrites the whole file. The signature stays
        /// valid because LastSeen is not part of it, and write errors are ignored.
        /// </summary>
        private static void UpdateTrialLastSeen(string machineCode, TrialRecord record)
        {
            try
            {
                record.LastSeen = DateTime.UtcNow.ToString("O");
                string json = System.Text.Json.JsonSerializer.Serialize(record, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(TrialFilePath, json, Encoding.UTF8);
            }
            catch { }
        }

        private static string ComputeTrialSignature(string machineCode, DateTime start, DateTime expiry)
        {
            // Both dates are formatted in UTC to the second. StartTrial passes UTC values and
            // ReadTrialRecord parses with AdjustToUniversal, so both sides produce the same text.
            string startStr = start.ToUniversalTime().ToString("yyyyMMddHHmmss");
            string expiryStr = expiry.ToUniversalTime().ToString("yyyyMMddHHmmss");
            string payload = $"{machineCode}|{startStr}|{expiryStr}|TRIAL_SECURITY_VAULT";

            using (var hmac = new HMACSHA256(MasterSecretKey))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                // Returns 64 uppercase hex characters. ReadTrialRecord compares them
                // case-insensitively.
                return Convert.ToHexString(hash);
            }
        }

        // Helper records for JSON deserialization
        private sealed class LicenseRecord
        {
            /// <summary>
            /// Defaults of "" mean a property missing from the JSON reads as an empty string rather
            /// than null.
            /// </summary>
            public string MachineCode { get; set; } = "";
            public string Key { get; set; } = "";
            public string ActivatedAt { get; set; } = "";
            /// <summary>
            /// An empty value, including one from a file with no such property, is read by
            /// GetLicenseInfo and IsUsableLocalFast as a lifetime license.
            /// </summary>
            public string ExpiresAt { get; set; } = "";
        }

        private sealed class TrialRecord
        {
            public string MachineCode { get; set; } = "";
            public string StartedAt { get; set; } = "";
            public string ExpiresAt { get; set; } = "";
            /// <summary>
            /// Not signed, so it can be rewritten freely. Only GetLicenseInfo reads it, for the
            /// clock-back check.
            /// </summary>
            public string LastSeen { get; set; } = "";
            /// <summary>
            /// Hex HMAC written by StartTrial, and checked against the machine code, StartedAt and
            /// ExpiresAt.
            /// </summary>
            public string Signature { get; set; } = "";
        }
    }
}
