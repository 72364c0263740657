// Stand-in for the Windows.Win32.Storage.FileSystem types (fileapi.h, winbase.h) that the CsWin32 generator would make from the Windows SDK metadata, with the values the sync uses; NuGet here does not serve the generator.
namespace Windows.Win32.Storage.FileSystem;

/// <summary>FILE_BASIC_INFO: times as FILETIME ticks (LARGE_INTEGER), attributes as FILE_ATTRIBUTE_* bits.</summary>
internal struct FILE_BASIC_INFO
{
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}

[Flags]
internal enum FILE_SHARE_MODE : uint
{
    FILE_SHARE_READ = 0x1,
    FILE_SHARE_WRITE = 0x2,
    FILE_SHARE_DELETE = 0x4,
}

internal enum FILE_CREATION_DISPOSITION : uint
{
    OPEN_EXISTING = 3,
}

[Flags]
internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
{
    FILE_ATTRIBUTE_NORMAL = 0x80,
    FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
}
