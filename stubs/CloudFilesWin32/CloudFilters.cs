// Stand-in for the Windows.Win32.Storage.CloudFilters types (cfapi.h) that the CsWin32 generator would make from the Windows SDK metadata, laid out as the SDK defines them, with the values the sync uses; NuGet here does not serve the generator.
#pragma warning disable CS0649 // the fields Windows fills in are never assigned here
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32.Storage.CloudFilters;

/// <summary>The opaque key CfConnectSyncRoot hands out for one connection.</summary>
internal readonly struct CF_CONNECTION_KEY
{
    public readonly long Value;
    public CF_CONNECTION_KEY(long value) => Value = value;
}

internal enum CF_SYNC_ROOT_INFO_CLASS
{
    CF_SYNC_ROOT_INFO_BASIC = 0,
}

internal enum CF_HYDRATION_POLICY_PRIMARY : ushort
{
    CF_HYDRATION_POLICY_PARTIAL = 0,
}

[Flags]
internal enum CF_HYDRATION_POLICY_MODIFIER : ushort
{
    CF_HYDRATION_POLICY_MODIFIER_NONE = 0,
}

internal enum CF_POPULATION_POLICY_PRIMARY : ushort
{
    CF_POPULATION_POLICY_FULL = 2,
}

[Flags]
internal enum CF_POPULATION_POLICY_MODIFIER : ushort
{
    CF_POPULATION_POLICY_MODIFIER_NONE = 0,
}

[Flags]
internal enum CF_INSYNC_POLICY : uint
{
    CF_INSYNC_POLICY_NONE = 0,
}

[Flags]
internal enum CF_HARDLINK_POLICY
{
    CF_HARDLINK_POLICY_NONE = 0,
}

[Flags]
internal enum CF_PLACEHOLDER_MANAGEMENT_POLICY
{
    CF_PLACEHOLDER_MANAGEMENT_POLICY_DEFAULT = 0,
}

/// <summary>
/// Unlike the SDK's enum, this one has no NONE member; registering with no flags is a plain 0.
/// </summary>
[Flags]
internal enum CF_REGISTER_FLAGS
{
    CF_REGISTER_FLAG_UPDATE = 0x1,
    CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2,
    CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4,
}

/// <summary>
/// The SDK's enum has a member for each callback; only fetch data is named here, so registering any
/// other takes a cast.
/// </summary>
internal enum CF_CALLBACK_TYPE
{
    CF_CALLBACK_TYPE_FETCH_DATA = 0,
    CF_CALLBACK_TYPE_NONE = -1,                                  // 0xffffffff, ends the callback table
}

[Flags]
internal enum CF_CONNECT_FLAGS
{
    CF_CONNECT_FLAG_NONE = 0,
}

internal enum CF_OPERATION_TYPE
{
    CF_OPERATION_TYPE_TRANSFER_DATA = 0,
}

[Flags]
internal enum CF_CREATE_FLAGS
{
    CF_CREATE_FLAG_NONE = 0,
}

/// <summary>
/// As with the register flags, the SDK's NONE (0) is missing here, as are SUPERSEDE and
/// ALWAYS_FULL.
/// </summary>
[Flags]
internal enum CF_PLACEHOLDER_CREATE_FLAGS
{
    CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1,
    CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
}

[Flags]
internal enum CF_CONVERT_FLAGS
{
    CF_CONVERT_FLAG_NONE = 0,
}

/// <summary>
/// The SDK's NONE (0), VERIFY_IN_SYNC and its other update flags are missing; only these two are
/// named.
/// </summary>
[Flags]
internal enum CF_UPDATE_FLAGS
{
    CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2,
    CF_UPDATE_FLAG_DEHYDRATE = 0x4,
}

internal enum CF_PLACEHOLDER_INFO_CLASS
{
    CF_PLACEHOLDER_INFO_BASIC = 0,
}

internal enum CF_IN_SYNC_STATE
{
    CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
    CF_IN_SYNC_STATE_IN_SYNC = 1,
}

[Flags]
internal enum CF_SET_IN_SYNC_FLAGS
{
    CF_SET_IN_SYNC_FLAG_NONE = 0,
}

/// <summary>
/// The SDK also names UNSPECIFIED (0), EXCLUDED and INHERIT; a pin state of one of those, read back
/// from CF_PLACEHOLDER_BASIC_INFO, has no name in this stub.
/// </summary>
internal enum CF_PIN_STATE
{
    CF_PIN_STATE_PINNED = 1,
    CF_PIN_STATE_UNPINNED = 2,
}

[Flags]
internal enum CF_SET_PIN_FLAGS
{
    CF_SET_PIN_FLAG_NONE = 0,
}

[Flags]
internal enum CF_DEHYDRATE_FLAGS
{
    CF_DEHYDRATE_FLAG_NONE = 0,
}

[Flags]
internal enum CF_HYDRATE_FLAGS
{
    CF_HYDRATE_FLAG_NONE = 0,
}

internal unsafe struct CF_SYNC_REGISTRATION
{
    public uint StructSize;
    public char* ProviderName;
    public char* ProviderVersion;
    public void* SyncRootIdentity;
    public uint SyncRootIdentityLength;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public Guid ProviderId;
}

internal struct CF_HYDRATION_POLICY
{
    public CF_HYDRATION_POLICY_PRIMARY Primary;
    public CF_HYDRATION_POLICY_MODIFIER Modifier;
}

internal struct CF_POPULATION_POLICY
{
    public CF_POPULATION_POLICY_PRIMARY Primary;
    public CF_POPULATION_POLICY_MODIFIER Modifier;
}

internal struct CF_SYNC_POLICIES
{
    public uint StructSize;
    public CF_HYDRATION_POLICY Hydration;
    public CF_POPULATION_POLICY Population;
    public CF_INSYNC_POLICY InSync;
    public CF_HARDLINK_POLICY HardLink;
    public CF_PLACEHOLDER_MANAGEMENT_POLICY PlaceholderManagement;
}

internal unsafe struct CF_CALLBACK_REGISTRATION
{
    public CF_CALLBACK_TYPE Type;
    public delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void> Callback;
}

internal unsafe struct CF_CALLBACK_INFO
{
    public uint StructSize;
    public CF_CONNECTION_KEY ConnectionKey;
    public void* CallbackContext;
    public char* VolumeGuidName;
    public char* VolumeDosName;
    public uint VolumeSerialNumber;
    public long SyncRootFileId;
    public void* SyncRootIdentity;
    public uint SyncRootIdentityLength;
    public long FileId;
    public long FileSize;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public char* NormalizedPath;
    public long TransferKey;                                     // CF_TRANSFER_KEY
    public byte PriorityHint;
    public void* CorrelationVector;                              // CORRELATION_VECTOR*
    public void* ProcessInfo;                                    // CF_PROCESS_INFO*
    public long RequestKey;                                      // CF_REQUEST_KEY
}

/// <summary>Only the FetchData arm of the union is declared; it is also the union's largest, so the size is the SDK's.</summary>
internal struct CF_CALLBACK_PARAMETERS
{
    public uint ParamSize;
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)] public _FetchData_e__Struct FetchData;

        internal struct _FetchData_e__Struct
        {
            public int Flags;                                    // CF_CALLBACK_FETCH_DATA_FLAGS
            public long RequiredFileOffset;
            public long RequiredLength;
            public long OptionalFileOffset;
            public long OptionalLength;
            public long LastDehydrationTime;
            public int LastDehydrationReason;                    // CF_CALLBACK_DEHYDRATION_REASON
        }
    }
}

internal unsafe struct CF_OPERATION_INFO
{
    public uint StructSize;
    public CF_OPERATION_TYPE Type;
    public CF_CONNECTION_KEY ConnectionKey;
    public long TransferKey;                                     // CF_TRANSFER_KEY
    public void* CorrelationVector;                              // const CORRELATION_VECTOR*
    public void* SyncStatus;                                     // const CF_SYNC_STATUS*
    public long RequestKey;                                      // CF_REQUEST_KEY
}

/// <summary>Only the TransferData arm of the union is declared; the union keeps the size of its largest arm (RetrieveData, 40 bytes).</summary>
internal struct CF_OPERATION_PARAMETERS
{
    public uint ParamSize;
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)] public _TransferData_e__Struct TransferData;

        internal unsafe struct _TransferData_e__Struct
        {
            public int Flags;                                    // CF_OPERATION_TRANSFER_DATA_FLAGS
            public NTSTATUS CompletionStatus;
            public void* Buffer;
            public long Offset;
            public long Length;
        }
    }
}

internal struct CF_FS_METADATA
{
    public FILE_BASIC_INFO BasicInfo;
    public long FileSize;
}

internal unsafe struct CF_PLACEHOLDER_CREATE_INFO
{
    public char* RelativeFileName;
    public CF_FS_METADATA FsMetadata;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public CF_PLACEHOLDER_CREATE_FLAGS Flags;
    public HRESULT Result;
    public long CreateUsn;                                       // USN
}

/// <summary>FileIdentity runs on past the struct for FileIdentityLength bytes.</summary>
internal unsafe struct CF_PLACEHOLDER_BASIC_INFO
{
    public CF_PIN_STATE PinState;
    public CF_IN_SYNC_STATE InSyncState;
    public long FileId;
    public long SyncRootFileId;
    public uint FileIdentityLength;
    public fixed byte FileIdentity[1];
}
