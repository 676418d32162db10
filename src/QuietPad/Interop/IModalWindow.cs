/*
 * Binds the shell's modal window interface, whose Show returns its HRESULT as an int rather than
 * throwing on failure.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("b4db1657-70d7-485e-8e3e-6fcb5a5c1802")]
internal partial interface IModalWindow
{
    [PreserveSig] int Show(nint hwndOwner);
}
