/*
 * Knows which executables belong to known VoIP apps and converts between file names and app names,
 * matching case-insensitively. Several executables share one name, as with Teams and WeChat. When
 * the VoipAllExe toggle is on, every executable and app name counts as VoIP and unknown names are
 * converted by rule.
 */
using CladdCommon.Helper;

namespace ElteRen.Helper;

public static class VoipAppsHelper
{
    private static Dictionary<string, string> VoipAppMap { get; } = new(StringComparer.InvariantCultureIgnoreCase)
    {
        { "ms-teams.exe", "Teams" },
        { "Teams.exe", "Teams" },
        { "zoom.exe", "Zoom" },
        { "Discord.exe", "Discord" },
        { "CiscoCollabHost.exe", "WebEx" },
        { "WhatsApp.exe", "WhatsApp" },
        { "WeChat.exe", "WeChat" },
        { "WeChatAppEx.exe", "WeChat" },
        { "GoTo.exe", "GoTo" },
    };

    public static IReadOnlyDictionary<string, string> ReadOnlyVoipAppMap => VoipAppMap;

    public static bool IsVoipExe(string exePath)
    {
        if (FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.VoipAllExe))
            return true;

        var exe = Path.GetFileName(exePath);
        // Only the file name is compared, so a full path such as C:\x\Zoom.EXE matches zoom.exe.
        return VoipAppMap.Keys.Contains(exe, StringComparer.InvariantCultureIgnoreCase);
    }

    public static bool IsVoipAppName(string appName)
    {
        if (FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.VoipAllExe))
            return true;

        return VoipAppMap.Values.Contains(appName, StringComparer.InvariantCultureIgnoreCase);
    }

    public static string? ExeToAppName(string exeName)
    {
        var value = VoipAppMap.GetValueOrDefault(exeName);
        // With the toggle on, an unknown "foo.exe" becomes "foo"; a known exe always uses the map.
        return value == null && FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.VoipAllExe)
            ? exeName[..exeName.LastIndexOf('.')]
            : value;
    }

    public static string? AppNameToExe(string appName)
    {
        // For a shared name such as Teams, the first matching key met during enumeration is
        // returned.
        foreach (var (key, value) in VoipAppMap)
            if (appName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return key;

        return FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.VoipAllExe) && !appName.Contains(".exe")
            ? appName + ".exe"
            : null;
    }
}
