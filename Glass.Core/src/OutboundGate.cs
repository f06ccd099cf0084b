/*
 * Decides whether outbound network use may proceed: an explicit offline switch (environment
 * variable or marker file) overrides everything, otherwise network availability decides.
 */
using System.Net.NetworkInformation;

namespace Glass.Core;

public static class OutboundGate
{
    public const string OfflineEnv    = "GLASS_OFFLINE";
    public const string OfflineMarker = "offline";

    /// <summary>
    /// Internal overrides swap in another network probe or data folder.
    /// </summary>
    internal static Func<bool>? NetworkProbeOverride;
    internal static string?     DataDirOverride;

    public static bool IsExplicitlyOffline()
    {
        // Only the exact string 1 counts; values such as true or yes do not switch offline.
        if (string.Equals(Environment.GetEnvironmentVariable(OfflineEnv), "1", StringComparison.Ordinal))
            return true;
        // Any failure creating or probing the data folder is treated as not offline.
        try { return File.Exists(Path.Combine(DataDir(), OfflineMarker)); }
        catch { return false; }
    }

    public static bool IsNetworkAvailable()
    {
        try { return NetworkProbeOverride?.Invoke() ?? NetworkInterface.GetIsNetworkAvailable(); }
        catch { return false; }
    }

    public static bool IsOutboundAllowed() => !IsExplicitlyOffline() && IsNetworkAvailable();

    private static string DataDir()
    {
        if (!string.IsNullOrEmpty(DataDirOverride))
        {
            Directory.CreateDirectory(DataDirOverride);
            return DataDirOverride;
        }
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Glass.NET");
        Directory.CreateDirectory(d);
        return d;
    }
}
