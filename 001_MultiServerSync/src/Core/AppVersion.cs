/*
 * Reads the product version and build stamp from attributes of the assembly that holds this code,
 * and formats them into display labels.
 */
using System.Reflection;

namespace MultiServerSync.Core;

public static class AppVersion
{
    public const string ProductName = "MultiServerSync";

    public static string Version
    {
        get
        {
            var attr = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault();
            // Drops build metadata after '+', so 1.2.3+abc becomes 1.2.3. Without an informational
            // version it falls back to the assembly version, then to 1.0.0.
            return string.IsNullOrWhiteSpace(attr?.InformationalVersion) ? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0" : attr.InformationalVersion.Split('+')[0];
        }
    }

    public static string BuiltAt
    {
        get
        {
            var attr = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => string.Equals(a.Key, "BuildStamp", StringComparison.Ordinal));
            return attr?.Value ?? "";
        }
    }

    public static string Caption => "Версия " + Version;
    public static string Details => Version + (string.IsNullOrWhiteSpace(BuiltAt) ? "" : "  ·  собрано " + BuiltAt);
}
