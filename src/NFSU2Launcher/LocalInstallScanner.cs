/*
 * Checks a local game install against parsed manifest entries. Scan drops launcher-generated
 * configs first. It then confines each remaining path to the game directory through
 * TryResolveSafePath. User-mutable files are only checked for presence, and every other file has
 * its SHA-256 hash compared. Each entry lands in exactly one count, and every non-OK entry is
 * collected in Problems. ResolveSafePath exposes the same confinement check for a single path.
 */
using System.Security.Cryptography;

namespace NFSU2Launcher;

public static class LocalInstallScanner
{
    public static LocalScanResult Scan(
        string gameDirectory,
        IReadOnlyList<ManifestEntry> entries,
        IProgress<LauncherProgress>? progress = null)
    {
        var rootFull = Path.GetFullPath(gameDirectory);
        // The trailing separator makes the later prefix test exact, so root "C:\Game" does not
        // accept a sibling such as "C:\GameOld\x".
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;

        // Launcher-generated configs are not manifest-owned game files.
        var managedEntries = entries.Where(e => !LauncherManagedPaths.IsLauncherGenerated(e.Path)).ToList();
        var problems = new List<LocalFileCheck>();
        var okCount = 0;
        var missingCount = 0;
        var changedCount = 0;
        var unsafeCount = 0;
        var errorCount = 0;
        // Generated entries are already filtered out, so ManagedCount and the progress Total both
        // exclude them.
        var total = managedEntries.Count;

        for (var index = 0; index < managedEntries.Count; index++)
        {
            var entry = managedEntries[index];
            if (progress != null)
            {
                // Current is 1-based and is reported before the file is hashed. The first of 5
                // entries reports 1 of 5 while it is still being checked.
                progress.Report(new LauncherProgress
                {
                    Current = index + 1,
                    Total = total,
                    Operation = "Checking",
                    CurrentFile = entry.Path
                });
            }

            // A null result means the path was rejected; the entry is counted as UNSAFE and the
            // disk is never touched for it.
            var localPath = TryResolveSafePath(rootFull, rootWithSeparator, entry.Path);
            if (localPath == null)
            {
                unsafeCount++;
                problems.Add(new LocalFileCheck
                {
                    ManifestPath = entry.Path,
                    Status = LocalFileStatus.UNSAFE,
                    Detail = "Manifest path rejected as unsafe."
                });
                continue;
            }

            // User-editable files are only checked for presence, so local edits to them never
            // count as CHANGED.
            var (status, detail) = LauncherManagedPaths.IsUserMutable(entry.Path)
                ? CheckMutableFile(localPath)
                : CheckFile(localPath, entry.Sha256);
            switch (status)
            {
                case LocalFileStatus.OK:
                    okCount++;
                    // OK uses continue so it skips the Problems list. The other statuses break out
                    // of the switch to be recorded below.
                    continue;
                case LocalFileStatus.MISSING:
                    missingCount++;
                    break;
                case LocalFileStatus.CHANGED:
                    changedCount++;
                    break;
                case LocalFileStatus.ERROR:
                    errorCount++;
                    break;
                default:
                    continue;
            }

            problems.Add(new LocalFileCheck
            {
                ManifestPath = entry.Path,
                Status = status,
                Detail = detail
            });
        }

        return new LocalScanResult
        {
            ManagedCount = total,
            OkCount = okCount,
            MissingCount = missingCount,
            ChangedCount = changedCount,
            UnsafeCount = unsafeCount,
            ErrorCount = errorCount,
            Problems = problems
        };
    }

    private static (LocalFileStatus status, string? detail) CheckMutableFile(string localPath)
    {
        if (!File.Exists(localPath))
            return (LocalFileStatus.MISSING, null);

        return (LocalFileStatus.OK, null);
    }

    /// <summary>
    /// Returns MISSING when the file is absent, ERROR with the exception message when it cannot be
    /// opened or read, and CHANGED when the hash differs.
    /// </summary>
    private static (LocalFileStatus status, string? detail) CheckFile(string localPath, string expectedSha256)
    {
        if (!File.Exists(localPath))
            return (LocalFileStatus.MISSING, null);

        string actual;
        try
        {
            actual = ComputeSha256(localPath);
        }
        catch (Exception ex)
        {
            return (LocalFileStatus.ERROR, $"unreadable: {ex.Message}");
        }

        // The comparison ignores case, so an uppercase expected hash still matches the lowercase
        // hex produced by ComputeSha256.
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            return (LocalFileStatus.CHANGED, "hash mismatch");

        return (LocalFileStatus.OK, null);
    }

    private static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Recomputes the root on each call; Scan instead computes it once for all entries.
    /// </summary>
    internal static string? ResolveSafePath(string gameDirectory, string manifestPath)
    {
        var rootFull = Path.GetFullPath(gameDirectory);
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        return TryResolveSafePath(rootFull, rootWithSeparator, manifestPath);
    }

    private static string? TryResolveSafePath(string rootFull, string rootWithSeparator, string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
            return null;

        var normalized = manifestPath.Replace('\\', '/');
        // Only one leading "./" is stripped. "././a" becomes "./a", and its "." segment is then
        // rejected below.
        if (normalized.StartsWith("./", StringComparison.Ordinal))
            normalized = normalized[2..];

        // A path of exactly "./" becomes empty here.
        if (normalized.Length == 0)
            return null;

        // After normalization, reject traversal and absolute/network forms.
        if (normalized.StartsWith('/'))
            return null;

        // On Windows this catches drive-qualified forms such as "C:x" that the slash check misses.
        if (Path.IsPathRooted(normalized))
            return null;

        var parts = normalized.Split('/');
        foreach (var part in parts)
        {
            // Empty segments come from "a//b" or a trailing slash such as "a/", and both are
            // rejected.
            if (part.Length == 0)
                return null;
            if (part == "." || part == "..")
                return null;
            // A colon in any segment rejects drive letters and NTFS alternate stream names such as
            // "file.txt:stream".
            if (part.Contains(':'))
                return null;
        }

        // Rebuilds the path from the checked segments using the platform's separator.
        var relativePath = Path.Combine(parts);
        var combined = Path.GetFullPath(Path.Combine(rootFull, relativePath));

        // Windows paths compare case-insensitively, and other platforms compare exactly.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Must stay within root (GetFullPath normalizes dots before this check).
        if (!combined.StartsWith(rootWithSeparator, comparison) &&
            !string.Equals(combined, rootFull, comparison))
        {
            return null;
        }

        return combined;
    }
}

/// <summary>
/// The five status counts add up to ManagedCount. Problems holds every entry not counted as OK, so
/// its length is ManagedCount minus OkCount.
/// </summary>
public sealed class LocalScanResult
{
    public required int ManagedCount { get; init; }
    public required int OkCount { get; init; }
    public required int MissingCount { get; init; }
    public required int ChangedCount { get; init; }
    public required int UnsafeCount { get; init; }
    public required int ErrorCount { get; init; }
    public required List<LocalFileCheck> Problems { get; init; }
}
