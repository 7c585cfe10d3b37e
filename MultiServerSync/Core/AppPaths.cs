namespace MultiServerSync.Core;

/// Раскладка папок приложения: исполняемый файл и ресурсы лежат в папке данных, пользовательские данные и обновления - в корне.
public static class AppPaths
{
    public const string LauncherName = "MultiServerSync.exe";
    public const string AppExeName = "MultiServerSync.App.exe";

    static AppPaths()
    {
        // Папка, из которой запущен исполняемый файл.
        DataDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        // Если папка называется Data, корнем считается родительская папка; иначе корень - сама папка запуска.
        string? parentDir = Directory.GetParent(DataDir)?.FullName;
        // The name is compared case-insensitively, so "data" and "DATA" also count as Data.
        bool isBinLayout = string.Equals(new DirectoryInfo(DataDir).Name, "Data", StringComparison.OrdinalIgnoreCase);
        // A Data folder with no parent falls back to using the launch folder as the root.
        RootDir = isBinLayout && parentDir is not null ? parentDir : DataDir;

        UserDataDir = Path.Combine(RootDir, "UserData");
        LogsDir = Path.Combine(UserDataDir, "logs");
        // Runs on first access to any member, so later writes can assume both folders exist.
        Directory.CreateDirectory(UserDataDir);
        Directory.CreateDirectory(LogsDir);
    }

    /// Корень приложения: рядом лежат ярлык запуска, UserData и Update.
    public static string RootDir { get; }

    public static string DataDir { get; }

    public static string UserDataDir { get; }

    public static string LogsDir { get; }

    public static string LauncherFile => Path.Combine(RootDir, LauncherName);

    public static string UpdateDir => Path.Combine(RootDir, "Update");

    public static string StagedDir => Path.Combine(UpdateDir, "staged");

    public static string StagedMarkerFile => Path.Combine(StagedDir, "update.json");

    public static string ServersFile => Path.Combine(UserDataDir, "servers.json");

    public static string SettingsFile => Path.Combine(UserDataDir, "settings.json");

    public static string WorkspacesFile => Path.Combine(UserDataDir, "workspaces.json");

    public static string ManifestFile => Path.Combine(DataDir, "manifest.json");

    public static string IconFile(string name) => Path.Combine(DataDir, name);

    /// <summary>
    /// One file per local date, for example "2024-05-01.log".
    /// </summary>
    public static string LogFileForToday(DateTime now) => Path.Combine(LogsDir, $"{now:yyyy-MM-dd}.log");
}
