/*
 * Repairs a game install from a scan result. RepairAsync selects MISSING files and the CHANGED
 * files that are not user-mutable, skipping launcher-generated paths, and repairs each one in turn
 * through RepairFileAsync. Each file is downloaded to a temp path beside its destination and its
 * SHA-256 is checked against the manifest. Only then is it moved into place, so a failed download
 * leaves the existing file untouched. Failures are returned per file rather than thrown, and the
 * repaired and failed counts are tallied for the caller.
 */
using System.Security.Cryptography;

namespace NFSU2Launcher;

public static class RepairService
{
    private const string TempSuffix = ".nfsu2.tmp";

    public static async Task<RepairResult> RepairAsync(
        string gameDirectory,
        IReadOnlyList<ManifestEntry> entries,
        LocalScanResult scanResult,
        UpdateClient client,
        string filesBase,
        IProgress<LauncherProgress>? progress = null)
    {
        var rootFull = Path.GetFullPath(gameDirectory);
        // ToDictionary throws if the manifest lists the same path twice. Lookups below use the
        // default case-sensitive comparison, so scan paths must match manifest paths exactly.
        var entriesByPath = entries.ToDictionary(e => e.Path, e => e);
        // A CHANGED user-mutable file is left alone, but a MISSING one is still restored.
        var targets = scanResult.Problems
            .Where(p => (p.Status == LocalFileStatus.MISSING || p.Status == LocalFileStatus.CHANGED)
                        && !LauncherManagedPaths.IsLauncherGenerated(p.ManifestPath)
                        && (p.Status != LocalFileStatus.CHANGED || !LauncherManagedPaths.IsUserMutable(p.ManifestPath)))
            .ToList();

        var results = new List<RepairFileResult>();
        var repaired = 0;
        var failed = 0;
        var total = targets.Count;

        for (var i = 0; i < targets.Count; i++)
        {
            var check = targets[i];
            // Current is 1-based, so the third of five targets reports 3 of 5. Nothing is reported
            // when there are no targets.
            progress?.Report(new LauncherProgress
            {
                Current = i + 1,
                Total = total,
                Operation = "Repairing",
                CurrentFile = check.ManifestPath
            });

            if (!entriesByPath.TryGetValue(check.ManifestPath, out var entry))
            {
                failed++;
                results.Add(new RepairFileResult
                {
                    ManifestPath = check.ManifestPath,
                    Success = false,
                    Reason = "Manifest entry not found for repair target."
                });
                continue;
            }

            var (success, reason) = await RepairFileAsync(rootFull, entry, client, filesBase);
            if (success)
                repaired++;
            else
                failed++;
            results.Add(new RepairFileResult { ManifestPath = entry.Path, Success = success, Reason = reason });
        }

        return new RepairResult
        {
            NeedingRepairCount = targets.Count,
            RepairedCount = repaired,
            FailedCount = failed,
            Results = results
        };
    }

    /// <summary>
    /// Returns a success flag with an optional reason. Exceptions inside the try become a failure
    /// reason, so the caller's loop keeps going.
    /// </summary>
    private static async Task<(bool success, string? reason)> RepairFileAsync(
        string rootFull,
        ManifestEntry entry,
        UpdateClient client,
        string filesBase)
    {
        var safePath = LocalInstallScanner.ResolveSafePath(rootFull, entry.Path);
        if (safePath == null)
            return (false, "Manifest path failed safety validation.");

        if (PathSafety.HasUnsafeSymlinkComponent(rootFull, safePath))
            return (false, "Unsafe symlink component in destination path.");

        var destDir = Path.GetDirectoryName(safePath);
        if (string.IsNullOrEmpty(destDir))
            return (false, "Could not determine destination directory.");

        // The temp file sits beside the destination, so the final move stays within the same
        // directory.
        var tempPath = safePath + TempSuffix;
        var mutable = LauncherManagedPaths.IsUserMutable(entry.Path);

        try
        {
            // Never overwrite existing user-customized files.
            if (mutable && File.Exists(safePath))
                return (true, "Existing user-customized file preserved.");

            Directory.CreateDirectory(destDir);
            // A non-success HTTP status throws here and is caught below, which deletes the partial
            // temp file.
            await DownloadToFileAsync(client, filesBase, entry.Path, tempPath);

            var hash = await ComputeSha256Async(tempPath);
            if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(tempPath);
                return (false, "Downloaded file hash mismatch; original left untouched.");
            }

            // Mutable files are moved without overwrite. If one has appeared since the existence
            // check, the move throws and the catch reports a failure instead of replacing it.
            File.Move(tempPath, safePath, overwrite: !mutable);
            return (true, null);
        }
        catch (Exception ex)
        {
            TryDeleteFile(tempPath);
            return (false, "Repair failed: " + ex.Message);
        }
    }

    private static async Task DownloadToFileAsync(UpdateClient client, string filesBase, string manifestPath, string tempPath)
    {
        using var response = await client.GetFileResponseAsync(filesBase, manifestPath);
        response.EnsureSuccessStatusCode();
        await using var remoteStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any temp file left over from an earlier failed attempt.
        await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await remoteStream.CopyToAsync(fileStream);
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = await sha256.ComputeHashAsync(stream);
        // The hex is lowercased, and the comparison in RepairFileAsync ignores case, so uppercase
        // manifest hashes also match.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Best-effort cleanup that swallows every exception, so it cannot replace the result being
    /// returned.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
