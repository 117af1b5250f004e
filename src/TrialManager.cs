/*
 * Decides whether the add-in may run, either through a hardware-bound license or a 245-hour trial.
 * License and trial records are '|'-joined strings that are AES-encrypted with a key and IV
 * derived from a machine fingerprint and stored under a current-user registry key. Copies of the
 * license and the install date are also kept as plain-text files. IsLicensed gates every trial
 * check. The trial is measured two ways: IsTrialValid and GetRemainingTrialTime use wall-clock
 * time since the install date, while UpdateTrialUsage adds up the hours between its own calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;

public static class TrialManager
{
    private const string RegistryPath = @"Software\ALVOVIO\OutlookProtection";
    /// <summary>
    /// Trial length in hours; 245 hours is ten days and five hours.
    /// </summary>
    private const int TrialHours = 245;
    private const string TrialDataKey = "TrialData";
    private const string LicenseDataKey = "LicenseData";
    private const string ApiUrl = "https://www.activation.example/api/activate.php";
    private const string InstallDateKey = "InstallDate";
    /// <summary>
    /// Filled only by InitializeLicenseStatus, so both fields stay false until it has been called
    /// once.
    /// </summary>
    public static bool CachedLicenseStatus = false;
    public static bool LicenseChecked = false;
    public static void InitializeLicenseStatus()
    {
        CachedLicenseStatus = IsLicensed();
        LicenseChecked = true;
    }
    #region Encryption Functions

    /// <summary>
    /// Returns the SHA-256 of the fingerprint, so a 32-byte value that changes whenever the
    /// fingerprint does.
    /// </summary>
    private static byte[] GetEncryptionKey()
    {
        string fingerprint = GetHardwareFingerprint();
        using (SHA256 sha256 = SHA256.Create())
        {
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprint));
        }
    }
        /// <summary>
        /// Joins machine name, OS version and processor count with underscores. Any '|' in the OS
        /// string becomes '_' so the value can sit as one field in the '|'-separated records. If
        /// any call throws, a fixed string is used instead.
        /// </summary>
        private static string GetHardwareFingerprint()
    {
        try
        {
            // Collect stable unique identifiers
            string machineName = Environment.MachineName ?? "unknown";
            string osVersion = Environment.OSVersion.VersionString.Replace("|", "_");
            string processorCount = Environment.ProcessorCount.ToString();

            return $"{machineName}_{osVersion}_{processorCount}";
        }
        catch (Exception ex)
        {
            return "fallback_machine";
        }
    }
    /// <summary>
    /// Returns null for null or empty input. Otherwise returns Base64 ciphertext that only Decrypt
    /// on a machine with the same fingerprint can reverse.
    /// </summary>
    private static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return null;

        byte[] key = GetEncryptionKey();
        using (Aes aes = Aes.Create())
        {
            // Key derivation function with salt
            byte[] finalKey, finalIV;
            DeriveKeyAndIV(out finalKey, out finalIV);

            aes.Key = finalKey;
            aes.IV = finalIV;

            using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
            using (var ms = new System.IO.MemoryStream())
            {
                // The inner usings must close before ms.ToArray runs. Disposing the writer and
                // CryptoStream flushes the last padded block, and without that the output would be
                // truncated.
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (var sw = new System.IO.StreamWriter(cs))
                {
                    sw.Write(plainText);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }

    /// <summary>
    /// Runs PBKDF2 over the fingerprint with a fixed salt and 10000 iterations. The first 32 bytes
    /// become the key and the next 16 the IV. The same fingerprint always gives the same pair,
    /// which is how Decrypt reproduces what Encrypt used.
    /// </summary>
    private static void DeriveKeyAndIV(out byte[] key, out byte[] iv)
    {
        string fingerprint = GetHardwareFingerprint();
        byte[] salt = Encoding.UTF8.GetBytes("OP_SALT_V1"); // Static salt

        using (var deriveBytes = new Rfc2898DeriveBytes(fingerprint, salt, 10000))
        {
            key = deriveBytes.GetBytes(32); // AES-256 key
            iv = deriveBytes.GetBytes(16);  // 128-bit IV
        }
    }

    /// <summary>
    /// Returns null for empty input and, through the catch, for bad Base64 or a padding failure.
    /// That failure happens when the fingerprint changed since the value was written.
    /// </summary>
    private static string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return null;
        byte[] key, iv;
        DeriveKeyAndIV(out key, out iv);

        try {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(cipherText)))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new System.IO.StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
        catch { return null; } // Invalid ciphertext/key mismatch
    }

    #endregion
        /// <summary>
        /// Yields null when the subkey or value is missing or the stored text can't be decrypted,
        /// so callers can't tell these cases apart.
        /// </summary>
        private static string ReadEncryptedData(string keyName)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                if (key == null) return null;

                object rawValue = key.GetValue(keyName);
                if (rawValue == null) return null;

                return Decrypt(rawValue.ToString());
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes to the license value only when no non-empty license text decrypts from it. Every
    /// other key name is always overwritten.
    /// </summary>
    private static void WriteEncryptedData(string keyName, string plainText)
    {
        // Check if this is a license key already
        if (keyName == LicenseDataKey)
        {
            // Check if we have an existing license
            string existing = ReadEncryptedData(LicenseDataKey);
            if (!string.IsNullOrEmpty(existing) && existing.Split('|').Length >= 3)
            {
                // Don't overwrite existing license
                return;
            }
        }

        // Special check for license entries
        if (keyName == LicenseDataKey)
        {
            // Prevent overwriting existing license
            string existing = ReadEncryptedData(LicenseDataKey);
            if (!string.IsNullOrEmpty(existing))
            {
                var parts = existing.Split('|');
                return; // Prevent overwrite
            }
        }

        // CreateSubKey opens the key if it exists and creates it otherwise.
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue(keyName, Encrypt(plainText));
        }
    }

    /// <summary>
    /// Takes the registry record first. If that record is missing or doesn't split into exactly
    /// three fields (key|date|fingerprint), it reads license.dat as plain text instead. The license
    /// passes when the key checksum holds and the third field equals the current fingerprint.
    /// </summary>
    public static bool IsLicensed()
    {
        // Check registry first
        string licenseData = ReadEncryptedData(LicenseDataKey);
        
        // Check file-based backup if registry fails
        if (string.IsNullOrEmpty(licenseData) || licenseData.Split('|').Length != 3)
        {
            string licenseFilePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OutlookProtection", "license.dat");
            if (System.IO.File.Exists(licenseFilePath))
            {
                licenseData = System.IO.File.ReadAllText(licenseFilePath);
            }
        }
        
        if (string.IsNullOrEmpty(licenseData)) return false;

        var components = licenseData.Split('|');
        if (components.Length != 3) return false;

        string key = components[0];
        string storedHardwareHash = components[2];

        // Verify against current fingerprint
        string currentHardwareHash = GetHardwareFingerprint();
        
        if (!ValidateKeyFormat(key))
        {
            return false;
        }
        
        return storedHardwareHash == currentHardwareHash;

    }

    /// <summary>
    /// A key looks like OP-&lt;body&gt;-&lt;checksum&gt; and needs at least three dash-separated
    /// parts. For "OP-AB-CD-X", parts 1 to 2 are rejoined as "AB-CD", and X must equal
    /// ComputeChecksum("AB-CD").
    /// </summary>
    private static bool ValidateKeyFormat(string key)
    {
        if (string.IsNullOrEmpty(key) || !key.StartsWith("OP-"))
            return false;

        var parts = key.Split('-');
        if (parts.Length < 3 || !parts[0].Equals("OP"))
            return false;

        // Last part is checksum
        string checksum = parts[parts.Length - 1];
        string expectedChecksum = ComputeChecksum(String.Join("-", parts, 1, parts.Length - 2));

        return checksum == expectedChecksum;
    }

    /// <summary>
    /// BitConverter gives uppercase hex pairs joined by dashes. With the dashes removed, the first
    /// 8 characters cover the first 4 hash bytes.
    /// </summary>
    private static string ComputeChecksum(string input)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            return BitConverter.ToString(
                sha256.ComputeHash(Encoding.UTF8.GetBytes(input))
            ).Replace("-", "").Substring(0, 8).ToUpper();
        }
    }

    /// <summary>
    /// key must not be null, because Trim runs before the try. The key is checked locally, then
    /// sent to the server with the fingerprint, machine name and a UTC round-trip date. Anything
    /// stored afterwards is written only once the server answers with status "success".
    /// </summary>
    public static async Task<bool> ActivateLicense(string key)
    {
        key = key.Trim();
        if (!ValidateKeyFormat(key)) return false;

        string hardwareHash = GetHardwareFingerprint();
        string activationDate = DateTime.UtcNow.ToString("o");

        // Prepare the activation data structure
        var activationData = new
        {
            key = key,
            hwid = hardwareHash,
            pc = Environment.MachineName,
            date = activationDate
        };

        // Send to server
        try
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30); // Add timeout
                // This sets the protocol process-wide, not just for this client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var json = JsonConvert.SerializeObject(activationData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                const string ApiUrl = "https://activation.example/api/activations.php";
                var response = await client.PostAsync(ApiUrl, content);
                var result = await response.Content.ReadAsStringAsync();

                // A non-success HTTP status returns false without telling the user, unlike the two
                // failure paths below.
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                dynamic serverResponse = JsonConvert.DeserializeObject(result);
                if (serverResponse?.status == null || serverResponse.status != "success")
                {
                    MessageBox.Show(
                        serverResponse?.message?.ToString() ?? "Server rejected activation",
                        "Activation Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to connect to activation server.\nPlease check your internet connection.",
                "Connection Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return false;
        }

        // Store license with hardware binding
        string plainText = $"{key}|{activationDate}|{hardwareHash}";
        // The registry write is skipped if a license is already stored, but the file below is
        // written every time.
        WriteEncryptedData(LicenseDataKey, plainText);

        // Save to file backup
        string licensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OutlookProtection", "license.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
        File.WriteAllText(licensePath, plainText);

        return true;
    }

    /// <summary>
    /// Prefers the registry install date. If that date is missing or unparseable, it falls back to
    /// the marker file and copies that date back into the registry. It returns DateTime.MinValue
    /// when neither source gives a date.
    /// </summary>
    private static DateTime GetInstallDate()
    {
        // Check both registry and secondary marker
        string registryValue = ReadEncryptedData(InstallDateKey);
        
        if (DateTime.TryParse(registryValue, null, DateTimeStyles.RoundtripKind, out DateTime registryDate))
        {
            return registryDate;
        }

        // Check secondary marker file
        if (File.Exists(SecondaryMarkerPath))
        {
            string markerContent = File.ReadAllText(SecondaryMarkerPath);
            if (DateTime.TryParse(markerContent, null, DateTimeStyles.RoundtripKind, out DateTime markerDate))
            {
                // Restore registry if marker exists but registry doesn't
                WriteEncryptedData(InstallDateKey, markerDate.ToString("O"));
                return markerDate;
            }
        }

        return DateTime.MinValue;
    }

    // SHA-256 hashing
    private static string ComputeHash(string input)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = sha256.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    // Encrypted trial data handling 
    private static (DateTime installDate, DateTime lastCheck, double elapsedHours) GetTrialState()
    {
        string data = ReadEncryptedData(TrialDataKey);
        
        if (string.IsNullOrEmpty(data))
        {
            return (DateTime.MinValue, DateTime.MinValue, 0);
        }

        var components = data.Split('|');
        if (components.Length != 4)
        {
            return (DateTime.MinValue, DateTime.MinValue, 0);
        }

        string storedHardwareHash = components[3];
        string currentHardwareHash = GetHardwareFingerprint();

        // Hardware changed - treat as new trial
        if (storedHardwareHash != currentHardwareHash)
        {
            return (DateTime.MinValue, DateTime.MinValue, 0);
        }

        DateTime installDate = DateTime.TryParse(components[0], out DateTime install) ? install : DateTime.MinValue;
        DateTime lastCheck = DateTime.TryParse(components[1], out DateTime last) ? last : DateTime.MinValue;
        double elapsedHours = double.TryParse(components[2], out double elapsed) ? elapsed : 0;

        return (installDate, lastCheck, elapsedHours);
    }

    /// <summary>
    /// Always rewrites the four-field trial record. The install date is written to the registry and
    /// marker file only when GetInstallDate finds none, and the cached validity is cleared at the
    /// same time.
    /// </summary>
    private static void UpdateTrialState(DateTime installDate, DateTime lastCheck, double elapsedHours)
    {
        string hardwareHash = GetHardwareFingerprint();
        string data = $"{installDate.ToString("o")}|{lastCheck.ToString("o")}|{elapsedHours.ToString()}|{hardwareHash}";
        WriteEncryptedData(TrialDataKey, data);

        // Update secondary marker
        if (GetInstallDate() == DateTime.MinValue)
        {
            WriteEncryptedData(InstallDateKey, installDate.ToString("O"));
            _cachedTrialValid = null;
            
            // Update file marker
            Directory.CreateDirectory(Path.GetDirectoryName(SecondaryMarkerPath));
            File.WriteAllText(SecondaryMarkerPath, installDate.ToString("O"));
        }
    }
    /// <summary>
    /// Returns true on the first call that finds no marker file, after stamping the marker with the
    /// current UTC time. Later calls compare wall-clock hours since the install date with
    /// TrialHours, inclusive. For example, 245.0 hours passes and 245.1 fails.
    /// </summary>
    public static bool IsTrialValid()
    {
        if (IsLicensed()) return true;
        
        // Initialize trial if first run
        if (!File.Exists(SecondaryMarkerPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecondaryMarkerPath));
            File.WriteAllText(SecondaryMarkerPath, DateTime.UtcNow.ToString("O"));
            return true;
        }

        DateTime installDate = GetInstallDate();
        if (installDate == DateTime.MinValue)
        {
            return false; // No install date found
        }

        TimeSpan elapsed = DateTime.UtcNow - installDate;
        return elapsed.TotalHours <= TrialHours;
    }
    /// <summary>
    /// Unlike IsTrialValid, this adds up the hours between calls. For example, with lastCheck at
    /// 10:00, now at 13:30 and 100 stored hours, the record becomes 103.5 hours. The result is
    /// valid while the total stays strictly below 245.
    /// </summary>
    public static bool UpdateTrialUsage()
    {
        if (IsLicensed()) return true;

        DateTime currentTime = DateTime.UtcNow;

        var (installDate, lastCheck, elapsedHours) = GetTrialState();

        if (installDate == DateTime.MinValue)
        {
            // First run
            installDate = currentTime;
            lastCheck = currentTime;
            elapsedHours = 0;
            
            UpdateTrialState(installDate, lastCheck, elapsedHours);
            return true;
        }

        // Anti-tampering checks
        if (lastCheck > currentTime)
        {
            // Clock was set back
            return false;
        }

        // Update elapsed time
        TimeSpan timeSinceLastCheck = currentTime - lastCheck;
        if (timeSinceLastCheck.TotalHours > 0)
        {
            elapsedHours += timeSinceLastCheck.TotalHours;
        }

        UpdateTrialState(installDate, currentTime, elapsedHours);
        return elapsedHours < TrialHours;
    }
    /// <summary>
    /// Computed on first use and kept for the process lifetime. Only UpdateTrialState resets it,
    /// when it writes a new install date.
    /// </summary>
    private static bool? _cachedTrialValid = null;
    public static bool IsTrialValidCached()
    {
        if (!_cachedTrialValid.HasValue)
        {
            _cachedTrialValid = IsTrialValid();
        }
        return _cachedTrialValid.Value;
    }

    /// <summary>
    /// Returns the named property of the first result as a string. It returns an empty string when
    /// there are no results, the property is null, or the query throws.
    /// </summary>
    private static string GetWmiValue(string className, string propertyName)
    {
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher($"SELECT {propertyName} FROM {className}"))
            {
                foreach (var item in searcher.Get())
                {
                    return item[propertyName]?.ToString() ?? "";
                }
            }
        }
        catch { /* Ignore errors */ }
        return "";
    }
    /// <summary>
    /// Works from the install date plus TrialHours, not from the accumulated hours. For example,
    /// 30.2 hours left shows "2 days remaining" because it rounds up, 23.9 hours shows "23 hrs
    /// remaining", and under one hour shows "0 hrs remaining".
    /// </summary>
    public static string GetRemainingTrialTime()
    {
        if (IsLicensed()) return "Licensed (Unlimited)";

        DateTime installDate = GetInstallDate();
        if (installDate == DateTime.MinValue)
        {
            return "Expired"; // No install date - invalid trial
        }

        TimeSpan remaining = installDate.AddHours(TrialHours) - DateTime.UtcNow;

        if (remaining <= TimeSpan.Zero)
        {
            return "Expired";
        }

        double totalHours = remaining.TotalHours;

        // If more than a day, show in full days (rounded up)
        if (totalHours >= 24)
        {
            int remainingDays = (int)Math.Ceiling(totalHours / 24);
            return $"{remainingDays} days remaining";
        }

        // For last 24 hours, round down to whole hours only
        int remainingHours = (int)Math.Floor(totalHours);
        return $"{remainingHours} hrs remaining";
    }

    // Secondary location for recovery
    private static readonly string SecondaryMarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ALVOVIO", "op.marker");
}
