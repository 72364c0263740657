using System.Text.Json;
using TalneNia.Core;

namespace TalneNia.Sync;

/// <summary>
/// Keeps a local folder in step with a host's drive through cloud-file placeholders,
/// remembering each item under its host version so nothing is sent twice.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    public static readonly Guid ProviderId = Guid.Parse("7c1b6f30-5a5b-4a63-9a53-5d1d2c3a0001");
    private static readonly string[] IgnoredSuffixes = { ".tmp", ".part", ".crdownload", ".swp" };

    private readonly string _root;
    private readonly DriveApi _api;
    private readonly CloudFiles _cloud;
    private readonly SyncState _state;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<long, DriveItem> _retry = new();

    private FileSystemWatcher? _watcher;
    private Timer? _debounce, _poll, _retryTimer;
    private bool _started, _disposed;

    public event Action<string>? Log;

    /// <summary>Folder name shown in File Explorer.</summary>
    public string DisplayName { get; set; } = "TalneNia";
    /// <summary>Stable registry key (HKCU) for the folder's "This PC" entry. Must match across runs.</summary>
    public string? AccountKey { get; set; }
    /// <summary>Icon resource for the entry, e.g. a file path plus resource index.</summary>
    public string? IconPath { get; set; }

    public SyncEngine(string root, string stateFile, DriveApi api)
    {
        // No trailing separator, so the root compares equal to what GetDirectoryName returns for
        // its children.
        _root = Path.GetFullPath(root).TrimEnd('\\');
        _api = api;
        _state = SyncState.Load(stateFile);
        _cloud = new CloudFiles(_root);
    }

    public async Task StartAsync(bool watch = true)
    {
        if (_started) return;
        _started = true;
        _cloud.Register("TalneNia", "1.0", ProviderId, BitConverter.GetBytes(0L));
        if (AccountKey != null && !await ExplorerEntry.RegisterAsync(_root, AccountKey, DisplayName,
            IconPath ?? "%SystemRoot%\\system32\\imageres.dll,-1043"))
            Log?.Invoke("Windows did not list the folder in File Explorer's side list; it still works.");
        // The fetch handler is set before Connect so that requests arriving right after connecting
        // are served.
        _cloud.OnFetch = (req, connection, key) => Hydrate(req, connection, key);
        _cloud.Connect();
        // Pulling first turns the host's items into entries before the scan decides what is new
        // locally.
        await PullAsync();
        await ScanAsync();

        if (watch)
        {
            _watcher = new FileSystemWatcher(_root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            // Event details are ignored because every scan walks the whole folder, which also
            // covers an overflowed buffer reported through Error.
            FileSystemEventHandler kick = (_, _) => Kick();
            _watcher.Created += kick; _watcher.Changed += kick; _watcher.Deleted += kick;
            _watcher.Renamed += (_, _) => Kick();
            _watcher.Error += (_, _) => Kick();
            _watcher.EnableRaisingEvents = true;
        }
        // First poll after 30 s, then every 30 s.
        _poll = new Timer(_ => _ = PullAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private void Kick()
    {
        if (_disposed) return;
        _debounce ??= new Timer(_ => _ = ScanAsync(), null, Timeout.Infinite, Timeout.Infinite);
        // Each event pushes the scan another 1.5 s back, so a burst gives one scan 1.5 s after its
        // last event.
        _debounce.Change(TimeSpan.FromMilliseconds(1500), Timeout.InfiniteTimeSpan);
    }

    /// <summary>Ask the host for its changes now, instead of waiting for the poll.</summary>
    public Task NotifyAsync() => PullAsync();

    public void Resume() => Paused = null;

    public string? Paused { get; private set; }

    /// <summary>"Always keep on this device" — stops the file going back to the cloud-only state.</summary>
    public void KeepOnThisDevice(string path)
    {
        _cloud.SetPinned(path, true);
        Kick();
    }

    /// <summary>"Free up space" — puts the bytes back in the cloud.</summary>
    public void FreeUpSpace(string path) => _cloud.FreeUp(path);

    private string RelativePath(Entry e)
    {
        var parts = new Stack<string>();
        var cur = e;
        while (true)
        {
            parts.Push(cur.Name);
            // Stops at the root (0) or at a parent with no entry, so the path is only complete
            // when the whole chain is known.
            if (cur.ParentId == 0 || !_state.Entries.TryGetValue(cur.ParentId, out var p)) break;
            cur = p;
        }
        return string.Join('\\', parts);
    }

    private string FullPath(Entry e) => Path.Combine(_root, RelativePath(e));

    /// <summary>
    /// Invalid file name characters include the path separators, so an accepted name always stays
    /// inside its parent folder.
    /// </summary>
    private static bool IsPlainName(string? name)
        => !string.IsNullOrEmpty(name) && name != "." && name != ".."
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    private static bool Ignored(string name)
    {
        if (name.StartsWith("~$", StringComparison.Ordinal)) return true;   // Office lock files
        if (name is "Thumbs.db" or "desktop.ini" or ".DS_Store") return true;
        return IgnoredSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    private void Record(Entry e, string path)
    {
        try
        {
            // Folders keep zeros, so only files ever look locally modified.
            if (e.IsDir) { e.LocalSize = 0; e.LocalTicks = 0; return; }
            var info = new FileInfo(path);
            e.LocalSize = info.Length;
            e.LocalTicks = info.LastWriteTimeUtc.Ticks;
        }
        catch (IOException) { }
    }

    /// <summary>
    /// A file that is missing or unreadable counts as unchanged.
    /// </summary>
    private bool LocallyModified(Entry e, string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && (info.Length != e.LocalSize || info.LastWriteTimeUtc.Ticks != e.LocalTicks);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// A time that cannot be parsed becomes the current time.
    /// </summary>
    private static DateTime MtimeOf(DriveItem i)
        => DateTime.TryParse(i.Mtime, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
           ? d.ToUniversalTime() : DateTime.UtcNow;

    // ---------------------------------------------------------- host -> folder

    public async Task PullAsync()
    {
        if (_disposed) return;
        // Pulls and scans never run at the same time.
        await _gate.WaitAsync();
        try
        {
            // Queued failures are replayed before new pages with an empty batch, so a missing
            // parent is not looked up among them.
            foreach (var item in _retry.Values.ToList())
            { _retry.Remove(item.Id); ApplyOne(item, new Dictionary<long, DriveItem>()); }
            while (true)
            {
                var changes = await _api.ChangesAsync(_state.Seq, 500);
                Apply(changes.Items);
                // Seq is saved after every page, so a failure on a later page resumes from the
                // last page applied.
                _state.Seq = changes.Seq;
                _state.Save();
                if (!changes.More) break;
            }
        }
        catch (Exception e) when (e is HostException or HttpRequestException or TaskCanceledException or IOException)
        {
            Log?.Invoke("Could not get the host's changes: " + e.Message);
        }
        finally { _gate.Release(); }
    }

    private void Apply(IReadOnlyList<DriveItem> items)
    {
        var byId = items.ToDictionary(i => i.Id);
        var pending = new List<DriveItem>();
        foreach (var item in items)
        {
            if (item.Hidden || item.Deleted) { pending.Add(item); continue; }
            ApplyOne(item, byId);
        }
        // Removals go last, deepest first.
        foreach (var item in pending.OrderByDescending(i => _state.Entries.TryGetValue(i.Id, out var e) ? RelativePath(e).Length : 0))
            RemoveLocal(item.Id);
    }

    private void ApplyOne(DriveItem item, IReadOnlyDictionary<long, DriveItem> batch)
    {
        try
        {
            if (!IsPlainName(item.Name))
            {
                Log?.Invoke($"Skipped item {item.Id}: \"{item.Name}\" is not a usable file name.");
                return;
            }
            // A record whose parent has not come through yet (other than the root) waits until it has.
            if (item.ParentId != 0 && !_state.Entries.ContainsKey(item.ParentId))
            {
                if (batch.TryGetValue(item.ParentId, out var parent) && !parent.Deleted && !parent.Hidden)
                    ApplyOne(parent, batch);
                if (!_state.Entries.ContainsKey(item.ParentId))
                {
                    // A parent waiting in the retry queue takes its children along, so they are
                    // applied after it instead of being lost behind the saved Seq.
                    if (_retry.ContainsKey(item.ParentId)) _retry[item.Id] = item;
                    return;   // child of a hidden item: do not fetch it after all
                }
            }
            _state.Entries.TryGetValue(item.Id, out var known);
            if (known == null) CreateLocal(item);
            else UpdateLocal(known, item);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CloudFilesException)
        {
            Log?.Invoke($"Could not apply \"{item.Name}\": {e.Message} (will try again)");
            _retry[item.Id] = item;
            // One-shot timer. It clears itself before pulling, so a failure during that pull can
            // arm a new one.
            _retryTimer ??= new Timer(_ => { _retryTimer?.Dispose(); _retryTimer = null; _ = PullAsync(); },
                                      null, TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }
    }

    private string ParentPath(long parentId)
        => parentId == 0 ? _root : FullPath(_state.Entries[parentId]);

    private void CreateLocal(DriveItem item)
    {
        var dir = ParentPath(item.ParentId);
        var path = Path.Combine(dir, item.Name);
        if (File.Exists(path) || Directory.Exists(path)) return;   // already there
        Directory.CreateDirectory(dir);
        // Folders are given version 0 as their placeholder identity.
        _cloud.CreatePlaceholder(dir, item.Name, item.IsDir, item.Size, MtimeOf(item), item.Id, item.IsDir ? 0 : item.Version);
        var e = new Entry { Id = item.Id, ParentId = item.ParentId, Name = item.Name, IsDir = item.IsDir, Version = item.Version, Size = item.Size, Sha256 = item.Sha256 };
        Record(e, path);
        _state.Entries[item.Id] = e;
        // A new file in a pinned folder is pinned too.
        if (!item.IsDir && CloudFiles.IsPinned(dir))
        { try { _cloud.SetPinned(path, true); } catch (CloudFilesException) { } }
        Kick();   // an uploader may have been waiting for this parent to show up
    }

    private void UpdateLocal(Entry e, DriveItem item)
    {
        var oldPath = FullPath(e);
        var dir = ParentPath(item.ParentId);
        var newPath = Path.Combine(dir, item.Name);
        bool moved = e.ParentId != item.ParentId || e.Name != item.Name;
        if (moved)
        {
            // Rename in place: the placeholder and whatever has been downloaded stay put. A change
            // of letter case alone is renamed too, though the disk already finds the new name.
            if (File.Exists(oldPath) || Directory.Exists(oldPath))
            {
                Directory.CreateDirectory(dir);
                if (!File.Exists(newPath) && !Directory.Exists(newPath) || string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (e.IsDir) Directory.Move(oldPath, newPath); else File.Move(oldPath, newPath);
                }
            }
            e.ParentId = item.ParentId;
            e.Name = item.Name;
        }

        var path = FullPath(e);
        // An item that is missing locally, or could not be moved, gets a fresh placeholder at its
        // new place.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _cloud.CreatePlaceholder(Path.GetDirectoryName(path)!, e.Name, item.IsDir, item.Size, MtimeOf(item), item.Id, item.IsDir ? 0 : item.Version);
            e.Version = item.Version; e.Size = item.Size; e.Sha256 = item.Sha256;
            Record(e, path);
            return;
        }
        if (e.IsDir) return;   // folder metadata has nothing to pull down

        if (item.Version != e.Version || item.Sha256 != e.Sha256)
        {
            // e.Version stays at the old value, so the later upload names the version the edit was
            // based on.
            if (LocallyModified(e, path))
            {
                // Nothing is lost: our copy stays where it is and is sent as a new version of the node.
                Log?.Invoke($"\"{item.Name}\" changed here and on the host; both are kept.");
                return;
            }
            UpdateWithRetry(path, e.Id, item);
            e.Version = item.Version; e.Size = item.Size; e.Sha256 = item.Sha256;
            Record(e, path);
        }
    }

    private void UpdateWithRetry(string path, long id, DriveItem item)
    {
        for (int tries = 0; ; tries++)
        {
            // The pin is dropped across the replacement and put back afterwards.
            var pinned = CloudFiles.IsPinned(path);
            try
            {
                if (pinned) _cloud.SetPinned(path, false);
                _cloud.UpdatePlaceholder(path, id, item.Version, item.Size, MtimeOf(item), true, true);
                if (pinned) _cloud.SetPinned(path, true);
                return;
            }
            catch (CloudFilesException e) when (tries < 12 && e.ErrorCode == unchecked((int)0x80070187)) // ERROR_CLOUD_FILE_IN_USE
            {
                // The pin goes back on before waiting, so a file that is still in use is not left
                // unpinned.
                if (pinned) try { _cloud.SetPinned(path, true); } catch (CloudFilesException) { }
                Thread.Sleep(500);   // the app will release its handle; wait for it to
            }
        }
    }

    private void RemoveLocal(long id)
    {
        if (!_state.Entries.TryGetValue(id, out var e)) return;
        var path = FullPath(e);
        try
        {
            // A folder that still holds something, such as a kept local edit, throws IOException
            // here, so its entry stays.
            if (e.IsDir) { if (Directory.Exists(path)) Directory.Delete(path, recursive: false); }
            else if (File.Exists(path))
            {
                // Deleted remotely but edited here: keep the work. The next scan sends it again.
                if (LocallyModified(e, path))
                { Log?.Invoke($"\"{e.Name}\" was deleted on the host but changed here; it stays and is sent again."); return; }
                File.Delete(path);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { Log?.Invoke($"Could not remove \"{e.Name}\": {x.Message}"); return; }
        // The entry is only dropped once the local item is gone or was never there.
        _state.Entries.Remove(id);
    }

    private void Hydrate(FetchRequest req, long connection, long key)
    {
        try
        {
            // The range is widened to 4 KiB boundaries and at least 1 MiB, and sent in pieces of at
            // most the buffer size. A 2.5 MiB range goes out as 1 MiB, 1 MiB and 0.5 MiB at
            // increasing offsets.
            var (start, end) = CloudFiles.AlignedRange(req, 1 << 20);
            Stream stream;
            // The host call takes the last byte inclusively, hence end - 1.
            try { stream = _api.OpenAsync(req.ItemId, req.ItemVersion, start, end - 1).GetAwaiter().GetResult(); }
            catch (HostException e) when (e.Status == 404)
            {
                // That version is gone; take whatever the node is now.
                stream = _api.OpenAsync(req.ItemId, 0, start, end - 1).GetAwaiter().GetResult();
            }
            using (stream)
            {
                var buf = new byte[1 << 20];
                long at = start;
                while (at < end)
                {
                    int n = (int)Math.Min(buf.Length, end - at);
                    // If the stream ends early this throws, and the whole request is failed below.
                    stream.ReadExactly(buf, 0, n);
                    CloudFiles.Transfer(connection, key, req.RequestKey, buf, n, at);
                    at += n;
                }
            }
        }
        catch (Exception e)
        {
            Log?.Invoke($"Could not fetch file {req.ItemId}: {e.Message}");
            // A failure rejects the range the system asked for (req.Offset and req.Length), not
            // the widened one.
            CloudFiles.FailTransfer(connection, key, req.RequestKey, req.Offset, req.Length, unchecked((int)0xC0000185)); // STATUS_IO_DEVICE_ERROR
        }
    }

    // ---------------------------------------------------------- folder -> host

    public async Task ScanAsync()
    {
        if (_disposed || Paused != null) return;
        await _gate.WaitAsync();
        try
        {
            var seen = new HashSet<long>();
            byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in _state.Entries.Values) byPath[FullPath(e)] = e;

            // Folders first (shortest paths first), so a new file's parent is known to the host by the time it is uploaded.
            var dirs = Directory.EnumerateDirectories(_root, "*", SearchOption.AllDirectories)
                       .Where(p => !IgnoredPath(p)).OrderBy(p => p.Length).ToList();
            foreach (var d in dirs) await LocalItemAsync(d, isDir: true, seen);
            foreach (var f in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
                if (!IgnoredPath(f)) await LocalItemAsync(f, isDir: false, seen);

            // Anything that should exist but is gone: a local deletion.
            var gone = _state.Entries.Values.Where(e => !seen.Contains(e.Id)
                       && !File.Exists(FullPath(e)) && !Directory.Exists(FullPath(e))).ToList();
            // Pauses when 100 or more items vanish, or when at least 5 vanish and they make up a
            // fifth or more of the known items. With 30 known, 6 gone pauses (6*5=30) but 5 gone
            // does not (25<30). Nothing is deleted on the host and the state is not saved, and
            // every later scan returns at once until Resume clears Paused.
            if (gone.Count >= 100 || gone.Count >= 5 && gone.Count * 5 >= _state.Entries.Count)
            {
                Paused = $"{gone.Count} of {_state.Entries.Count} items vanished from the folder at once. Nothing was sent. Check the folder, then resume.";
                Log?.Invoke(Paused);
                return;
            }
            foreach (var e in gone.OrderByDescending(e => RelativePath(e).Length))
            {
                // RemoveWithChildren may already have dropped it along with a folder deleted
                // earlier in this loop.
                if (!_state.Entries.ContainsKey(e.Id)) continue;   // went with an ancestor
                try { await _api.DeleteAsync(e.Id); }
                catch (HostException ex) when (ex.Status is 403 or 404) { Log?.Invoke($"Could not delete \"{e.Name}\" on the host: {ex.Message}"); }
                RemoveWithChildren(e.Id);
            }
            KeepPinnedFiles();
            _state.Save();
        }
        catch (Exception e) when (e is HostException or HttpRequestException or TaskCanceledException or IOException)
        { Log?.Invoke("Could not send the folder's changes: " + e.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Files marked "always keep on this device" that hold none of their data are fetched,
    /// as long as they have no edits of our own.
    /// </summary>
    private void KeepPinnedFiles()
    {
        foreach (var e in _state.Entries.Values.Where(e => !e.IsDir).ToList())
        {
            var path = FullPath(e);
            try
            {
                if (File.Exists(path) && CloudFiles.IsPinned(path) && !CloudFiles.IsHydrated(path) && !LocallyModified(e, path))
                    _cloud.HydrateFile(path);
            }
            catch (Exception x) when (x is IOException or CloudFilesException or UnauthorizedAccessException)
            { Log?.Invoke($"Could not keep \"{e.Name}\" on this PC: {x.Message}"); }
        }
    }

    private Dictionary<string, Entry> byPath = new(StringComparer.OrdinalIgnoreCase);

    private bool IgnoredPath(string path)
        => Path.GetRelativePath(_root, path).Split('\\').Any(Ignored);

    private void RemoveWithChildren(long id)
    {
        // Children first, then the item itself.
        foreach (var c in _state.ChildrenOf(id).ToList()) RemoveWithChildren(c.Id);
        _state.Entries.Remove(id);
    }

    private long? ParentIdOfPath(string path)
    {
        var parent = Path.GetDirectoryName(path)!;
        if (string.Equals(parent.TrimEnd('\\'), _root, StringComparison.OrdinalIgnoreCase)) return 0;
        var id = CloudFiles.IdentityOf(parent);
        // The parent must be a placeholder with a known entry. Otherwise the item is left for a
        // later scan.
        return id != null && _state.Entries.ContainsKey(id.Value.Id) ? id.Value.Id : null;
    }

    private async Task LocalItemAsync(string path, bool isDir, HashSet<long> seen)
    {
        var name = Path.GetFileName(path);
        var id = CloudFiles.IdentityOf(path);
        var parentId = ParentIdOfPath(path);
        if (parentId == null) return;   // the placeholder walk has not reached this level yet

        Entry? e = null;
        if (id != null && _state.Entries.TryGetValue(id.Value.Id, out var known)) e = known;
        else if (!isDir && byPath.TryGetValue(path, out var byPlace) && !seen.Contains(byPlace.Id) && !byPlace.IsDir)
            e = byPlace;   // a known file found by its place rather than its identity
        if (e != null)
        {
            seen.Add(e.Id);
            var structural = e.ParentId != parentId || e.Name != name;
            if (structural)
            {
                try
                {
                    var moved = e.ParentId != parentId
                        ? await _api.MoveAsync(e.Id, parentId.Value, name)
                        : await _api.RenameAsync(e.Id, name);
                    // The host's reply decides the name, but an unusable name is replaced by the
                    // local one.
                    e.ParentId = moved.ParentId; e.Name = IsPlainName(moved.Name) ? moved.Name : name;
                }
                catch (HostException ex) { Log?.Invoke($"Could not rename \"{e.Name}\" on the host: {ex.Message}"); return; }
            }
            // Only files whose size or write time differ from the recorded values are sent again.
            if (!isDir && LocallyModified(e, path))
                await UploadAsync(path, parentId.Value, e);
            return;
        }
        if (isDir)
        {
            try
            {
                var node = await _api.CreateFolderAsync(parentId.Value, name);
                _cloud.ConvertToPlaceholder(path, node.Id, 0);
                _state.Entries[node.Id] = new Entry { Id = node.Id, ParentId = node.ParentId, Name = IsPlainName(node.Name) ? node.Name : name, IsDir = true };
                seen.Add(node.Id);
            }
            catch (HostException ex) { Log?.Invoke($"Could not make folder \"{name}\" on the host: {ex.Message}"); }
            return;
        }
        await UploadAsync(path, parentId.Value, null);
        // The new identity is marked seen so the new entry is not counted as a local deletion. A
        // failed upload leaves nothing to mark.
        var nid = CloudFiles.IdentityOf(path);
        if (nid != null) seen.Add(nid.Value.Id);
    }

    private async Task UploadAsync(string path, long parentId, Entry? existing)
    {
        try
        {
            Log?.Invoke($"sending \"{Path.GetFileName(path)}\" (node {existing?.Id ?? 0}, based on version {existing?.Version ?? 0})");
            UploadReply reply;
            // Sharing read, write and delete lets files that other programs still hold open be
            // sent.
            await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
            {
                // The reply carries the node and, on a lost race, the node we lost to.
                reply = await _api.UploadAsync(parentId, Path.GetFileName(path), fs,
                    existing?.Id ?? 0, existing?.Version ?? 0, File.GetLastWriteTimeUtc(path));
            }
            var item = reply.Node;

            var keep = path;
            if (reply.Conflict)
            {
                if (!IsPlainName(item.Name))
                {
                    Log?.Invoke($"Could not save \"{Path.GetFileName(path)}\" under the host's name \"{item.Name}\".");
                    return;
                }
                // Our copy is saved under the host's new name; the original name gets the other version back.
                keep = Path.Combine(Path.GetDirectoryName(path)!, item.Name);
                File.Move(path, keep);
                Log?.Invoke($"Saved as \"{item.Name}\" because someone else changed the same file.");
                // The host's copy only goes back under the original name when the node we lost to
                // is the one we had edited.
                if (existing != null && reply.ConflictWith is { } theirs && theirs.Id == existing.Id)
                {
                    _cloud.CreatePlaceholder(Path.GetDirectoryName(path)!, existing.Name, false, theirs.Size, MtimeOf(theirs), theirs.Id, theirs.Version);
                    existing.Version = theirs.Version; existing.Size = theirs.Size; existing.Sha256 = theirs.Sha256;
                    Record(existing, path);
                }
            }
            // The uploaded file is already the node's content: adopt it rather than throw it away and download it again.
            if (CloudFiles.IdentityOf(keep) != null) _cloud.UpdatePlaceholder(keep, item.Id, item.Version, null, null, false, true);
            else _cloud.ConvertToPlaceholder(keep, item.Id, item.Version);
            // On a conflict our bytes became another node, so a new entry is made and the existing
            // one stays with the original name.
            var e = existing != null && !reply.Conflict ? existing : new Entry { Id = item.Id };
            e.Id = item.Id; e.ParentId = item.ParentId; e.Name = IsPlainName(item.Name) ? item.Name : Path.GetFileName(keep); e.IsDir = false;
            e.Version = item.Version; e.Size = item.Size; e.Sha256 = item.Sha256;
            Record(e, keep);
            _state.Entries[item.Id] = e;
        }
        catch (HostException ex) { Log?.Invoke($"Could not send \"{Path.GetFileName(path)}\": {ex.Message}"); }
        catch (IOException ex) { Log?.Invoke($"Could not read \"{Path.GetFileName(path)}\" (in use?): {ex.Message}"); }
    }

    public int KnownItems => _state.Entries.Count;
    public long Seq => _state.Seq;
    public string Root => _root;

    public void Dispose()
    {
        // Set first so Kick and later pulls and scans stop.
        _disposed = true;
        _watcher?.Dispose();
        _debounce?.Dispose();
        _poll?.Dispose();
        _cloud.Dispose();
    }
}

// ----------------------------------------------------------------- state

public sealed class Entry
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsDir { get; set; }
    public long Version { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    public long LocalSize { get; set; }       // length when we last wrote this name ourselves
    public long LocalTicks { get; set; }      // last-write time then; a change since means the user edited it
}

/// <summary>
/// The version of each node the folder last agreed with, and the host's change sequence.
/// </summary>
public sealed class SyncState
{
    public long Seq { get; set; }
    public Dictionary<long, Entry> Entries { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore] public string? File { get; set; }

    public static SyncState Load(string file)
    {
        SyncState state;
        try
        {
            // A missing file, a null result or unreadable JSON all give an empty state starting
            // from Seq 0.
            state = (System.IO.File.Exists(file)
                      ? JsonSerializer.Deserialize<SyncState>(System.IO.File.ReadAllText(file))
                      : null) ?? new();
        }
        catch (JsonException) { state = new(); }
        state.File = file;
        return state;
    }

    public void Save()
    {
        if (File == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var tmp = File + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        // The state is written to a side file and moved over the old one, so an interrupted write
        // leaves the previous state intact.
        System.IO.File.Move(tmp, File, overwrite: true);
    }

    public IEnumerable<Entry> ChildrenOf(long parentId) => Entries.Values.Where(e => e.ParentId == parentId);
}
