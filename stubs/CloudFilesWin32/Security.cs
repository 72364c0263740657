// Stand-in for the Windows.Win32.Security.SECURITY_ATTRIBUTES struct (minwinbase.h) that the CsWin32 generator would make from the Windows SDK metadata; CreateFile takes it, the sync passes none.
namespace Windows.Win32.Security;

internal unsafe struct SECURITY_ATTRIBUTES
{
    public uint nLength;
    public void* lpSecurityDescriptor;
    public int bInheritHandle;                                   // BOOL
}
