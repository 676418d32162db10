/*
 * Declares the COM save-dialog interface for source-generated marshalling, adding its methods
 * after those inherited from IFileDialog.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid( "84BCCD23-5FDE-4CDB-AEA4-AF64B83D78AB")]
internal partial interface IFileSaveDialog : IFileDialog
{
    /// <summary>
    /// Declaration order sets each vtable slot, so reordering breaks calls.
    /// </summary>
    void SetSaveAsItem( IShellItem psi );
    void SetProperties( nint pStore );
    void SetCollectedProperties( nint pList, int fAppendDefault );
    void GetProperties( out nint ppStore );
    void ApplyProperties( IShellItem psi, nint pStore, nint hwnd, nint pSink );
}
