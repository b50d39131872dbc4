namespace NFSU2Launcher;

/// <summary>
/// Launcher-owned paths under the game directory. These rows may appear in the manifest,
/// but the launcher does not hash-check them — game-owned files still use the manifest.
/// </summary>
public static class LauncherManagedPaths
{
    /// <summary>
    /// Both constants are relative, forward-slash forms, matching how manifest paths are normalized
    /// before lookup.
    /// </summary>
    public const string NetU2IniRelativePath = "scripts/net_u2.ini";
    public const string WidescreenFixIniRelativePath = "scripts/NFSUnderground2.WidescreenFix.ini";

    /// <summary>User-editable files; only their presence is checked.</summary>
    private static readonly HashSet<string> MutablePaths = new(StringComparer.OrdinalIgnoreCase)
    {
        WidescreenFixIniRelativePath
    };

    /// <summary>Launcher-written configs; skipped by the install scan.</summary>
    private static readonly HashSet<string> GeneratedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        NetU2IniRelativePath
    };

    /// <summary>
    /// Accepts backslashes and a leading "./", so "./scripts\net_u2.ini" matches; comparison
    /// ignores case.
    /// </summary>
    public static bool IsLauncherGenerated(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath)) return false;
        var normalized = manifestPath.Replace('\\', '/');
        if (normalized.StartsWith("./", StringComparison.Ordinal))
            normalized = normalized[2..];
        return GeneratedPaths.Contains(normalized);
    }

    /// <summary>
    /// Whitespace-only or empty paths normalize to an empty string, which is never in the set.
    /// </summary>
    public static bool IsUserMutable(string manifestPath) => MutablePaths.Contains(Normalize(manifestPath));

    private static string Normalize(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath)) return string.Empty;
        var normalized = manifestPath.Replace('\\', '/');
        return normalized.StartsWith("./", StringComparison.Ordinal) ? normalized[2..] : normalized;
    }
}
