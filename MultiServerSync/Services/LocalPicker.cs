/*
 * Shows the Windows shell file-open dialog so the user can choose files and folders, and returns
 * their file-system paths. Pick sets up the dialog, adds a custom push button and registers an
 * Events sink. Clicking that button gathers the current selection, or the folder being viewed,
 * into Events.Picked and closes the dialog with success. When the dialog closes through its own OK
 * button instead, Pick reads the dialog's results through Results and Paths. COM objects obtained
 * along the way are released in finally blocks.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace MultiServerSync.Services;

/// <summary>Native COM dialog with an explicit "Add" button for the selection or the folder currently being viewed.</summary>
public static partial class LocalPicker
{
    /// <summary>
    /// Control id shared by AddPushButton, MakeProminent and the check in OnButtonClicked; clicks
    /// on any other control id are ignored.
    /// </summary>
    private const uint AddButtonId = 1001;
    /// <summary>
    /// These option bits are OR-ed onto the options the dialog already reports, so its default
    /// options stay set.
    /// </summary>
    private const uint AllowMultiselect = 0x00000200;
    private const uint PathMustExist = 0x00000800;
    private const uint ForceFileSystem = 0x00000040;
    private const uint NoValidate = 0x00000100;
    /// <summary>
    /// Display-name kind that asks GetDisplayName for a file-system path rather than a shell
    /// display name.
    /// </summary>
    private const uint FileSystemPath = 0x80058000;
    /// <summary>
    /// Passed by ref to SetClientGuid, so the shell keeps this dialog's persisted state under this
    /// id, apart from other dialogs.
    /// </summary>
    private static Guid _clientId = new("6f2f1a6e-6c3b-4f6a-9a1e-0d3a5d2f77c1");

    /// <summary>
    /// Returns an empty list when the user cancels or when any step throws; the error is logged,
    /// not rethrown.
    /// </summary>
    public static IReadOnlyList<string> Pick(nint owner)
    {
        IFileOpenDialog? dialog = null;
        // Stays 0 until Advise succeeds, which tells the finally block whether there is an event
        // sink to unregister.
        uint cookie = 0;
        try
        {
            dialog = (IFileOpenDialog)new FileOpenDialogRcw();
            var events = new Events(dialog);
            dialog.SetTitle("Выберите файлы и папки для отправки");
            dialog.GetOptions(out var options);
            dialog.SetOptions(options | AllowMultiselect | PathMustExist | ForceFileSystem | NoValidate);
            dialog.SetClientGuid(ref _clientId);
            dialog.SetOkButtonLabel("Войти в папку");
            // The cast is a QueryInterface; if the dialog lacks customization support, it opens
            // without the Add button and only the normal OK path returns results.
            if (dialog is IFileDialogCustomize customize)
            {
                customize.AddPushButton(AddButtonId, "Добавить");
                customize.MakeProminent(AddButtonId);
            }
            dialog.Advise(events, out cookie);
            // Show returns nonzero on cancel. OnButtonClicked calls Close(0), which makes Show
            // return 0, so an Add click continues to the return below.
            if (dialog.Show(owner) != 0)
                return Array.Empty<string>();
            // Add-button picks win; otherwise the dialog closed through its own OK button and its
            // results are read. Example: selecting two files and clicking Add returns those two
            // paths without calling GetResults.
            return events.Picked.Count > 0 ? events.Picked : Paths(Results(dialog));
        }
        catch (Exception exception) { AppLog.Error("Не удалось открыть окно выбора файлов: " + exception.Message); return Array.Empty<string>(); }
        finally
        {
            if (dialog is not null)
            {
                // Unadvise failures are swallowed so the dialog is still released.
                if (cookie != 0)
                    try { dialog.Unadvise(cookie); } catch (COMException) { }
                Marshal.ReleaseComObject(dialog);
            }
        }
    }

    private static IShellItemArray? Results(IFileOpenDialog dialog)
    {
        // A failing GetResults becomes null, which Paths turns into an empty list.
        try { dialog.GetResults(out var results); return results; }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Takes ownership of the array: the array and each item are released here, so callers must not
    /// use it afterwards. Items whose file-system path cannot be read, and paths that do not exist
    /// on disk, are skipped.
    /// </summary>
    private static List<string> Paths(IShellItemArray? array)
    {
        var result = new List<string>();
        if (array is null) return result;
        try
        {
            array.GetCount(out var count);
            for (uint index = 0; index < count; index++)
            {
                array.GetItemAt(index, out var item);
                try
                {
                    item.GetDisplayName(FileSystemPath, out var path);
                    if (!string.IsNullOrWhiteSpace(path) && (File.Exists(path) || Directory.Exists(path)))
                        result.Add(path);
                }
                catch (COMException) { }
                finally { Marshal.ReleaseComObject(item); }
            }
        }
        finally { Marshal.ReleaseComObject(array); }
        return result;
    }

    /// <summary>
    /// Receives the dialog's callbacks while Show runs and keeps the paths gathered by the Add
    /// button in Picked, which Pick reads after Show returns.
    /// </summary>
    private sealed class Events(IFileOpenDialog dialog) : IFileDialogEvents, IFileDialogControlEvents
    {
        private readonly IFileOpenDialog _dialog = dialog;
        public List<string> Picked { get; } = new();
        public void OnButtonClicked(nint customize, uint id)
        {
            if (id != AddButtonId) return;
            Picked.AddRange(Paths(Selection()));
            // The folder fallback applies whenever the selection gave no existing path, not only
            // when nothing is selected.
            if (Picked.Count == 0 && OpenFolder() is { } folder) Picked.Add(folder);
            // When no path was found the dialog stays open so the user can keep browsing; Close(0)
            // becomes Show's return value.
            if (Picked.Count > 0) _dialog.Close(0);
        }
        private IShellItemArray? Selection()
        {
            // A COMException becomes null, which Paths turns into an empty list, so the folder
            // fallback can still run.
            try { _dialog.GetSelectedItems(out var selection); return selection; }
            catch (COMException) { return null; }
        }
        // "Add" without a selection picks the folder being viewed.
        private string? OpenFolder()
        {
            try
            {
                _dialog.GetFolder(out var folder);
                // The folder is released even when GetDisplayName throws; a name that is not an
                // existing directory yields null.
                try { folder.GetDisplayName(FileSystemPath, out var name); return Directory.Exists(name) ? name : null; }
                finally { Marshal.ReleaseComObject(folder); }
            }
            catch (COMException) { return null; }
        }
        /// <summary>
        /// Returning 0 from OnFileOk and OnFolderChanging lets the dialog accept OK and navigate
        /// between folders; the other handlers do nothing.
        /// </summary>
        public int OnFileOk(nint d) => 0;
        public int OnFolderChanging(nint d, nint folder) => 0;
        public void OnFolderChange(nint d) { }
        public void OnSelectionChange(nint d) { }
        /// <summary>
        /// Both response outputs are set to 0 because out parameters must be assigned.
        /// </summary>
        public void OnShareViolation(nint d, nint item, out int response) => response = 0;
        public void OnTypeChange(nint d) { }
        public void OnOverwrite(nint d, nint item, out int response) => response = 0;
        public void OnItemSelected(nint customize, uint id, uint item) { }
        public void OnCheckButtonToggled(nint customize, uint id, bool state) { }
        public void OnControlActivating(nint customize, uint id) { }
    }

    /// <summary>
    /// Methods follow the native vtable order, including those inherited from the base dialog
    /// interfaces, because COM calls by slot position; unused methods still hold their slots, so
    /// none may be removed or reordered.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT as an int, so a cancelled dialog does not surface as
        /// an exception.
        /// </summary>
        [PreserveSig] int Show(nint parent);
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

    /// <summary>The shell's file-open dialog, created through COM.</summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogRcw
    {
    }

    /// <summary>
    /// Declared in vtable order; only GetCount and GetItemAt are called, by Paths.
    /// </summary>
    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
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

    /// <summary>
    /// Declared in vtable order; only GetDisplayName is called here.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, ref Guid handler, ref Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// Declared in vtable order; only OnButtonClicked does work in Events.
    /// </summary>
    [ComImport, Guid("36116642-D713-4B97-9B83-7484A9D00433"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogControlEvents
    {
        void OnItemSelected(nint customize, uint control, uint item);
        void OnButtonClicked(nint customize, uint control);
        void OnCheckButtonToggled(nint customize, uint control, bool state);
        void OnControlActivating(nint customize, uint control);
    }

    /// <summary>
    /// Declared in vtable order; only AddPushButton and MakeProminent are called, by Pick.
    /// </summary>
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
    /// PreserveSig on the first two methods makes the int returned by the handler the HRESULT the
    /// dialog sees.
    /// </summary>
    [ComImport, Guid("973510db-7d7f-452b-8975-74a85828d354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialogEvents
    {
        [PreserveSig] int OnFileOk(nint dialog);
        [PreserveSig] int OnFolderChanging(nint dialog, nint folder);
        void OnFolderChange(nint dialog);
        void OnSelectionChange(nint dialog);
        void OnShareViolation(nint dialog, nint item, out int response);
        void OnTypeChange(nint dialog);
        void OnOverwrite(nint dialog, nint item, out int response);
    }
}
