/*
 * Shows the shell's file-open dialog through hand-declared COM interfaces and returns the chosen
 * items as file system paths. Pick creates the dialog from its class id, keeps the dialog's own
 * option bits and adds more, and starts at the dialog's current folder when one is known. It
 * attaches an Events sink while Show runs, then reads every result. A cancel gives an empty list,
 * and any other failed Show raises a COMException carrying the returned HRESULT. The private
 * interfaces mirror native vtables, so their method order matters.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MultiServerSync.Services;

// A native Windows file picker (the modern dialog, reached
// through COM). It returns real local paths and must run on
// the UI thread.
public static class LocalPicker
{
    /// <summary>
    /// Passed to GetDisplayName as the kind of name to return for each picked item.
    /// </summary>
    private const uint FileSystemPath = 0x80058000;

    public static IReadOnlyList<string> Pick(nint owner)
    {
        // Show returns an HRESULT: 0 means success, and Pick treats Cancelled as the user closing
        // the dialog.
        const int Ok = 0;
        const int Cancelled = unchecked((int)0x800704C7);

        // The dialog object is created from its class id and cast to the local IFileOpenDialog. A
        // failure in lookup, creation or the cast surfaces as an exception.
        IFileOpenDialog typed = (IFileOpenDialog)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"))!)!;

        Guid client = new("c4e929da-5460-4b33-9523-11adb68c7601");
        // SetClientGuid makes the dialog keep its remembered state, such as the last folder, under
        // this id, apart from other dialogs.
        typed.SetClientGuid(ref client);

        // The current options are read and extra flags are ORed in, so options the dialog already
        // has are kept.
        typed.GetOptions(out uint asked);
        typed.SetOptions(asked | 0x00000040 | 0x00004000
            | 0x00000200 | 0x00001000);
        typed.SetTitle("Choose");

        try
        {
            // Any COMException while reading or applying the start folder is swallowed, and the
            // dialog then opens wherever it chooses.
            typed.GetFolder(out IShellItem start);
            if (start != null)
            {
                // SetDefaultFolder takes a raw pointer, so an interface pointer is made for the
                // item and released in finally, even if the call throws.
                nint folder = Marshal.GetComInterfaceForObject<IShellItem, IShellItem>(start);
                try
                {
                    typed.SetDefaultFolder(folder);
                }
                finally
                {
                    _ = Marshal.Release(folder);
                }
            }
        }
        catch (COMException) { }

        Events events = new();
        // Advise returns a cookie that Unadvise needs. The finally below detaches the sink whether
        // Show succeeds, is cancelled or throws.
        typed.Advise(events, out uint cookie);

        int shown;
        nint box = Marshal.GetIUnknownForObject(typed);
        try
        {
            // Show blocks until the dialog closes, and the owner handle makes it modal to that
            // window.
            shown = typed.Show(owner);
        }
        finally
        {
            typed.Unadvise(cookie);
            _ = Marshal.Release(box);
        }

        // Cancel is a legitimate outcome: hand back an empty
        // pick so no file drop starts. Any other failure goes
        // to the caller.
        if (shown == Cancelled)
            return [];

        if (shown != Ok)
            throw new COMException(
                Text.String("Could not open the picker."),
                shown);

        // Only reached on success; GetResults returns every chosen item.
        typed.GetResults(out IShellItemArray results);
        results.GetCount(out uint count);

        System.Collections.Generic.List<string> picked = [];
        for (uint index = 0; index < count; index++)
        {
            results.GetItemAt(index, out IShellItem item);
            // Items without a file system path come back empty and are dropped, so the list can be
            // shorter than count.
            item.GetDisplayName(FileSystemPath, out string paths);
            if (!string.IsNullOrEmpty(paths))
            {
                picked.Add(paths);
            }
        }

        return picked;
    }

    /// <summary>
    /// Event sink the dialog calls while it is shown; most handlers here do nothing.
    /// </summary>
    private sealed class Events : IFileDialogEvents, IFileDialogControlEvents
    {
        public List<string> Picked { get; } = [];

        public void OnButtonClicked(nint customize, uint id)
        {
        }

        /// <summary>
        /// Refills Picked from the dialog's results each time OK is pressed, and returning 0 lets
        /// the dialog close.
        /// </summary>
        public int OnFileOk(nint d)
        {
            Picked.Clear();
            IFileOpenDialog local = (IFileOpenDialog)Marshal.GetObjectForIUnknown(d);
            local.GetResults(out IShellItemArray results);
            results.GetCount(out uint count);

            for (uint index = 0; index < count; index++)
            {
                results.GetItemAt(index, out IShellItem item);
                item.GetDisplayName(FileSystemPath, out string path);
                if (!string.IsNullOrEmpty(path))
                {
                    Picked.Add(path);
                }
            }

            return 0;
        }

        public int OnFolderChanging(nint d, nint folder) => 0;
        public void OnFolderChange(nint d)
        {
        }
        public void OnSelectionChange(nint d)
        {
        }
        /// <summary>
        /// Both share-violation and overwrite callbacks hand back a response of 0.
        /// </summary>
        public void OnShareViolation(nint d, nint item,
            out int response) => response = 0;
        public void OnTypeChange(nint d)
        {
        }
        public void OnOverwrite(nint d, nint item, out int response)
            => response = 0;
        public void OnItemSelected(nint customize, uint id, uint item)
        {
        }
        public void OnCheckButtonToggled(nint customize, uint id,
            bool state)
        {
        }
        public void OnControlActivating(nint customize, uint id)
        {
        }
    }

    /// <summary>
    /// Like every interface below, the methods follow the native vtable order after IUnknown.
    /// Adding, removing or reordering one shifts every later slot and breaks the calls.
    /// </summary>
    [ComImport]
    [Guid("36116642-D713-4B97-9B83-7484A9D00433")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogControlEvents
    {
        void OnItemSelected(nint customize, uint control, uint item);
        void OnButtonClicked(nint customize, uint control);
        void OnCheckButtonToggled(nint customize, uint control, bool state);
        void OnControlActivating(nint customize, uint control);
    }

    [ComImport]
    [Guid("e6fdd21a-163f-4975-9c8c-a69f1ba37034")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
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
        void GetEditBoxText(uint control, out nint text);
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
    /// OnFileOk and OnFolderChanging keep their HRESULT return value, while interop turns a failure
    /// from the other methods into an exception.
    /// </summary>
    [ComImport]
    [Guid("973510db-7d7f-452b-8975-74a85828d354")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogEvents
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnFileOk(nint dialog);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnFolderChanging(nint dialog, nint folder);
        void OnFolderChange(nint dialog);
        void OnSelectionChange(nint dialog);
        void OnShareViolation(nint dialog, nint item, out int response);
        void OnTypeChange(nint dialog);
        void OnOverwrite(nint dialog, nint item, out int response);
    }

    /// <summary>
    /// Show sits in the first slot, ahead of the file dialog methods. It returns its HRESULT
    /// instead of throwing, which Pick needs to detect a cancel.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Show(nint parent);
        void SetFileTypes(uint count, nint types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IFileDialogEvents events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(nint folder);
        void SetFolder(nint folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(nint place, int where);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid client);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }

    /// <summary>
    /// The members around GetDisplayName keep their vtable slots so that calls land on the right
    /// entry.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, ref Guid handler, ref Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// GetCount and GetItemAt index the results from 0 to count - 1.
    /// </summary>
    [ComImport]
    [Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(nint context, ref Guid handler, ref Guid riid, out nint result);
        void GetPropertyStore(uint flags, ref Guid riid, out nint result);
        void GetPropertyDescriptionList(nint key, ref Guid riid, out nint result);
        void GetAttributes(uint option, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
        void EnumItems(out nint enumerator);
    }
}
