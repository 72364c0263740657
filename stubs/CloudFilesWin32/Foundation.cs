// Stand-in for the Windows.Win32.Foundation types (HRESULT, NTSTATUS) that the CsWin32 generator would make from the Windows SDK metadata; NuGet here does not serve the generator.
namespace Windows.Win32.Foundation;

/// <summary>HRESULT (winerror.h): a negative value is a failure.</summary>
internal readonly struct HRESULT
{
    public readonly int Value;
    public HRESULT(int value) => Value = value;
    public bool Failed => Value < 0;
    public bool Succeeded => Value >= 0;
}

/// <summary>NTSTATUS (ntdef.h): the status a Cloud Files request is completed with.</summary>
internal readonly struct NTSTATUS
{
    public readonly int Value;
    public NTSTATUS(int value) => Value = value;
}
