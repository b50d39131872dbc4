namespace NFSU2Launcher.AppLogic.Updates;

// One authority for the on-disk layout of updates. Nothing else should
// re-derive these paths.
//
// Everything lives under the *local* application data folder: a download plus
// a replaced executable does not belong in a folder that follows the user
// between machines.
public sealed class UpdatePaths
{
    public const string CandidateName = "candidate.exe";
    public const string StagedSuffix = ".update-new";
    public const string BackupSuffix = ".update-old";

    private UpdatePaths(string root)
    {
        Root = root;
    }

    public string Root { get; }
    public string HealthDir => Path.Combine(Root, "health");
    public string HelpersDir => Path.Combine(Root, "helpers");
    public string LockPath => Path.Combine(Root, "apply.lock");
    public string LogPath => Path.Combine(Root, "last-update.log");

    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NFSU2Launcher", "updates");

    public static UpdatePaths Default() => new(DefaultRoot());

    /// <summary>
    /// Only a plain absolute path ending in the launcher's `updates` folder is
    /// accepted, so a caller cannot point the lock and helper store at an
    /// arbitrary directory.
    /// </summary>
    public static bool TryCreate(string root, out UpdatePaths paths)
    {
        // paths is null whenever false is returned, so callers must check the result.
        paths = null!;
        if (!IsPlainAbsoluteLocalPath(root))
        {
            return false;
        }
        var normalized = new DirectoryInfo(root);
        if (!string.Equals(normalized.Name, "updates", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(normalized.Parent?.Name, "NFSU2Launcher",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        paths = new UpdatePaths(root);
        return true;
    }

    public string StagingDir(string releaseId) => Path.Combine(Root, releaseId);
    public string CandidatePath(string releaseId) =>
        Path.Combine(StagingDir(releaseId), CandidateName);

    /// <summary>
    /// The token becomes part of the file name, so the ACK, swapped and rollback markers of one run
    /// share it.
    /// </summary>
    public string AckPath(string token) => Path.Combine(HealthDir, token + ".ack");
    public string SwappedPath(string token) => Path.Combine(HealthDir, token + ".swapped");
    public string RollbackPath(string token) => Path.Combine(HealthDir, token + ".rollback");

    /// <summary>Where a candidate is copied to before any swap is considered.</summary>
    public static string StagedPath(string target) => target + StagedSuffix;

    /// <summary>Where the previous binary is kept through the health window.</summary>
    public static string BackupPath(string target) => target + BackupSuffix;

    /// <summary>A *plain* drive prefix (`C:\...`) contains its colon at offset 1.
    /// A colon anywhere later is an NTFS alternate-data-stream separator and is
    /// rejected.</summary>
    public static bool HasOnlyDriveColon(string path)
    {
        // "C:\a" has its first colon at 1 and no other, so it passes. "C:\a:s" has a second colon
        // and fails. "\a" has no colon and passes.
        var first = path.IndexOf(':');
        if (first < 0)
        {
            return true;
        }
        return first == 1 && char.IsAsciiLetter(path[0]) && path.IndexOf(':', 2) < 0;
    }

    /// <summary>
    /// Plain local absolute paths only: no UNC, unresolved relative input,
    /// or an ADS/device alias whose spelling changes identity.
    /// </summary>
    public static bool IsPlainAbsoluteLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || path.Contains('"')
            || path.Contains('\0'))
        {
            return false;
        }
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }
        if (!Path.IsPathRooted(path))
        {
            return false;
        }
        if (!HasOnlyDriveColon(path))
        {
            return false;
        }
        try
        {
            // The path must survive GetFullPath unchanged, so "C:\a\..\b" or "C:\a\." is rejected.
            // Trailing separators are trimmed so that "C:\x\" still equals "C:\x".
            return string.Equals(
                Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
                path.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
