using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;

using CF = Windows.Win32.Storage.CloudFilters;
using FS = Windows.Win32.Storage.FileSystem;

namespace TalneNia.Sync;

/// <summary>Windows asks for a file's bytes (&quot;read these bytes from the server&quot;).</summary>
public readonly record struct FetchRequest(
    long ItemId, long ItemVersion, long Offset, long Length, long FileSize, long RequestKey);

/// <summary>
/// THE CLOUD FILES API
///
/// How Lorrorix Drive becomes a real drive: the sync root registers itself
/// with Windows, from then on every file inside it is a placeholder. A
/// placeholder has a name, a size, a date and an ID. Its bytes are only
/// fetched from the server when something reads them. "Always Keep on
/// This Device" fetches and pins them.
/// </summary>
public sealed partial class CloudFiles : IDisposable
{
    /// <summary>
    /// Transfers run in chunks of this size; AlignedRange rounds fetch windows to it.
    /// </summary>
    public const int Align = 4096;
    /// <summary>
    /// Two 8-byte longs: item ID in bytes 0-7, item version in bytes 8-15.
    /// </summary>
    public const int IdentityLength = 16;                      // item ID + item version

    private const FileAttributes PinnedAttribute = (FileAttributes)0x80000;      // FILE_ATTRIBUTE_PINNED
    private const FileAttributes UnpinnedAttribute = (FileAttributes)0x100000;   // FILE_ATTRIBUTE_UNPINNED

    /// Called when Windows needs a file's bytes.
    public Action<FetchRequest, long, long>? OnFetch { get; set; } // (request, connectionKey, transferKey)

    private readonly string _root;
    private CF.CF_CONNECTION_KEY _key;
    private bool _connected;
    /// <summary>
    /// Its pointer is what Of turns back into this instance; Dispose frees it only if it was
    /// allocated.
    /// </summary>
    private GCHandle _self = default;

    public string Root => _root;

    public long ConnectionKey => _key.Value;

    /// <summary>
    /// A trailing backslash is dropped so later path comparisons line up: "C:\Data\" becomes
    /// "C:\Data".
    /// </summary>
    public CloudFiles(string root) => _root = Path.GetFullPath(root).TrimEnd('\\');

    // ==================================================================
    // REGISTER / CONNECT
    // ==================================================================

    /// True if some provider (any account) is registered for this folder.
    public static unsafe bool IsRegistered(string root)
    {
        // The buffer's contents are never read; only whether the call succeeds decides the answer.
        byte* buffer = stackalloc byte[512];
        uint returned;
        return PInvoke.CfGetSyncRootInfoByPath(Path.GetFullPath(root), 
            CF.CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC, buffer, 512, &returned).Succeeded;
    }

    public unsafe void Register(string providerName, string providerVersion,
                                Guid providerId, byte[] identity)
    {
        // CfRegisterSyncRoot needs the folder to exist.
        Directory.CreateDirectory(_root);
        // The pointers in the structs are valid only inside this fixed block, so the native call
        // has to happen here too.
        fixed (char* pName = providerName)
        fixed (char* pVersion = providerVersion)
        fixed (byte* pIdentity = identity)
        {
            var reg = new CF.CF_SYNC_REGISTRATION
            {
                StructSize = (uint)sizeof(CF.CF_SYNC_REGISTRATION),
                ProviderName = pName,
                ProviderVersion = pVersion,
                SyncRootIdentity = pIdentity,
                SyncRootIdentityLength = (uint)identity.Length,
                ProviderId = providerId,
            };
            var policies = new CF.CF_SYNC_POLICIES
            {
                StructSize = (uint)sizeof(CF.CF_SYNC_POLICIES),
                // Placeholders as stubs by default; files come alive on access or via "Pin".
                Hydration = new CF.CF_HYDRATION_POLICY
                {
                    Primary = CF.CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_PARTIAL,
                    Modifier = CF.CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_NONE,
                },
                Population = new CF.CF_POPULATION_POLICY
                {
                    Primary = CF.CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_FULL,
                    Modifier = CF.CF_POPULATION_POLICY_MODIFIER.CF_POPULATION_POLICY_MODIFIER_NONE,
                },
                InSync = CF.CF_INSYNC_POLICY.CF_INSYNC_POLICY_NONE,
                HardLink = CF.CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE,
                PlaceholderManagement = CF.CF_PLACEHOLDER_MANAGEMENT_POLICY.CF_PLACEHOLDER_MANAGEMENT_POLICY_DEFAULT,
            };
            // UPDATE lets a repeat registration of the same folder replace its settings instead of
            // failing; the root itself is not populated on demand and is marked in sync.
            Check(PInvoke.CfRegisterSyncRoot(_root, in reg, in policies,
                CF.CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE |
                CF.CF_REGISTER_FLAGS.CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT |
                CF.CF_REGISTER_FLAGS.CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT),
                "register the sync folder");
        }
    }

    /// <summary>
    /// The result is ignored, so unregistering a folder that is not registered does not throw.
    /// </summary>
    public static void Unregister(string root) => PInvoke.CfUnregisterSyncRoot(Path.GetFullPath(root));

    /// <summary>
    /// Opens the line Windows sends its requests through: from here on every read of bytes that
    /// are not on disk yet calls FetchDataCallback. The context handed over is _self's pointer,
    /// which Of turns back into this instance; Dispose disconnects.
    /// </summary>
    public unsafe void Connect()
    {
        if (!_self.IsAllocated)
            _self = GCHandle.Alloc(this);
        // Only the fetch is registered; a NONE entry ends the table (CF_CALLBACK_REGISTRATION_END).
        Callbacks[0] = new CF.CF_CALLBACK_REGISTRATION
        {
            Type = CF.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
            Callback = &FetchDataCallback,
        };
        Callbacks[1] = new CF.CF_CALLBACK_REGISTRATION { Type = CF.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE };
        CF.CF_CONNECTION_KEY key;
        fixed (CF.CF_CALLBACK_REGISTRATION* table = Callbacks)
            Check(PInvoke.CfConnectSyncRoot(_root, table, (void*)GCHandle.ToIntPtr(_self),
                                            CF.CF_CONNECT_FLAGS.CF_CONNECT_FLAG_NONE, &key), "connect to the sync folder");
        _key = key;
        _connected = true;
    }

    /// <summary>
    /// The callback table. It is pinned for the life of the process, as Windows may go on reading
    /// it after Connect returns.
    /// </summary>
    private static readonly CF.CF_CALLBACK_REGISTRATION[] Callbacks =
        GC.AllocateArray<CF.CF_CALLBACK_REGISTRATION>(2, pinned: true);

    // ==================================================================
    // CALLBACKS
    // ==================================================================

    private static unsafe CloudFiles? Of(void* context) =>
        context == null ? null : (CloudFiles?)GCHandle.FromIntPtr((nint)context).Target;

    /// <summary>
    /// Native code calls this directly, so no exception may escape; the outer try/catch turns every
    /// failure into a failed completion.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe void FetchDataCallback(CF.CF_CALLBACK_INFO* info, CF.CF_CALLBACK_PARAMETERS* p)
    {
        try
        {
            var self = Of(info->CallbackContext);
            // An identity shorter than 16 bytes cannot hold both longs, so the read is failed
            // instead of read past the end.
            if (self?.OnFetch == null || info->FileIdentityLength < IdentityLength)
            {
                Fail(info, unchecked((int)0xC000000D));        // STATUS_INVALID_PARAMETER
                return;
            }
            // Same layout as Identity(): ID at offset 0, version at offset 8.
            var ids = (long*)info->FileIdentity;
            var d = p->Anonymous.FetchData;
            var req = new FetchRequest(ids[0], ids[1], d.RequiredFileOffset, d.RequiredLength, info->FileSize, info->RequestKey);
            // Keys are copied out because info is only read inside the callback; the task below
            // runs after it has returned.
            var connection = info->ConnectionKey.Value;
            var transferKey = info->TransferKey;

            // The callback must not sit inside the network I/O itself.
            // "Run" returns immediately and executes the item on the
            // thread pool; the platform waits in the meantime and is
            // released by the operations that come after.
            _ = Task.Run(() =>
            {
                // The handler has to complete the request through Transfer or FailTransfer; if it
                // throws, the request is failed so the waiting read does not hang.
                try { self.OnFetch!(req, connection, transferKey); }
                catch (Exception) { FailTransfer(connection, transferKey, req.RequestKey, req.Offset, req.Length); }
            });
        }
        catch (Exception) { Fail(info, unchecked((int)0xC000000D)); }
    }

    /// <summary>
    /// Uses the keys straight from info, so it is only called from within the callback.
    /// </summary>
    private static unsafe void Fail(CF.CF_CALLBACK_INFO* info, int ntstatus)
    {
        var op = new CF.CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF.CF_OPERATION_INFO),
            Type = CF.CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = info->ConnectionKey,
            TransferKey = info->TransferKey,
            RequestKey = info->RequestKey,
        };
        var param = new CF.CF_OPERATION_PARAMETERS { ParamSize = (uint)sizeof(CF.CF_OPERATION_PARAMETERS) };
        param.Anonymous.TransferData.CompletionStatus = new Windows.Win32.Foundation.NTSTATUS(ntstatus);
        // Complete the request with a failure status and an empty buffer:
        // the platform then leaves the file as it was.
        param.Anonymous.TransferData.Length = 0;
        PInvoke.CfExecute(op, ref param);
    }

    /// <summary>
    /// Hands the bytes we fetched from the server to Windows, which then
    /// serves the read that was waiting for them. The offset has to match
    /// the request: the platform transfers in aligned chunks.
    /// </summary>
    public static unsafe void Transfer(long connection, long transferKey, long requestKey,
                                       byte[] data, int count, long offset)
    {
        // data stays pinned for the length of CfExecute, which reads straight from it.
        fixed (byte* p = data)
        {
            var op = new CF.CF_OPERATION_INFO
            {
                StructSize = (uint)sizeof(CF.CF_OPERATION_INFO),
                Type = CF.CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                ConnectionKey = new CF.CF_CONNECTION_KEY(connection),
                TransferKey = transferKey,
                RequestKey = requestKey,
            };
            var param = new CF.CF_OPERATION_PARAMETERS { ParamSize = (uint)sizeof(CF.CF_OPERATION_PARAMETERS) };
            param.Anonymous.TransferData.Buffer = p;
            param.Anonymous.TransferData.Offset = offset;
            // count is the number of valid bytes and may be less than data.Length.
            param.Anonymous.TransferData.Length = count;
            param.Anonymous.TransferData.CompletionStatus = new Windows.Win32.Foundation.NTSTATUS(0);
            var hr = PInvoke.CfExecute(op, ref param);
            if (hr.Value == unchecked((int)0x8007018E))
                return;                                   // the request was canceled meanwhile (Explorer moved on or closed), no fault
            Check(hr, "hand the file's bytes to Windows");
        }
    }

    /// <summary>
    /// Completes a pending read with failure instead, so the requester
    /// gets an error instead of hanging forever.
    /// </summary>
    public static unsafe void FailTransfer(long connection, long transferKey, long requestKey, 
                                           long offset, long length, int ntstatus = unchecked((int)0xC000000D))
    {
        var op = new CF.CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF.CF_OPERATION_INFO),
            Type = CF.CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = new CF.CF_CONNECTION_KEY(connection),
            TransferKey = transferKey,
            RequestKey = requestKey,
        };
        var param = new CF.CF_OPERATION_PARAMETERS { ParamSize = (uint)sizeof(CF.CF_OPERATION_PARAMETERS) };
        // Unless the caller passes another status, the read fails with STATUS_INVALID_PARAMETER.
        param.Anonymous.TransferData.CompletionStatus = new Windows.Win32.Foundation.NTSTATUS(ntstatus);
        param.Anonymous.TransferData.Offset = offset;
        param.Anonymous.TransferData.Length = Math.Max(length, Align);
        PInvoke.CfExecute(op, ref param);
    }

    // ==================================================================
    // PLACEHOLDERS
    // ==================================================================

    static public byte[] Identity(long id, long version)
    {
        // Written in machine byte order, which ReadIdentity reads back the same way: id 5 and
        // version 2 give 05 00 00 00 00 00 00 00 02 00 00 00 00 00 00 00.
        var b = new byte[IdentityLength];
        BitConverter.TryWriteBytes(b.AsSpan(0, 8), id);
        BitConverter.TryWriteBytes(b.AsSpan(8, 8), version);
        return b;
    }

    static public (long Id, long Version)? ReadIdentity(byte[] b)
    {
        // Shorter input gives null; bytes past the first 16 are ignored.
        if (b.Length < IdentityLength)
            return null;

        return (BitConverter.ToInt64(b, 0), BitConverter.ToInt64(b, 8));
    }

    /// All four times set to the given UTC moment.
    static FS.FILE_BASIC_INFO Basic(bool isDir, DateTime mtimeUtc)
    {
        // Creation, access, write and change time all get this one moment.
        var t = mtimeUtc.ToFileTimeUtc();
        return new FS.FILE_BASIC_INFO
        {
            CreationTime = t, 
            LastAccessTime = t, 
            LastWriteTime = t, 
            ChangeTime = t,
            FileAttributes = isDir ? (uint)FileAttributes.Directory : (uint)FileAttributes.Normal,
        };
    }

    private static SafeFileHandle Open(string path, bool write)
    {
        // BACKUP_SEMANTICS: needed to open a folder itself.
        var isDir = Directory.Exists(path);
        // All share modes are granted so the open does not clash with programs that already hold
        // the file.
        var h = PInvoke.CreateFile(
            path, write ? 0x180u : 0x80u,                          // FILE_READ_ATTRIBUTES, plus FILE_WRITE_ATTRIBUTES for changes
            FS.FILE_SHARE_MODE.FILE_SHARE_READ | FS.FILE_SHARE_MODE.FILE_SHARE_DELETE | FS.FILE_SHARE_MODE.FILE_SHARE_WRITE,
            null, FS.FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            isDir ? FS.FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_BACKUP_SEMANTICS
                  : FS.FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL, null);
        if (h.IsInvalid)
            throw new IOException("Cannot open " + path, Marshal.GetLastWin32Error());
        return h;
    }

    /// <summary>
    /// Makes a placeholder called name inside dir: name, size, date and the item's ID and
    /// version, but no bytes. It starts out in sync; a folder is marked as fully listed, because
    /// what it holds comes from the host's changes, never from Windows asking for it.
    /// </summary>
    public unsafe void CreatePlaceholder(string dir, string name, bool isDir, long size, DateTime mtimeUtc,
                                         long id, long version)
    {
        fixed (char* pName = name)
        fixed (byte* pid = Identity(id, version))
        {
            var info = new CF.CF_PLACEHOLDER_CREATE_INFO
            {
                RelativeFileName = pName,
                FsMetadata = new CF.CF_FS_METADATA { BasicInfo = Basic(isDir, mtimeUtc), FileSize = isDir ? 0 : size },
                FileIdentity = pid,
                FileIdentityLength = IdentityLength,
                Flags = CF.CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC |
                        (isDir ? CF.CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0),
            };
            uint done;
            Check(PInvoke.CfCreatePlaceholders(dir, &info, 1, CF.CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, &done),
                  "create the placeholder");
            // The entry carries its own result beside the call's.
            Check(info.Result, "create the placeholder");
        }
    }

    /// <summary>
    /// Gives a placeholder the item's ID and version and, when size and date are passed, the
    /// host's metadata (without them the metadata stays as it is). dehydrate drops the bytes on
    /// disk, so the next read fetches the new version; markInSync sets the mark SetInSync
    /// describes.
    /// </summary>
    public unsafe void UpdatePlaceholder(string path, long id, long version, long? size, DateTime? mtimeUtc,
                                         bool dehydrate, bool markInSync)
    {
        using var h = Open(path, write: true);
        var withMeta = size != null && mtimeUtc != null;
        var meta = withMeta
            ? new CF.CF_FS_METADATA { BasicInfo = Basic(Directory.Exists(path), mtimeUtc!.Value), FileSize = size!.Value }
            : default;
        var flags = (dehydrate ? CF.CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE : 0) |
                    (markInSync ? CF.CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC : 0);
        fixed (byte* pid = Identity(id, version))
            Check(PInvoke.CfUpdatePlaceholder(h, withMeta ? &meta : null, pid, IdentityLength,
                                              null, 0, flags, null, null), "update the placeholder");
    }

    /// <summary>
    /// The ID and version a placeholder carries (see Identity). Null for a plain file or folder
    /// that is no placeholder yet, for an identity too short to hold both, and for a path that
    /// cannot be opened, such as one that is gone.
    /// </summary>
    public static unsafe (long Id, long Version)? IdentityOf(string path)
    {
        try
        {
            using var h = Open(path, write: false);
            // The basic info is followed by the identity's bytes; 512 leaves room for far more
            // than ours.
            byte* buffer = stackalloc byte[512];
            uint returned;
            if (PInvoke.CfGetPlaceholderInfo(h, CF.CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_BASIC,
                                             buffer, 512, &returned).Failed)
                return null;
            var info = (CF.CF_PLACEHOLDER_BASIC_INFO*)buffer;
            return ReadIdentity(new ReadOnlySpan<byte>(info->FileIdentity, (int)info->FileIdentityLength).ToArray());
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns an existing plain file or folder into a placeholder carrying
    /// the item's ID and version, then brings its metadata up to date and
    /// marks it in sync.
    /// </summary>
    public unsafe void ConvertToPlaceholder(string path, long id, long version)
    {
        using var h = Open(path, write: true);
        fixed (byte* pid = Identity(id, version))
        {
            // The identity array is pinned only for this call; the platform stores its own copy
            // with the placeholder.
            var hr = PInvoke.CfConvertToPlaceholder(h, pid, IdentityLength,
                                                    CF.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE, null, null);
            // Already a placeholder / already converted: fine, what we wanted is there.
            if (hr.Failed && hr.Value != unchecked((int)0x8007017C))
                Check(hr, "turn the file into a placeholder");
        }
        // Runs whether the file was just converted or was already a placeholder, so its metadata
        // is brought up to date either way.
        UpdatePlaceholder(path, id, version, null, null, false, true);
    }

    /// <summary>
    /// "In sync" is the mark Windows and the desktop app read: a clean
    /// stub carries it; a local change removes it until the upload lands.
    /// </summary>
    public unsafe void SetInSync(string path, bool inSync)
    {
        using var h = Open(path, write: true);
        Check(PInvoke.CfSetInSyncState(h, inSync ? CF.CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC
                                                 : CF.CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC,
                                       CF.CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, null),
              "mark the file's sync state");
    }

    /// <summary>
    /// Which part of a file is fetched for a read: the aligned window the
    /// requested bytes fall into, grown to at least *readAhead* (capped at
    /// the file's size) - the "progressive throughput": the next read of a
    /// sequential stream lands in bytes that have already arrived.
    /// </summary>
    static public (long Offset, long End) AlignedRange(FetchRequest r, long readAhead = 1024 * 1024)
    {
        // The window starts at the aligned offset and reaches at least readAhead past it. Offset
        // 5000, length 100, 10 MB file: start 4096, end 4096 + 1,048,576 = 1,052,672.
        var end = Math.Min(r.FileSize, Math.Max(r.Offset + r.Length, r.Offset - r.Offset % Align + readAhead));
        // Example: an end of 1,050,000 is 1424 past a chunk boundary and rounds up to 1,052,672.
        // The last chunk of the file is left ending at FileSize, which may be unaligned.
        if (end < r.FileSize) end += (Align - end % Align) % Align;     // keep interior chunks aligned
        // The start is rounded down (5000 → 4096); the second value is the window's end, capped
        // again because rounding up can overshoot FileSize.
        return (r.Offset - r.Offset % Align, Math.Min(end, r.FileSize));
    }

    static public bool IsHydrated(string path)                 // really on local disk: neither offline nor to be recalled
    {
        // Throws if the path is missing. Any one of the three bits means some bytes still live
        // only on the server.
        var attributes = File.GetAttributes(path);
        // Offline | RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS
        return (attributes & (FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000)) == 0;
    }

    static public bool IsPinned(string path)
    {
        // "Always keep on this device"
        try 
        {
            // A missing or unreadable file counts as not pinned instead of throwing.
            return (File.GetAttributes(path) & PinnedAttribute) != 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    static public bool IsUnpinned(string path)
    {
        // "Free up space" was asked for
        try 
        {
            // As in IsPinned, an IOException counts as not unpinned.
            return (File.GetAttributes(path) & UnpinnedAttribute) != 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public unsafe void SetPinned(string path, bool pinned)
    {
        using var h = Open(path, write: true);
        Check(PInvoke.CfSetPinState(h, pinned ? CF.CF_PIN_STATE.CF_PIN_STATE_PINNED : CF.CF_PIN_STATE.CF_PIN_STATE_UNPINNED,
                             CF.CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, null), "set the pin state");
    }

    /// <summary>Removes the local bytes again (cloud icon instead of checkmark), the server still has the file.</summary>
    public unsafe void FreeUp(string path)
    {
        // The pin is removed first: a pinned placeholder keeps its bytes, so dropping them would
        // fail.
        SetPinned(path, false);
        using var h = Open(path, write: true);
        // Offset 0 and length -1 cover the whole file, up to its end.
        Check(PInvoke.CfDehydratePlaceholder(h, 0, -1, CF.CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE, null), "free up the space");
    }

    public unsafe void HydrateFile(string path)    // downloads the whole file now
    {
        // Opened for reading data, not just attributes as in Open.
        var h = PInvoke.CreateFile(path, 0x80000000u,                    // GENERIC_READ
                                   FS.FILE_SHARE_MODE.FILE_SHARE_READ | FS.FILE_SHARE_MODE.FILE_SHARE_WRITE | FS.FILE_SHARE_MODE.FILE_SHARE_DELETE,
                                   null, FS.FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                                   FS.FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL, null);
        if (h.IsInvalid)
            throw new IOException("Cannot open " + path, Marshal.GetLastWin32Error());

        using (h)
            Check(PInvoke.CfHydratePlaceholder(h, 0, -1, CF.CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE, null), "download the file");
    }

    private static void Check(Windows.Win32.Foundation.HRESULT hr, string what)
    {
        // Every failed HRESULT becomes a CloudFilesException carrying the code, shown in hex as in
        // "(0x8007017C)".
        if (hr.Failed)
            throw new CloudFilesException($"Windows could not {what} (0x{hr.Value:X8}).", hr.Value);
    }

    public void Dispose()
    {
        // A second Dispose does nothing: the flag is cleared here and the handle is freed only
        // while allocated.
        if (_connected)
        {
            PInvoke.CfDisconnectSyncRoot(_key);
            _connected = false;
        }
        if (_self.IsAllocated)
            _self.Free();
    }

    public static string? LastInfo = "";
}

/// <summary>A Cloud Files call that Windows refused; not an IOException, so callers catch it apart.</summary>
public sealed class CloudFilesException : Exception
{
    /// <summary>
    /// ErrorCode is the HRESULT the call returned, such as 0x80070187 (ERROR_CLOUD_FILE_IN_USE).
    /// </summary>
    public CloudFilesException(string message, int hresult) : base(message) => ErrorCode = hresult;
    public int ErrorCode { get; }
}
