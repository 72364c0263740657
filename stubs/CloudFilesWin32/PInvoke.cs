// Stand-in for the Windows.Win32.PInvoke class that the CsWin32 generator would make from the Windows SDK metadata: the cldapi.dll (cfapi.h) and kernel32.dll functions the sync calls, and only those; NuGet here does not serve the generator.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32;

internal static unsafe partial class PInvoke
{
    [DllImport("cldapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfGetSyncRootInfoByPath(string FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass,
        void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength);

    [DllImport("cldapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfRegisterSyncRoot(string SyncRootPath, in CF_SYNC_REGISTRATION Registration,
        in CF_SYNC_POLICIES Policies, CF_REGISTER_FLAGS RegisterFlags);

    [DllImport("cldapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfUnregisterSyncRoot(string SyncRootPath);

    [DllImport("cldapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfConnectSyncRoot(string SyncRootPath, CF_CALLBACK_REGISTRATION* CallbackTable,
        void* CallbackContext, CF_CONNECT_FLAGS ConnectFlags, CF_CONNECTION_KEY* ConnectionKey);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfExecute(in CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams);

    [DllImport("cldapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern HRESULT CfCreatePlaceholders(string BaseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray,
        uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, uint* EntriesProcessed);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfConvertToPlaceholder(SafeHandle FileHandle, void* FileIdentity, uint FileIdentityLength,
        CF_CONVERT_FLAGS ConvertFlags, long* ConvertUsn, NativeOverlapped* Overlapped);

    /// <summary>DehydrateRangeArray is a CF_FILE_RANGE*; the sync passes none.</summary>
    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfUpdatePlaceholder(SafeHandle FileHandle, CF_FS_METADATA* FsMetadata, void* FileIdentity,
        uint FileIdentityLength, void* DehydrateRangeArray, uint DehydrateRangeCount, CF_UPDATE_FLAGS UpdateFlags,
        long* UpdateUsn, NativeOverlapped* Overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfGetPlaceholderInfo(SafeHandle FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass,
        void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfSetInSyncState(SafeHandle FileHandle, CF_IN_SYNC_STATE InSyncState,
        CF_SET_IN_SYNC_FLAGS InSyncFlags, long* InSyncUsn);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfSetPinState(SafeHandle FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags,
        NativeOverlapped* Overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfDehydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length,
        CF_DEHYDRATE_FLAGS DehydrateFlags, NativeOverlapped* Overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    public static extern HRESULT CfHydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length,
        CF_HYDRATE_FLAGS HydrateFlags, NativeOverlapped* Overlapped);

    /// <summary>
    /// CreateFileW, taking the optional security attributes and template handle as null the way
    /// the generator's friendly overload does. An invalid handle comes back on failure, with the
    /// error in Marshal.GetLastWin32Error.
    /// </summary>
    public static SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode,
        SECURITY_ATTRIBUTES? lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition,
        FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, SafeHandle? hTemplateFile)
    {
        var sa = lpSecurityAttributes.GetValueOrDefault();
        return CreateFileW(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes.HasValue ? &sa : null,
            dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile?.DangerousGetHandle() ?? 0);
    }

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode,
        SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition,
        FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, nint hTemplateFile);
}
