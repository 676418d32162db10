using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid( "84BCCD23-5FDE-4CDB-AEA4-AF64B83D78AB")]
internal partial interface IFileSaveDialog : IFileDialog
{
    /// <summary>
    /// Members follow the inherited IFileDialog slots in vtable order, so adding, removing or
    /// reordering any of them shifts every later call.
    /// </summary>
    void SetSaveAsItem( IShellItem p0 );
    void SetProperties( nint p0 );
    void SetCollectedProperties( nint p0, int p1 );
    void GetProperties( out nint p0 );
    void ApplyProperties( IShellItem p0, nint p1, nint p2, nint p3 );
}
