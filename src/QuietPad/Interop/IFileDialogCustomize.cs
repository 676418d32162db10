/*
 * Binds the shell's file dialog customization interface through source-generated COM interop, so
 * callers can add their own numbered controls to a common file dialog. These include buttons,
 * check boxes, combo boxes, radio lists and edit boxes. Strings are marshalled as UTF-16, and a
 * failing HRESULT from any method is raised as an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace QuietPad.Interop;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("e6fdd21a-163f-4975-9c8c-a69f1ba37034")]
internal partial interface IFileDialogCustomize
{
    /// <summary>
    /// Methods must stay in the native vtable order, since reordering or removing one sends calls
    /// to the wrong slot.
    /// </summary>
    void EnableOpenDropDown(uint dwIDCtl);
    void AddMenu(uint dwIDCtl, string pszLabel);
    void AddPushButton(uint dwIDCtl, string pszLabel);
    void AddComboBox(uint dwIDCtl);
    void AddRadioButtonList(uint dwIDCtl);
    /// <summary>
    /// Check states travel as Win32 BOOL ints, where zero means unchecked and any other value means
    /// checked.
    /// </summary>
    void AddCheckButton(uint dwIDCtl, string pszLabel, int bChecked);
    void AddEditBox(uint dwIDCtl, string pszText);
    void AddSeparator(uint dwIDCtl);
    void AddText(uint dwIDCtl, string pszText);
    void SetControlLabel(uint dwIDCtl, string pszLabel);
    void GetControlState(uint dwIDCtl, out uint pdwState);
    void SetControlState(uint dwIDCtl, uint dwState);
    /// <summary>
    /// Returns a raw, unmarshalled text pointer that the caller must read and free itself.
    /// </summary>
    void GetEditBoxText(uint dwIDCtl, out nint ppszText);
    void SetEditBoxText(uint dwIDCtl, string pszText);
    void GetCheckButtonState(uint dwIDCtl, out int pbChecked);
    void SetCheckButtonState(uint dwIDCtl, int bChecked);
    void AddControlItem(uint dwIDCtl, uint dwIDItem, string pszLabel);
    void RemoveControlItem(uint dwIDCtl, uint dwIDItem);
    void RemoveAllControlItems(uint dwIDCtl);
    void GetControlItemState(uint dwIDCtl, uint dwIDItem, out uint pdwState);
    void SetControlItemState(uint dwIDCtl, uint dwIDItem, uint dwState);
    void GetSelectedControlItem(uint dwIDCtl, out uint pdwIDItem);
    void SetSelectedControlItem(uint dwIDCtl, uint dwIDItem);
    void StartVisualGroup(uint dwIDCtl, string pszLabel);
    void EndVisualGroup();
    void MakeProminent(uint dwIDCtl);
    void SetControlItemText(uint dwIDCtl, uint dwIDItem, string pszLabel);
}
