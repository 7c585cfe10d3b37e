/*
 * Builds every file and folder location the app uses from the executable's base directory, so the
 * whole tree moves with the install folder. Each property recomputes its path on every read, and
 * nothing is cached or created on disk here. User files sit one level below the data folder.
 */
using System.IO;

namespace MultiServerSync.Core;

public static class AppPaths
{
    public const string LauncherName = "MultiServerSync.exe";
    public const string AppExeName = "MultiServerSync.App.exe";

    public static string RootDir => AppContext.BaseDirectory;
    public static string DataDir => Path.Combine(RootDir, "data");
    public static string UserDataDir => Path.Combine(DataDir, "user");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string LauncherFile => Path.Combine(RootDir, LauncherName);
    public static string UpdateDir => Path.Combine(DataDir, "update");
    public static string StagedDir => Path.Combine(UpdateDir, "staged");
    public static string StagedMarkerFile => Path.Combine(StagedDir, ".ready");
    public static string ServersFile => Path.Combine(UserDataDir, "servers.json");
    public static string SettingsFile => Path.Combine(UserDataDir, "settings.json");
    public static string WorkspacesFile => Path.Combine(UserDataDir, "workspaces.json");
    public static string ManifestFile => Path.Combine(DataDir, "manifest.json");
    public static string IconFile(string name) => Path.Combine(DataDir, "icons", name);
    /// <summary>
    /// The yyyy-MM-dd name gives one log file per calendar day of the given time, and the names
    /// sort in date order.
    /// </summary>
    public static string LogFileForToday(DateTime now) => Path.Combine(LogsDir, now.ToString("yyyy-MM-dd") + ".log");
}
