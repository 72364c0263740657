using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TalneNia.Engine;

/// <summary>
/// The phones paired with this PC, so a block arriving over the relay can be proved to come from one of
/// them. Replacing the whole table at once is what stops a WebSocket reading from seeing it half-changed.
/// </summary>
public static class TrustedPhones
{
    /// <summary>The paired phones and their keys, by device id.</summary>
    private static volatile Dictionary<long, PhoneInfo> _phones = new();

    /// <summary>The other computers paired with this one, so what they forward can be verified.</summary>
    private static volatile Dictionary<long, PeerPc> _peers = new();

    /// <summary>
    /// Calling this again replaces everything in memory with what is on disk, because the three
    /// maps are cleared before reading. Without a backup directory the two backup paths stay empty,
    /// and Read and Write then skip them.
    /// </summary>
    public static void Init(string dataDir, string? backupDir = null)
    {
        Directory.CreateDirectory(dataDir);
        _foldersFile = Path.Combine(dataDir, "phone-folders.json");
        _aliasFile = Path.Combine(dataDir, "phone-folder-aliases.json");
        _backupFile = string.IsNullOrWhiteSpace(backupDir) ? "" : Path.Combine(backupDir, "phone-folders.backup.json");
        _ownersFile = Path.Combine(dataDir, "phone-folder-owners.json");
        _ownersBackupFile = string.IsNullOrWhiteSpace(backupDir) ? "" : Path.Combine(backupDir, "phone-folder-owners.backup.json");

        // This counts entries recovered from either backup file, folders and owners together.
        int recovered = 0;
        lock (_folderOf)
        {
            _folderOf.Clear();
            _aliasOf.Clear();
            _ownerOf.Clear();
            foreach (var (device, folder) in Read<Dictionary<long, string>>(_foldersFile) ?? [])
                _folderOf[device] = folder;
            // The backup fills only the phones the main file does not know, so a rename that was saved there
            // is still the one that wins.
            if (_backupFile.Length > 0)
                foreach (var (device, folder) in Read<Dictionary<long, string>>(_backupFile) ?? [])
                    if (!_folderOf.ContainsKey(device)) { _folderOf[device] = folder; recovered++; }
            // Aliases have no backup copy. They come only from the data directory.
            foreach (var (folder, device) in Read<Dictionary<string, long>>(_aliasFile) ?? [])
                _aliasOf[folder] = device;
            // Which person each folder already belongs to, so renaming someone does not strand what
            // they sent.
            foreach (var (folder, user) in Read<Dictionary<string, long>>(_ownersFile) ?? [])
                _ownerOf[folder] = user;
            if (_ownersBackupFile.Length > 0)
                foreach (var (folder, user) in Read<Dictionary<string, long>>(_ownersBackupFile) ?? [])
                    if (!_ownerOf.ContainsKey(folder)) { _ownerOf[folder] = user; recovered++; }
        }

        // Repaired → write it where the library travels, so a backup or a move does not restore the old
        // folder names over the fix. A library folder without a copy yet gets one as well.
        if (recovered > 0)
        {
            AppLog.Warn("pairing", recovered + " phone folder name(s) were missing and came back from the copy in the library folder");
            // SaveFolders also rewrites both owner files.
            SaveFolders();
        }
        else if (_backupFile.Length > 0 && !File.Exists(_backupFile) && FolderMap().Count > 0)
            SaveFolders();
    }

    /// <summary>
    /// This returns null for an empty path, a missing file, or a file that cannot be read or
    /// parsed. Callers use `?? []`, so any of these counts as an empty map.
    /// </summary>
    private static T? Read<T>(string file) where T : class
    {
        try { return file.Length > 0 && File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : null; }
        // A corrupted file must not stop the PC from getting ready: the phones would never get in.
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            AppLog.Warn("pairing", "Could not read " + Path.GetFileName(file) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// An empty path means that copy is turned off, so nothing is written.
    /// </summary>
    private static void Write(string file, object content)
    {
        if (file.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Through a temporary file, then a rename: a crash while writing must not leave a file that
            // nothing can read, because that is when the phone folders would be lost.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(content));
            // The rename replaces the old file in one step, so readers find either the old content
            // or the new.
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Warn("pairing", "Could not save " + Path.GetFileName(file) + ": " + ex.Message); }
    }

    /// <summary>One save at a time, from copy to disk, so two saves never share a temporary file
    /// and the newer copy is the one written last.</summary>
    private static readonly object _saveGate = new();

    private static void SaveFolders()
    {
        Dictionary<long, string> folders;
        Dictionary<string, long> aliases;
        lock (_saveGate)
        {
            // The maps are copied under the lock, so the disk writes below run without holding it.
            lock (_folderOf) { folders = new(_folderOf); aliases = new(_aliasOf); }
            Write(_foldersFile, folders);
            Write(_aliasFile, aliases);
            Write(_backupFile, folders);   // so the folder a phone was filed under survives a restore or a move
            SaveOwners();
        }
    }

    private static void SaveOwners()
    {
        Dictionary<string, long> owners;
        lock (_saveGate)
        {
            // The copy keeps the case-insensitive comparer, so lookups in the saved data behave the
            // same way.
            lock (_folderOf) owners = new Dictionary<string, long>(_ownerOf, StringComparer.OrdinalIgnoreCase);
            Write(_ownersFile, owners);
            Write(_ownersBackupFile, owners);
        }
    }

    /// <summary>Each folder and the person it belongs to, so a main PC can adopt this PC's ownership record
    /// for its own library.</summary>
    public static Dictionary<string, long> OwnerMap()
    {
        // This returns a copy with the same case-insensitive comparer, so a caller cannot change
        // the record.
        lock (_folderOf) return new Dictionary<string, long>(_ownerOf, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ownership learned from the main PC. Only folders this PC has no owner for are taken.</summary>
    public static int AdoptOwners(IReadOnlyDictionary<string, long>? main)
    {
        if (main is null || main.Count == 0) return 0;
        int added = 0;
        lock (_folderOf)
            foreach (var (folder, user) in main)
            {
                // This rejects anything that cannot be a single folder name: blank names,
                // characters this platform does not allow in a file name, "." and "..".
                bool bad = string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                           folder is "." or "..";
                // TryAdd never overwrites an owner this PC already has. Folders are compared
                // ignoring case, so "Anna-Pixel" and "anna-pixel" are one folder.
                if (!bad && _ownerOf.TryAdd(folder, user)) added++;
            }
        // The files are written only when something was added.
        if (added > 0) SaveOwners();
        return added;
    }

    /// <summary>All phones and their folders.</summary>
    public static Dictionary<long, string> FolderMap()
    {
        lock (_folderOf) return new Dictionary<long, string>(_folderOf);
    }

    /// <summary>
    /// The names the main PC already uses for its phones' folders. The name this PC had used before stays
    /// valid as an alias.
    /// </summary>
    public static int AdoptFolders(IReadOnlyDictionary<long, string>? main)
    {
        if (main is null || main.Count == 0) return 0;
        int adopted = 0;
        lock (_folderOf)
            foreach (var (device, folder) in main)
            {
                bool bad = string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                           folder is "." or "..";
                if (bad) continue;
                // Names that differ only in case count as the same, so they are not adopted and no
                // alias is made.
                if (!_folderOf.TryGetValue(device, out var mine) || !string.Equals(mine, folder, StringComparison.OrdinalIgnoreCase))
                {
                    // What THIS PC had named it stays valid too: another computer's photos may already be
                    // filed under it, and a file must keep reaching the PC that holds it. The main PC's
                    // name is simply how new rows are written.
                    if (mine is not null) _aliasOf[mine] = device;
                    _folderOf[device] = folder;
                    adopted++;
                    AppLog.Info("pairing", $"Phone {device}: the photo folder is now '{folder}', the name the main PC uses" +
                        (mine is not null ? $" (this PC had made '{mine}', which stays valid)" : ""));
                }
            }
        if (adopted == 0) return 0;
        SaveFolders();
        // The table is copied and then replaced rather than edited, so readers of _phones see
        // either the old table or the new one.
        var fresh = new Dictionary<long, PhoneInfo>(_phones);
        lock (_folderOf)
            foreach (var (device, info) in _phones)
                if (_folderOf.TryGetValue(device, out var folder) && folder != info.Folder)
                    fresh[device] = info with { Folder = folder };
        _phones = fresh;
        return adopted;
    }

    /// <summary>What a computer paired with this one needs to recognise it: its identity key.</summary>
    public sealed record PeerPc(ECDsa Key, string Name, bool IsCopy);

    /// <summary>A phone carrying an invitation: its key, its name, its conversation and when it expires.</summary>
    public sealed record GuestInfo(ECDsa Key, string Name, string Convo, DateTimeOffset Expires);

    /// <summary>
    /// The other computers paired with this one — so that what reaches it from THOSE, forwarded by the
    /// phones, can be told apart from a forgery.
    /// </summary>
    public static void UpdatePeers(IEnumerable<ReplicaPeerInfo> peers)
    {
        // The new table is built and then swapped in at the end. A peer with no key or a key that
        // does not parse is left out, so IsPeer is false for it.
        var m = new Dictionary<long, PeerPc>();
        foreach (var p in peers)
        {
            if (string.IsNullOrEmpty(p.PublicKey)) continue;
            try
            {
                var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p.PublicKey), out _);
                // Only the exact, case-sensitive role "copy" marks a copy.
                m[p.Id] = new(ec, p.Name, p.Role == "copy");
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { }
        }
        _peers = m;
    }

    public static bool IsPeer(long deviceId) => _peers.ContainsKey(deviceId);

    /// <summary>Paired computers that are not copies.</summary>
    public static bool IsMainPeer(long deviceId) => _peers.TryGetValue(deviceId, out var p) && !p.IsCopy;

    /// <summary>
    /// What the main PC knows about each paired device, so libraries it sends can be checked: it must come
    /// from a device and from its owner.
    /// </summary>
    public static void Update(IEnumerable<PairedDevice> paired)
    {
        // The kinds the company's clients sign in as, with a key only.
        var appPhones = paired.Where(p => p.Type is "android" or "windows" or "web" && !string.IsNullOrEmpty(p.PublicKey)).ToList();
        var byDevice = new Dictionary<long, string>();
        // Folders live in their own table, not in PairedDevice.
        bool changed = false, ownersChanged = false;
        HashSet<string> existing;
        lock (_folderOf)
        {
            // Old names (aliases) count as taken too, so a new phone is never given a folder name
            // that still leads to another phone.
            existing = new HashSet<string>(_folderOf.Values.Concat(_aliasOf.Keys), StringComparer.OrdinalIgnoreCase);
            foreach (var p in appPhones)
            {
                // A phone that already has a folder keeps it, so renaming the person or the phone
                // does not move where its files go.
                if (_folderOf.TryGetValue(p.Id, out var known)) { byDevice[p.Id] = known; continue; }
                // The folder name is made from the person and the phone, e.g. user "Anna" with
                // phone "Pixel" gives SafeFolder("Anna-Pixel"). If that name is already taken, a
                // phone with id 42 gets "Anna-Pixel-42". The suffix is added after SafeFolder, not
                // passed through it.
                string name = Names.SafeFolder((string.IsNullOrWhiteSpace(p.UserName) ? "User" : p.UserName)! + "-" + p.Name);
                if (!existing.Add(name))
                {
                    // Two people with the same name: the id keeps the folders apart.
                    name = name + "-" + p.Id;
                    existing.Add(name);
                }
                byDevice[p.Id] = _folderOf[p.Id] = name;
                changed = true;
            }
            // Who the folder belongs to, recorded here even when the folder is unchanged: otherwise renaming
            // someone would strand what they already sent.
            foreach (var p in appPhones)
            {
                // With no UserId, the phone's own id stands for the person.
                long uid = p.UserId ?? p.Id;
                // byDevice has an entry for every phone in appPhones, because the loop above
                // filled it or skipped nothing.
                if (!_ownerOf.TryGetValue(byDevice[p.Id], out var ownerBefore) || ownerBefore != uid)
                { _ownerOf[byDevice[p.Id]] = uid; ownersChanged = true; }
                // Folders already at the OLD place of this phone are that person's too.
                foreach (var old in _aliasOf.Where(a => a.Value == p.Id).Select(a => a.Key))
                    if (!_ownerOf.TryGetValue(old, out var was) || was != uid) { _ownerOf[old] = uid; ownersChanged = true; }
            }
        }
        // Moving a copy of the library to another computer must not lose which folder belongs to whom.
        if (changed) SaveFolders();
        else if (ownersChanged) SaveOwners();

        // User names that more than one person goes by.
        var shared = appPhones.GroupBy(p => UserNameOf(p), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(p => p.UserId ?? p.Id).Distinct().Count() > 1)
            .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The table is built fully and then swapped in one assignment. A phone whose key does not
        // parse is left out, so Get returns null for it.
        var fresh = new Dictionary<long, PhoneInfo>();
        foreach (var p in appPhones)
        {
            try
            {
                var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p.PublicKey!), out _);
                // A person's phones share one name; only a name that several people share gets the
                // person's id added, to keep them apart.
                string phoneFolder = byDevice[p.Id];
                // The name depends on how many people share it, e.g. two people called "Anna" with
                // user ids 5 and 7 get "Anna-5" and "Anna-7". One Anna with two phones gets "Anna"
                // for both. Names are grouped ignoring case.
                string personName = !shared.Contains(UserNameOf(p))
                    ? UserNameOf(p)
                    : UserNameOf(p) + "-" + (p.UserId ?? p.Id);
                string person = Names.SafeFolder(personName);
                fresh[p.Id] = new PhoneInfo(ec, phoneFolder, p.UserName ?? "User", p.Name, person, p.UserId ?? p.Id);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { }
        }
        _phones = fresh;
    }

    /// <summary>
    /// The table is copied and swapped only when the id was present. Folder, alias and owner
    /// records stay as they are.
    /// </summary>
    public static void Remove(long deviceId)
    {
        var fresh = new Dictionary<long, PhoneInfo>(_phones);
        if (fresh.Remove(deviceId)) _phones = fresh;
    }

    /// <summary>
    /// Lookup order is phones, then paired computers, then guests that have not expired. The first
    /// match wins.
    /// </summary>
    public static ECDsa? Get(long deviceId)
    {
        if (_phones.TryGetValue(deviceId, out var p)) return p.Key;
        if (_peers.TryGetValue(deviceId, out var peer)) return peer.Key;
        return GuestOf(deviceId)?.Key;
    }

    // ---- GUESTS ---------------------------------------------------------------------------------------------
    // A phone carrying an invitation: one conversation, a fixed time, nothing else.
    private static readonly ConcurrentDictionary<long, GuestInfo> _guests = new();

    public static long AddGuest(string publicKeyBase64, string name, string convo, TimeSpan ttl)
    {
        var ec = ECDsa.Create();
        // A key that does not parse throws to the caller, and then no guest is added.
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        long id;
        // Guest ids fall between 9,000,000,000 and 9,999,999,999. The loop draws again while an id
        // is in use.
        do { id = 9_000_000_000L + RandomNumberGenerator.GetInt32(1_000_000_000); } while (_guests.ContainsKey(id));
        _guests[id] = new GuestInfo(ec, name, convo, DateTimeOffset.UtcNow.Add(ttl));
        return id;
    }
    public static GuestInfo? GuestOf(long deviceId)
        => _guests.TryGetValue(deviceId, out var g) ? (g.Expires > DateTimeOffset.UtcNow ? g : Expire(deviceId)) : null;
    private static GuestInfo? Expire(long deviceId) { _guests.TryRemove(deviceId, out _); return null; }
    public static void SweepGuests()
    {
        // ToList takes the ids first, so entries are removed after the enumeration ends.
        foreach (var id in _guests.Where(g => g.Value.Expires < DateTimeOffset.UtcNow).Select(g => g.Key).ToList())
            _guests.TryRemove(id, out _);
    }

    /// <summary>
    /// Which phone owns a device id, and under which name. The folder map alone cannot carry this: names
    /// clash, and a device id outlives a rename.
    /// </summary>
    public static PhoneInfo? Info(long deviceId) => _phones.TryGetValue(deviceId, out var p) ? p : null;
    /// <summary>
    /// There is one entry per person, named after the Owner of that person's first phone.
    /// </summary>
    public static List<ChatPerson> People() => _phones.Values.GroupBy(p => p.UserId)
        .Select(g => new ChatPerson(g.Key, g.First().Owner)).ToList();

    /// <summary>
    /// Who owns a phone folder: the phone filed under it, the phone it used to be the folder of, or else
    /// the ownership record.
    /// </summary>
    public static long? UserOfFolder(string? folder)
    {
        if (folder is null) return null;
        // Folders are matched ignoring case, in this order: current folder, old name, ownership
        // record.
        var byPhone = _phones.Values.FirstOrDefault(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase));
        if (byPhone is not null) return byPhone.UserId;
        long? device;
        lock (_folderOf) device = _aliasOf.TryGetValue(folder, out var d) ? d : null;
        if (device is long id && _phones.TryGetValue(id, out var known))
            return known.UserId;
        // No phone is known by this folder: the ownership record decides.
        lock (_folderOf) return _ownerOf.TryGetValue(folder, out var owner) ? owner : null;
    }

    /// <summary>
    /// Which phone a folder belongs to: the phone filed under it, the phone it used to be the folder of,
    /// or else the part of the name after the person's.
    /// </summary>
    public static string? DeviceOfFolder(string? folder, long userId)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        var here = _phones.Values.FirstOrDefault(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase));
        if (here is not null) return here.Device;
        long? device;
        lock (_folderOf) device = _aliasOf.TryGetValue(folder, out var d) ? d : null;
        if (device is long id && _phones.TryGetValue(id, out var old))
            return old.Device;
        // The folder is `{owner}-{device}`: strip the owner of this person.
        var mine = _phones.Values.FirstOrDefault(p => p.UserId == userId)?.Owner;
        if (!string.IsNullOrEmpty(mine) && folder.StartsWith(mine + "-", StringComparison.OrdinalIgnoreCase) && folder.Length > mine.Length + 1)
            return folder[(mine.Length + 1)..];
        return folder;
    }

    /// <summary>
    /// Every folder a person has put media into, on any paired phone. Needed so that a file already on
    /// disk is found under every one of these names, instead of being copied again under the new one.
    /// </summary>
    public static List<string> FoldersOfUser(long userId)
    {
        var f = _phones.Values.Where(p => p.UserId == userId).Select(p => p.Folder).ToList();
        lock (_folderOf)
        {
            f.AddRange(_aliasOf.Where(a => _phones.TryGetValue(a.Value, out var p) && p.UserId == userId).Select(a => a.Key));
            // Folders recorded as this person's even when their phone is no longer known.
            f.AddRange(_ownerOf.Where(o => o.Value == userId).Select(o => o.Key));
        }
        // Duplicates are removed ignoring case, since one folder can appear as current, alias and
        // owned.
        return f.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static List<string> AllFolders()
    {
        var f = _phones.Values.Select(p => p.Folder).ToList();
        // This includes aliases only of phones still known, and no owner records.
        lock (_folderOf) f.AddRange(_aliasOf.Where(a => _phones.ContainsKey(a.Value)).Select(a => a.Key));
        return f.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static int Count => _phones.Count;

    // Folder each phone files under, by device id. Kept here so that renaming the person does not change
    // the folder the photos are filed under.
    private static readonly Dictionary<long, string> _folderOf = new();

    /// <summary>
    /// Folder names a phone was filed under before, and the phone they belong to. They stay valid: files
    /// already under them must keep reaching that phone.
    /// </summary>
    private static readonly Dictionary<string, long> _aliasOf = new(StringComparer.OrdinalIgnoreCase);

    // Which person each folder already belongs to. Never deleted on a rename: it is the only thing that
    // still explains a library saved under the old name.
    private static readonly Dictionary<string, long> _ownerOf = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty path means no file. Read returns null and Write does nothing.
    /// </summary>
    private static string _foldersFile = "", _backupFile = "", _aliasFile = "", _ownersFile = "", _ownersBackupFile = "";

    /// <summary>
    /// This uses the same "User" fallback as the folder names built in Update.
    /// </summary>
    internal static string UserNameOf(PairedDevice p)
        => !string.IsNullOrWhiteSpace(p.UserName) ? p.UserName : "User";
}
