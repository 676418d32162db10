/*
 * Declares the shell's file-dialog COM interface for source-generated COM interop. Strings cross
 * as UTF-16, and the Guid attribute supplies the interface id that casts and QueryInterface calls
 * ask for.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
internal partial interface IFileDialog : IModalWindow
{
    /// <summary>
    /// Members follow the Windows SDK's IFileDialog vtable order after IModalWindow's Show, so none may
    /// be reordered, inserted or removed.
    /// </summary>
    void SetFileTypes(uint cFileTypes, nint rgFilterSpec);
    void SetFileTypeIndex(uint iFileType);
    void GetFileTypeIndex(out uint piFileType);
    void Advise(nint pfde, out uint pdwCookie);
    void Unadvise(uint dwCookie);
    void SetOptions(uint fos);
    void GetOptions(out uint pfos);
    void SetDefaultFolder(IShellItem psi);
    void SetFolder(IShellItem psi);
    void GetFolder(out IShellItem? ppsi);
    void GetCurrentSelection(out IShellItem? ppsi);
    void SetFileName(string pszName);
    void GetFileName(out string? pszName);
    void SetTitle(string pszTitle);
    void SetOkButtonLabel(string pszText);
    void SetFileNameLabel(string pszLabel);
    /// <summary>
    /// Meaningful only after Show has succeeded; the item names the file the user chose.
    /// </summary>
    void GetResult(out IShellItem ppsi);
    void AddPlace(IShellItem psi, int fdap);
    void SetDefaultExtension(string pszDefaultExtension);
    void Close(int hr);
    /// <summary>
    /// The in parameter passes the Guid by reference, matching the native REFGUID.
    /// </summary>
    void SetClientGuid(in Guid guid);
    void ClearClientData();
    void SetFilter(nint pFilter);
}
