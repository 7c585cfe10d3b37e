using System.IO;
using MultiServerSync.Core;

namespace MultiServerSync.Services;

/// <summary>
/// The per-folder <c>desktop.ini</c> icon pointers shown in Explorer. Runs once
/// at startup and quietly: a missing executable, a cleaned profile or a
/// read-only tree all mean "no custom icon", never an error.
/// </summary>
public static class FolderIcons
{
    public const string AppIconName = "app.ico";
    public const string DataIconName = "data.ico";
    public const string UserDataIconName = "user_data.ico";

    /// <summary>
    /// Make sure the desktop.ini files and the three icon files are in place,
    /// per folder. Icon bytes come from this executable: per-size frames
    /// extracted by the publish, repacked into size-only .ico files. Anything
    /// already in place is left untouched — no writes — and changed files are
    /// removed first so a hidden file is re-created cleanly instead of written
    /// in place.
    /// </summary>
    public static void Restore()
    {
        try
        {
            // All three icon folders live under this directory, each nested one level inside the
            // previous.
            var iconDir = Path.Combine(AppStoragePaths.UserDataDirectory, "appleIcon");
            Directory.CreateDirectory(iconDir);
            // A crash mid-publish leaves a partly written isolated folder
            // behind; clear it so a stale set from an older build can't survive
            // into the packs below.
            if (Directory.Exists(IconSource.ExtractDir))
                Directory.Delete(IconSource.ExtractDir, true);
            // Returns with no error when the icons could not be published; the finally still
            // clears the extract folder.
            if (IconSource.Publish() is not { } isolated)
                return;

            var frames = IconSource.SizeFrames(Path.Combine(isolated, "AppIcon.ico"));
            var data = Path.Combine(iconDir, "data");
            var user = Path.Combine(data, "user_data");

            Ensure(iconDir, AppIconName, frames);
            Ensure(data, DataIconName, frames);
            Ensure(user, UserDataIconName, frames);
        }
        catch (Exception ex) { AppLog.Warn($"Desktop folder icons weren't restored ({ex.Message})"); }
        finally
        {
            try
            {
                if (Directory.Exists(IconSource.ExtractDir))
                    Directory.Delete(IconSource.ExtractDir, true);
            }
            catch (Exception ex) { AppLog.Warn($"Icon build files couldn't be cleared — will retry next startup. ({ex.Message})"); }
        }
    }

    private static void Ensure(string folder, string iconName, byte[][] frames)
    {
        Directory.CreateDirectory(folder);

        var icon = Path.Combine(folder, iconName);
        // An existing icon file is kept as it is, even when the frames differ.
        if (!File.Exists(icon))
            IconPacker.WriteIco(icon, frames);

        var ini = Path.Combine(folder, "desktop.ini");
        // Points the folder at the icon in the same folder, first resource index.
        var content = $"[.ShellClassInfo]\r\nIconResource={iconName},0\r\n";
        if (File.Exists(ini))
        {
            // Identical content means no write, so the file keeps its attributes and timestamps.
            if (File.ReadAllText(ini) == content) return;
            // A hidden or system file must be made normal before it can be deleted.
            File.SetAttributes(ini, FileAttributes.Normal);
            File.Delete(ini);
        }

        File.WriteAllText(ini, content);
        File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
        // Explorer reads desktop.ini only from folders marked read-only or system.
        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.ReadOnly);
    }
}
