using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace TalneNia.Engine;

/// <summary>Thrown when a store is encrypted and no available key opens it.</summary>
public sealed class StoreLockedException() : IOException("The PC's data is locked until your phone (or your account) provides the key.");

public static class EncryptedDb
{
    private static int _initialised;
    private static readonly object InitGate = new();

    /// <summary>Initialises the SQLite provider. Idempotent; has to happen before the first
    /// open.</summary>
    public static void Init()
    {
        // Under the lock, so a racing caller waits until the provider init has finished, and the
        // flag is set only once it has, so a failed init is tried again.
        lock (InitGate)
            if (_initialised == 0) { SQLitePCL.Batteries_V2.Init(); _initialised = 1; }
    }

    // "SQLite format 3\0", the first sixteen bytes of any unencrypted database. An encrypted
    // one could theoretically start with anything, but never with this.
    private static readonly byte[] PlainHeader = "SQLite format 3\0"u8.ToArray();
    public static bool IsPlainFile(string file)
    {
        try
        {
            // A missing file, one shorter than the header, or one that can't be read is all
            // reported as plain.
            if (!File.Exists(file)) return true;
            // The share flags let the probe open a file another connection holds open for writing.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < 16) return true;
            var head = new byte[16];
            fs.ReadExactly(head);
            return head.AsSpan().SequenceEqual(PlainHeader);
        }
        catch (IOException) { return true; } // locked or gone: treat as plain.
    }

    /// <summary>The per-purpose key a store name gets under one account key — HKDF, and the info
    /// string is the disk format. Two names never share a key; that is what lets the
    /// login database be encrypted from the start and the chat log, which holds history from before
    /// keys existed, be converted one file at a time.</summary>
    public static string KeyHex(byte[] accountKey, string purpose) =>
        Convert.ToHexString(HKDF.DeriveKey(HashAlgorithmName.SHA256, accountKey, 32,
            info: Encoding.UTF8.GetBytes("FileSync database key v1|" + purpose))).ToLowerInvariant();

    // ── opening, reading, converting ────────────────────────────────────────────────────────────

    /// <summary>Open a file with SQLCipher's default cipher settings, keyed with a raw key, or
    /// plain when the key is null. Nothing is attempted: a wrong key surfaces as "file is not a
    /// database" on the first statement.</summary>
    public static SqliteConnection OpenFile(string file, string? keyHex)
    {
        Init();
        // With pooling off, disposing really closes the file handle, which ConvertFile needs
        // before it moves the file.
        var c = new SqliteConnection($"Data Source={file};Pooling=False");
        try
        {
            c.Open();
            if (keyHex is not null)
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA key = \"x'" + keyHex + "'\"";   // raw key, no KDF
                cmd.ExecuteNonQuery();
            }
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>The first key in the chain that opens this file, or null when none does.</summary>
    public static string? FindWorkingKey(string file, DbKeyChoice choice, string purpose)
    {
        foreach (var k in choice.AccountKeys)
        {
            var hex = KeyHex(k, purpose);
            try
            {
                using var c = OpenFile(file, hex);
                using var q = c.CreateCommand();
                q.CommandText = "SELECT count(*) FROM sqlite_master";
                q.ExecuteScalar();
                return hex;
            }
            catch (SqliteException) { /* try the next key */ }
        }
        return null;
    }

    /// <summary>sqlcipher_export into a sibling, checked to the row, swapped in with the original
    /// moved to .old, which is then wiped and deleted. to is null for "become a plain file" —
    /// which is also how a decrypt is expressed, so one path serves every direction. Returns
    /// null on success, or why it did not; a failure at any point leaves the original alone.</summary>
    public static string? ConvertFile(string file, string? from, string? to)
    {
        var tmp = file + ".new";
        var old = file + ".old";
        try
        {
            Init();
            // Leftovers from an earlier run are removed so the export starts from an empty target.
            foreach (var p in new[] { tmp, old })
                if (File.Exists(p)) File.Delete(p);

            using (var src = OpenFile(file, from))
            {
                // Quotes in the path are doubled for the literal; KEY '' attaches the target
                // unencrypted.
                Exec(src, "ATTACH DATABASE '" + tmp.Replace("'", "''") + "' AS target KEY "
                    + (to is null ? "''" : $"\"x'{to}'\""));
                Exec(src, "SELECT sqlcipher_export('target')");
                Exec(src, "DETACH DATABASE target");
            }

            // Both files are reopened from disk, so the counts check what was written, read back
            // with the target key.
            using (var chk = OpenFile(file, from))
            using (var dst = OpenFile(tmp, to))
                foreach (var t in Tables(chk))
                {
                    // A source table missing from the target makes Count throw, which also fails
                    // the conversion.
                    long a = Count(chk, t), b = Count(dst, t);
                    if (a != b) throw new InvalidDataException($"table {t}: {a} rows became {b}");
                }

            // If the second move fails, the original is moved back so the file name is never left
            // empty on that path.
            File.Move(file, old);
            try { File.Move(tmp, file); }
            catch { File.Move(old, file, overwrite: true); throw; }

            // The old file still holds the previous contents in its previous form.
            // Wipe it before deleting: a plain delete would leave the pages on disk.
            try
            {
                var len = new FileInfo(old).Length;
                using var fs = new FileStream(old, FileMode.Open, FileAccess.Write);
                var zeros = new byte[65536];
                // For 100000 bytes this writes 65536, then 34464.
                for (long at = 0; at < len; at += zeros.Length)
                    fs.Write(zeros, 0, (int)Math.Min(zeros.Length, len - at));
                // Forces the zeros to disk before the delete.
                fs.Flush(true);
            }
            catch (IOException) { /* probably still being read; delete as-is */ }
            File.Delete(old);
            return null;
        }
        catch (Exception e) when (e is IOException or SqliteException or InvalidDataException or UnauthorizedAccessException)
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            // The original is restored from .old only when nothing sits under its name.
            try { if (!File.Exists(file) && File.Exists(old)) File.Move(old, file); } catch (IOException) { }
            // Only these exception types become a returned reason; any other propagates.
            return e.Message;
        }
    }

    private static void Exec(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
    private static List<string> Tables(SqliteConnection c)
    {
        var t = new List<string>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        using var r = cmd.ExecuteReader();
        while (r.Read()) t.Add(r.GetString(0));
        return t;
    }
    private static long Count(SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        // Doubled quotes keep any table name a valid quoted identifier.
        cmd.CommandText = "SELECT count(*) FROM \"" + table.Replace("\"", "\"\"") + "\"";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

}
