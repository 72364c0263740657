/*
 * Checks EncryptedFile against a temporary file of 200,000 random bytes and a random 32-byte key
 * held for one owner id. EncryptInPlace rewrites the file in place. Open reads it back as a
 * seekable stream, asking the Key resolver for the key of the owner recorded in the file's header.
 * Plain files pass through unchanged, while a missing key, a flipped byte or a cut file raise
 * CryptographicException.
 */
using System.Security.Cryptography;
using TalneNia.Engine;
using Xunit;

namespace TalneNia.Tests.Host;

/// <summary>Files encrypted at rest: what the chat and the drive read back through the resolver.</summary>
public sealed class EncryptedFileTests : IDisposable
{
    const long Owner = 7;
    readonly string _path = Path.Combine(Path.GetTempPath(), "talnenia-enc-" + Guid.NewGuid().ToString("N"));
    readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    readonly byte[] _plain = RandomNumberGenerator.GetBytes(200_000);   // four chunks, the last one short

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// The resolver handed to Open returns the key only for the owner id used at encryption, and
    /// null for any other.
    /// </summary>
    byte[]? Key(long? owner) => owner == Owner ? _key : null;

    [Fact]
    public void RoundTrip_SeeksAcrossChunks_AndLeavesNoPlaintext()
    {
        File.WriteAllBytes(_path, _plain);
        EncryptedFile.EncryptInPlace(_path, _key, Owner);

        var raw = File.ReadAllBytes(_path);
        // No 32-byte run of the plaintext can be found in the raw file, and no .enc side file is
        // left behind.
        Assert.Equal(-1, raw.AsSpan().IndexOf(_plain.AsSpan(70_000, 32)));
        Assert.False(File.Exists(_path + ".enc"));
        Assert.Equal(Owner, FileCrypto.ReadInfo(_path)!.Value.Owner);

        using var s = EncryptedFile.Open(_path, Key);
        Assert.Equal(_plain.Length, s.Length);
        s.Seek(65_530, SeekOrigin.Begin);   // a read that starts in one chunk and ends in the next
        var part = new byte[100];
        s.ReadExactly(part);
        Assert.Equal(_plain.AsSpan(65_530, 100).ToArray(), part);
        s.Position = 0;
        var all = new MemoryStream();
        s.CopyTo(all);
        Assert.Equal(_plain, all.ToArray());
    }

    [Fact]
    public void PlainFile_PassesThrough()
    {
        File.WriteAllBytes(_path, _plain);
        Assert.Null(FileCrypto.ReadInfo(_path));
        using var s = EncryptedFile.Open(_path, _ => null);
        var all = new MemoryStream();
        s.CopyTo(all);
        Assert.Equal(_plain, all.ToArray());
    }

    [Fact]
    public void ChangedByte_CutFile_OrMissingKey_Throw()
    {
        File.WriteAllBytes(_path, _plain);
        EncryptedFile.EncryptInPlace(_path, _key, Owner);
        // With no key available, Open throws at once.
        Assert.ThrowsAny<CryptographicException>(() => EncryptedFile.Open(_path, _ => null));

        var raw = File.ReadAllBytes(_path);
        // After one bit is flipped, Open still succeeds and the error comes only on a read from
        // position 99,000.
        raw[100_000] ^= 1;
        File.WriteAllBytes(_path, raw);
        using (var s = EncryptedFile.Open(_path, Key))
        {
            s.Position = 99_000;
            Assert.ThrowsAny<CryptographicException>(() => s.ReadByte());
        }

        // Dropping the last ten bytes makes Open itself throw.
        File.WriteAllBytes(_path, raw[..^10]);
        Assert.ThrowsAny<CryptographicException>(() => EncryptedFile.Open(_path, Key));
    }
}
