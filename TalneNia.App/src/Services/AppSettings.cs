/*
 * Loads and saves the user's settings as indented JSON in a per-user data directory, and seals the
 * token and device key with Windows DPAPI for the current user. Load picks the directory, reads
 * the file or falls back to defaults, and records DataDir, which Save writes into; an instance not
 * created by Load has an empty DataDir. Key, SignedInAs and SignOut each change state and persist
 * it at once through Save.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalneNia.Core;

namespace TalneNia.App.Services
{
    /// <summary>User state under the Windows account (%APPDATA%\TalneNia\App). The token and
    /// the device key are sealed with DPAPI (current user) – an integrity boundary
    /// on the device, the same trust level as a locally held key.</summary>
    public sealed class AppSettings
    {
        public string SiteUrl { get; set; } = "https://portal.example";
        public string DeviceName { get; set; } = Environment.MachineName;
        public long DeviceId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; } = "";
        public string Theme { get; set; } = "system";        // system | light | dark
        public string? TokenSealed { get; set; }
        public string? KeySealed { get; set; }
        public string? SyncFolder { get; set; }
        public long CurrentCompanyId { get; set; }
        public string DriveLetter { get; set; } = "";         // persist the user's choice
        public bool ShowDriveLetter { get; set; } = true;      // show as a Drive in Explorer
        public bool OnboardingDone { get; set; }

        /// <summary>
        /// SignOut clears the token and DeviceId but keeps KeySealed, so this turns false while the
        /// device key survives.
        /// </summary>
        [JsonIgnore] public bool SignedIn => TokenSealed != null && KeySealed != null && DeviceId > 0;
        /// <summary>
        /// Unseals on every read; with TokenSealed null, Convert.FromBase64String throws, so check
        /// SignedIn first.
        /// </summary>
        [JsonIgnore] public string Token => Unseal(TokenSealed);

        [JsonIgnore] public string DefaultFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TalneNia");

        public static string DefaultDir()
        {
            // A non-empty environment variable replaces the AppData location; an empty value
            // counts as unset.
            var env = Environment.GetEnvironmentVariable("WELVALIO_APP_DATA");
            return string.IsNullOrEmpty(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "TalneNia", "App")
                : env;
        }

        [JsonIgnore] public string DataDir { get; private set; } = "";

        public static AppSettings Load()
        {
            var dir = DefaultDir();
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "settings.json");
            try
            {
                // A file holding JSON null deserializes to null, which falls back to defaults.
                var s = File.Exists(file)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? new AppSettings()
                    : new AppSettings();
                // DataDir is excluded from JSON, so it must be set after deserializing.
                s.DataDir = dir;
                return s;
            }
            catch (JsonException)
            {
                // Only malformed JSON is absorbed; I/O errors propagate. The bad file stays until
                // the next Save overwrites it.
                return new AppSettings { DataDir = dir };
            }
        }

        private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            var file = Path.Combine(DataDir, "settings.json");
            var tmp = file + ".tmp";
            // Writing a temp file and moving it over the target means a failed write leaves the
            // previous settings.json whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Pretty));
            File.Move(tmp, file, overwrite: true);
        }

        public DeviceKey Key()
        {
            // The key is stored as Base64 of its private export, then sealed; a new key is saved
            // at once so later calls import the same one.
            if (KeySealed != null) return DeviceKey.Import(Convert.FromBase64String(Unseal(KeySealed)));
            var key = new DeviceKey();              // the key never leaves the device
            KeySealed = Seal(Convert.ToBase64String(key.ExportPrivate()));
            Save();
            return key;
        }

        public void SignedInAs(WebsiteClient site)
        {
            DeviceId = site.DeviceId;
            UserId = site.UserId;
            UserName = site.UserName;
            TokenSealed = Seal(site.Token);
            Save();
        }

        public void SignOut()
        {
            TokenSealed = null;
            DeviceId = 0;
            UserId = 0;
            Save();
        }

        /// <summary>
        /// UTF-8 text is protected with no extra entropy and Base64-encoded; Unseal reverses this
        /// and fails under a different Windows user.
        /// </summary>
        private static string Seal(string text) => Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

        private static string Unseal(string sealedText) => Encoding.UTF8.GetString(
            ProtectedData.Unprotect(Convert.FromBase64String(sealedText), null, DataProtectionScope.CurrentUser));
    }
}
