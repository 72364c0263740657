/*
 * Holds this host's settings and secrets as indented JSON in host.json inside the data folder.
 * Load reads the file or falls back to defaults, records the folder and creates any missing keys;
 * each setter changes a value and saves at once. Secrets are stored only as base64 of DPAPI-sealed
 * bytes for the current Windows user, and the computed properties unseal them on every read.
 * Properties marked JsonIgnore are derived and never written to the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneNia.Host;

/// What the host remembers about itself — on this computer, nowhere else.
public sealed class HostSettings
{
    public const int DefaultPort = 47900;

    /// This device at the company server. The token is sealed to this Windows account
    /// with DPAPI.
    public long DeviceId { get; set; }
    public long UserId { get; set; }
    /// <summary>
    /// Base64 of the DPAPI-sealed token, which Token unseals.
    /// </summary>
    public string? TokenProtected { get; set; }

    public string SiteUrl { get; set; } = "https://company-server.example";
    public string DeviceName { get; set; } = Environment.MachineName;
    public string UserName { get; set; } = "";

    /// The key that signs this device's requests to the company server; public half goes there.
    public string PublicKey { get; set; } = "";
    /// <summary>
    /// Sealed base64 of the PKCS#8 private key that matches PublicKey.
    /// </summary>
    public string? PrivateKeyProtected { get; set; }

    /// A random key for messages, sealed like the others.
    public string? HostKeyProtected { get; set; }

    public string CompanyName { get; set; } = "";
    public long CompanyId { get; set; }

    public int Port { get; set; } = DefaultPort;
    public string PublicAddress { get; set; } = ""; // e.g. 203.0.113.7:47900
    public bool StartWithWindows { get; set; } = true;

    public string CallRoute { get; set; } = "auto";
    public bool UseRelays { get; set; } = true;
    public int TurnPort { get; set; } = 47901;
    public bool UseWatchdog { get; set; } = true;

    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";

    /// The first run ends with a few questions; this keeps them from coming back.
    public bool OnboardingDone { get; set; }

    /// The GIF service key, if this company has its own, sealed to this account.
    public string? GifKeyProtected { get; set; }
    [JsonIgnore] public bool HasGifKey => !string.IsNullOrEmpty(GifKeyProtected);
    /// <summary>
    /// Unsealed on every read, and empty when no key is stored.
    /// </summary>
    [JsonIgnore] public string GifApiKey => HasGifKey ? Unprotect(GifKeyProtected!) : "";

    public void SetGifKey(string key)
    {
        // Blank or whitespace-only input removes the key; otherwise the trimmed key is sealed and
        // saved at once.
        GifKeyProtected = string.IsNullOrWhiteSpace(key) ? null : Protect(key.Trim());
        Save();
    }

    /// <summary>
    /// Not stored in the file; Load sets it to the folder the file was read from.
    /// </summary>
    [JsonIgnore] public string DataDir { get; private set; } = "";
    [JsonIgnore] public string FilePath => Path.Combine(DataDir, "host.json");

    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// Where new attachments and uploads go. Empty means the host's own data folder; a
    /// drive letter or a network path points it elsewhere.
    public string StorageRoot { get; set; } = "";
    /// <summary>
    /// With StorageRoot empty, ChatFolder is DataDir\Files\Chat; with StorageRoot D:\Share, it is
    /// D:\Share\Files\Chat.
    /// </summary>
    [JsonIgnore] public string StorageBase =>
        string.IsNullOrWhiteSpace(StorageRoot) ? DataDir : StorageRoot;
    [JsonIgnore] public string ChatFolder => Path.Combine(StorageBase, "Files", "Chat");
    [JsonIgnore] public string DriveFolder => Path.Combine(StorageBase, "Files", "Drive");

    [JsonIgnore] public bool HasPassword => !string.IsNullOrEmpty(PasswordHash);
    /// <summary>
    /// True only when a sealed token exists and the device id from the server is positive.
    /// </summary>
    [JsonIgnore] public bool SignedIn => !string.IsNullOrEmpty(TokenProtected) && DeviceId > 0;
    /// <summary>
    /// Needs TokenProtected to be set, which SignedIn checks.
    /// </summary>
    [JsonIgnore] public string Token => Unprotect(TokenProtected!);

    /// <summary>
    /// Unseals, then base64-decodes, to the PKCS#8 bytes that NewSigningKey imports.
    /// </summary>
    [JsonIgnore] public byte[] PrivateKeyBytes =>
        System.Convert.FromBase64String(Unprotect(PrivateKeyProtected!));

    [JsonIgnore] public byte[] HostKey => System.Convert.FromBase64String(Unprotect(HostKeyProtected!));

    public static string DefaultDataDir()
    {
        // A non-empty environment variable overrides the per-user application data folder.
        var env = Environment.GetEnvironmentVariable("WELVALIO_DATA");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalneNia", "Host");
    }

    /// <summary>
    /// The folder is created first. A missing file, a file holding JSON null or one that fails to
    /// parse all start from defaults, which EnsureKeys then fills in and saves.
    /// </summary>
    public static HostSettings Load(string? dataDir = null)
    {
        dataDir ??= DefaultDataDir();
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "host.json");
        HostSettings s;
        try
        {
            s = File.Exists(path)
                ? JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (JsonException) { s = new(); }
        s.DataDir = dataDir;
        s.EnsureKeys();
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Pretty));
        // Writes a temporary file and then moves it over host.json, so an interrupted write leaves
        // the previous file whole.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// Creates the signing key pair and the message key, once.
    void EnsureKeys()
    {
        bool changed = false;
        // If either half is missing, a whole new P-256 pair replaces both, so the stored private
        // and public keys stay a pair.
        if (string.IsNullOrEmpty(PrivateKeyProtected) || string.IsNullOrEmpty(PublicKey))
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            PrivateKeyProtected = Protect(Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
            PublicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
            changed = true;
        }
        if (string.IsNullOrEmpty(HostKeyProtected))
        {
            // 32 random bytes, base64-encoded and then sealed; HostKey reverses both steps.
            HostKeyProtected = Protect(Convert.ToBase64String(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>
    /// Returns a new ECDsa that the caller must dispose; the curve comes from the imported PKCS#8
    /// data.
    /// </summary>
    public ECDsa NewSigningKey()
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(PrivateKeyBytes, out _);
        return ecdsa;
    }

    /// <summary>
    /// DPAPI with CurrentUser scope and no extra entropy: only this Windows account on this
    /// computer can unseal the result, and Unprotect throws for anything else.
    /// </summary>
    static string Protect(string text) => Convert.ToBase64String(ProtectedData.Protect(
        Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    static string Unprotect(string sealedText) => Encoding.UTF8.GetString(ProtectedData.Unprotect(
        Convert.FromBase64String(sealedText), null, DataProtectionScope.CurrentUser));

    public void SetToken(string token)
    {
        TokenProtected = Protect(token);
        Save();
    }

    /// <summary>
    /// PBKDF2 with SHA-256, 120,000 iterations and a 32-byte result, returned as base64.
    /// </summary>
    static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            password, salt, iterations: 120_000, HashAlgorithmName.SHA256, 32));

    public void SetPassword(string password)
    {
        // An empty password clears both fields, after which CheckPassword accepts anything.
        if (string.IsNullOrEmpty(password))
        {
            PasswordHash = "";
            PasswordSalt = "";
        }
        else
        {
            // A fresh 16-byte salt each time, so the same password gives a different stored hash.
            var salt = RandomNumberGenerator.GetBytes(16);
            PasswordSalt = Convert.ToBase64String(salt);
            PasswordHash = Hash(password, salt);
        }
        Save();
    }

    public bool CheckPassword(string password)
    {
        // With no stored password, every check passes.
        if (!HasPassword) return true;
        try
        {
            // Compares the recomputed and stored hashes in fixed time. Corrupt base64 in either
            // stored field returns false.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(Hash(password, Convert.FromBase64String(PasswordSalt))),
                Convert.FromBase64String(PasswordHash));
        }
        catch (FormatException) { return false; }
    }
}
