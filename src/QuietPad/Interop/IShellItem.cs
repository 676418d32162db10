/*
 * Binds the shell item interface for reaching an item's parent, display name, attributes, handlers
 * and ordering. Strings are marshalled as UTF-16, and failing HRESULTs are thrown as exceptions.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    void BindToHandler(nint pbc, in Guid bhid, in Guid riid, out nint ppv);
    void GetParent(out IShellItem? ppsi);
    void GetDisplayName(uint sigdnName, out string? ppszName);
    void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
    void Compare(IShellItem psi, uint hint, out int piOrder);
}
