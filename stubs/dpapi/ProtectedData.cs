// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which only works on
// Windows. Compiled into the host only when it is not built on Windows; it seals with a random key
// kept in a file only this user may read, instead of the Windows account's own key.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    static readonly Lazy<byte[]> Key = new(() =>
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "TalneNia", "user.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(file, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
            fs.Write(key);
        return key;
    });

    /// nonce (12) + tag (16) + ciphertext; the entropy, when given, must match to unseal.
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key.Value, 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not sealed here.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key.Value, 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
