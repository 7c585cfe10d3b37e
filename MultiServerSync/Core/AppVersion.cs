/*
 * Reads the app version and build stamp once, in the static constructor, from the manifest in the
 * data folder, and composes display strings from them. Touching AppPaths.ManifestFile runs the
 * AppPaths static constructor, which creates the UserData and logs folders. If the manifest is
 * missing, unreadable or malformed, the defaults stay, because every exception is swallowed.
 */
using System.IO;
using System.Text.Json;

namespace MultiServerSync.Core;

/// Версия приложения - из manifest.json рядом с исполняемым файлом.
public static class AppVersion
{
    public const string ProductName = "MultiServerSync";

    static AppVersion()
    {
        // Defaults are set before the try, so both the early return and a swallowed exception
        // leave valid values.
        Version = "без версии";
        BuiltAt = string.Empty;
        try
        {
            if (!File.Exists(AppPaths.ManifestFile))
            {
                return;
            }

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(AppPaths.ManifestFile));
            JsonElement root = doc.RootElement;
            // Only a non-blank string replaces the default, trimmed: "  1.2 " becomes "1.2", while
            // a number or "" keeps "без версии".
            if (root.TryGetProperty("version", out JsonElement value) && value.ValueKind == JsonValueKind.String)
            {
                string? version = value.GetString();
                if (!string.IsNullOrWhiteSpace(version))
                {
                    Version = version.Trim();
                }
            }

            if (root.TryGetProperty("built", out JsonElement built) && built.ValueKind == JsonValueKind.String)
            {
                BuiltAt = built.GetString()?.Trim() ?? string.Empty;
            }
        }
        catch
        {
        }
    }

    public static string Version { get; }

    /// Дата и время сборки.
    public static string BuiltAt { get; }

    /// Заголовок окна: название и версия.
    public static string Caption => ProductName + " " + Version;

    /// <summary>
    /// With BuiltAt empty the result is just the version; otherwise the build stamp is appended
    /// after a separator.
    /// </summary>
    public static string Details => string.IsNullOrWhiteSpace(BuiltAt) ? Version : Version + " · собрано " + BuiltAt;
}
