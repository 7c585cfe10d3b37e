using System.IO;

namespace MultiServerSync.Services;

// Writes the folder-icon files next to the exe: app.ico for
// the app, data.ico and user_data.ico for the two shortcut
// folders. They are real .ico files so Windows can show them
// as folder icons.
public static partial class FolderIcons
{
    public const string AppIconName = "app.ico";
    public const string DataIconName = "data.ico";
    public const string UserDataIconName = "user_data.ico";

    public static void Restore()
    {
        string folder = AppContext.BaseDirectory;

        // Each icon is written with its own color values; the two shortcut folders share the same
        // ones.
        WriteIcon(Path.Combine(folder, AppIconName), 192, 88, 22, false, true);
        WriteIcon(Path.Combine(folder, DataIconName), 66, 182, 166, true, false);
        WriteIcon(Path.Combine(folder, UserDataIconName), 66, 182, 166, true, false);
    }
}
