using System.Runtime.InteropServices;

namespace MultiServerSync.Services;

/// <summary>
/// Multi-select file dialog built on the shell's <c>IFileOpenDialog</c>; the
/// picked paths are collected when the user confirms the dialog.
/// </summary>
public static class LocalPicker
{
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint count, IntPtr types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IFileDialogEvents events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IntPtr folder);
        void SetFolder(IntPtr folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IntPtr place, int where);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid client);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetPropertyStore(uint flags, ref Guid riid, out IntPtr result);
        void GetPropertyDescriptionList(IntPtr key, ref Guid riid, out IntPtr result);
        void GetAttributes(uint option, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
        void EnumItems(out IntPtr enumerator);
    }

    [ComImport, Guid("973510db-7d7f-452b-8975-74a85828d354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogEvents
    {
        [PreserveSig] int OnFileOk(IntPtr dialog);
        [PreserveSig] int OnFolderChanging(IntPtr dialog, IntPtr folder);
        void OnFolderChange(IntPtr dialog);
        void OnSelectionChange(IntPtr dialog);
        void OnShareViolation(IntPtr dialog, IntPtr item, out int response);
        void OnTypeChange(IntPtr dialog);
        void OnOverwrite(IntPtr dialog, IntPtr item, out int response);
    }

    [ComImport, Guid("36116642-D713-4B97-9B83-7484A9D00433"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogControlEvents
    {
        void OnItemSelected(IntPtr customize, uint control, uint item);
        void OnButtonClicked(IntPtr customize, uint control);
        void OnCheckButtonToggled(IntPtr customize, uint control, bool state);
        void OnControlActivating(IntPtr customize, uint control);
    }

    [ComImport, Guid("e6fdd21a-163f-4975-9c8c-a69f1ba37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogCustomize
    {
        void EnableOpenDropDown(uint control);
        void AddMenu(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void AddPushButton(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void AddComboBox(uint control);
        void AddRadioButtonList(uint control);
        void AddCheckButton(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label, bool state);
        void AddEditBox(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void AddSeparator(uint control);
        void AddText(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetControlLabel(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetControlState(uint control, out uint state);
        void SetControlState(uint control, uint state);
        void GetEditBoxText(uint control, out IntPtr text);
        void SetEditBoxText(uint control, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetCheckButtonState(uint control, out bool state);
        void SetCheckButtonState(uint control, bool state);
        void AddControlItem(uint control, uint item, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void RemoveControlItem(uint control, uint item);
        void RemoveAllControlItems(uint control);
        void GetControlItemState(uint control, uint item, out uint state);
        void SetControlItemState(uint control, uint item, uint state);
        void GetSelectedControlItem(uint control, out uint item);
        void SetSelectedControlItem(uint control, uint item);
        void StartVisualGroup(uint control, [MarshalAs(UnmanagedType.LPWStr)] string label);
        void EndVisualGroup();
        void MakeProminent(uint control);
        void SetControlItemText(uint control, uint item, [MarshalAs(UnmanagedType.LPWStr)] string label);
    }

    /// <summary>
    /// Asks GetDisplayName for a full file-system path.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x8005_8000;

    private sealed class Events : IFileDialogEvents, IFileDialogControlEvents
    {
        public List<string> Picked { get; } = [];

        public void OnButtonClicked(IntPtr customize, uint id)
        {
        }

        /// <summary>
        /// Paths are read while the dialog is still open, because the results are gathered inside
        /// the OK callback.
        /// </summary>
        public int OnFileOk(IntPtr d)
        {
            if (Marshal.GetObjectForIUnknown(d) is not IFileOpenDialog dialog)
                return 0;

            dialog.GetResults(out var items);
            items.GetCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var item);
                item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                // Items with no file-system path are skipped.
                if (!string.IsNullOrEmpty(path))
                    Picked.Add(path);
            }

            return 0; // hr: S_OK means "accept the dialog"
        }

        public int OnFolderChanging(IntPtr d, IntPtr folder) => 0; // S_OK: allow the folder change
        public void OnFolderChange(IntPtr d)
        {
        }

        public void OnSelectionChange(IntPtr d)
        {
        }

        public void OnShareViolation(IntPtr d, IntPtr item, out int response) => response = 0; // FDESVR_DEFAULT
        public void OnTypeChange(IntPtr d)
        {
        }

        public void OnOverwrite(IntPtr d, IntPtr item, out int response) => response = 0; // FDEOR_DEFAULT

        public void OnItemSelected(IntPtr customize, uint id, uint item)
        {
        }

        public void OnCheckButtonToggled(IntPtr customize, uint id, bool state)
        {
        }

        public void OnControlActivating(IntPtr customize, uint id)
        {
        }
    }

    public static IReadOnlyList<string> Pick(IntPtr owner)
    {
        // The shell's FileOpenDialog coclass; an empty list is returned when it cannot be created.
        var type = Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"));
        if (type is null || Activator.CreateInstance(type) is not IFileOpenDialog dialog)
        {
            return [];
        }
        // Only real file-system files that already exist can be picked, and several at once.
        const uint FORCEFILESYSTEM = 0x40, ALLOWMULTISELECT = 0x200, FILEMUSTEXIST = 0x1000;
        var events = new Events();
        try
        {
            dialog.GetOptions(out var options);
            dialog.SetOptions(options | FORCEFILESYSTEM | ALLOWMULTISELECT | FILEMUSTEXIST);
            dialog.Advise(events, out var cookie);
            try
            {
                // Show's HRESULT is ignored; a cancel simply leaves Picked empty.
                dialog.Show(owner);
            }
            finally
            {
                // Always unadvised, even when Show throws, so the dialog drops its reference to
                // the events object.
                dialog.Unadvise(cookie);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }

        // Empty when the user cancels.
        return events.Picked;
    }
}
