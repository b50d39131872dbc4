namespace NFSU2Launcher;

/// <summary>
/// Where the launcher may write under the game directory: the manifest path rules of
/// <see cref="LocalInstallScanner"/>, plus no symbolic link (reparse point) on the way, so a
/// write never follows a link out of the game folder.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// The full destination of <paramref name="relativePath"/> under <paramref name="gameDirectory"/>,
    /// or null when the path breaks the manifest path rules or passes through a link.
    /// </summary>
    public static string? ResolveSafeWritePath(string gameDirectory, string relativePath)
    {
        var fullPath = LocalInstallScanner.ResolveSafePath(gameDirectory, relativePath);
        if (fullPath is null)
            return null;

        return HasUnsafeSymlinkComponent(Path.GetFullPath(gameDirectory), fullPath) ? null : fullPath;
    }

    /// <summary>
    /// True when the destination, or an existing folder between <paramref name="rootFull"/> and
    /// it, is a reparse point. The root itself is the user's choice and is not tested. Anything
    /// that cannot be inspected counts as unsafe.
    /// </summary>
    public static bool HasUnsafeSymlinkComponent(string rootFull, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFull));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        for (var current = Path.GetFullPath(fullPath);
             !string.IsNullOrEmpty(current) && !string.Equals(current, root, comparison);
             current = Path.GetDirectoryName(current))
        {
            try
            {
                // FileInfo reads the entry itself, not its target, so a dangling link is still seen.
                var info = new FileInfo(current);
                if (info.Exists || Directory.Exists(current) || info.LinkTarget is not null)
                {
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                        return true;
                }
            }
            catch
            {
                return true;
            }
        }

        return false;
    }
}
