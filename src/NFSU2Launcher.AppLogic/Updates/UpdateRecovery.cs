/*
 * Cleans up what past updates left under the updates root and beside the running executable. While
 * holding the update lock, it drops partial downloads and release folders older than a week. It
 * also drops helper copies older than an hour, health markers older than a day, the staged file
 * beside selfPath, and a backup beside it once it is over a day old. Ages are measured against the
 * nowUtc passed in, and every delete, as well as the whole sweep, swallows its errors.
 */
namespace NFSU2Launcher.AppLogic.Updates;

// The sweep run at startup. A missing file or a permissions problem is never
// an error the user can see.
public static class UpdateRecovery
{
    /// <summary>
    /// Staging folders are judged by the folder's last write time; a folder left untouched for more
    /// than seven days is removed.
    /// </summary>
    public static readonly TimeSpan StagingMaxAge = TimeSpan.FromDays(7);
    public static readonly TimeSpan HelperMaxAge = TimeSpan.FromHours(1);
    public static readonly TimeSpan BackupMaxAge = TimeSpan.FromDays(1);

    public static void Run(UpdatePaths paths, string? selfPath, DateTime nowUtc)
    {
        // Recovery touches the same files as an update in progress. If another
        // launcher holds the lock, skipping this sweep is safer than deleting
        // its files.
        using var hold = UpdateLock.TryAcquire(paths.LockPath);
        if (hold is null)
        {
            return;
        }
        try
        {
            if (Directory.Exists(paths.Root))
            {
                foreach (var dir in Directory.EnumerateDirectories(paths.Root))
                {
                    var name = Path.GetFileName(dir);
                    // Skips the helpers and health folders and any name that is not a valid
                    // release ID, so other folders in the root are never deleted.
                    if (name is "helpers" or "health"
                        || !LauncherUpdateMetadataParser.IsSafeReleaseId(name))
                    {
                        continue;
                    }
                    // For example, a folder last written nine days before nowUtc is past the
                    // seven-day limit and is deleted, while one written two days before keeps its
                    // candidate.
                    var expired = nowUtc - Directory.GetLastWriteTimeUtc(dir) > StagingMaxAge;
                    // A partial download is useless by definition.
                    TryDelete(Path.Combine(dir, UpdatePaths.CandidateName + ".part"));
                    if (expired)
                    {
                        TryDeleteDir(dir);
                    }
                }
            }

            Sweep(paths.HelpersDir, HelperMaxAge, nowUtc, directories: true);
            // Health markers use a fixed limit of one day instead of a named constant.
            Sweep(paths.HealthDir, TimeSpan.FromDays(1), nowUtc, directories: false);

            if (selfPath is not null)
            {
                // The staged copy is deleted at any age, while the backup is kept for a day after
                // its last write.
                TryDelete(UpdatePaths.StagedPath(selfPath));
                var backup = UpdatePaths.BackupPath(selfPath);
                if (File.Exists(backup) && nowUtc - File.GetLastWriteTimeUtc(backup) > BackupMaxAge)
                {
                    TryDelete(backup);
                }
            }
        }
        catch (Exception)
        {
            // Startup recovery is best effort; never block the launcher.
        }
    }

    private static void Sweep(string dir, TimeSpan maxAge, DateTime nowUtc, bool directories)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        foreach (var entry in directories ? Directory.EnumerateDirectories(dir) : Directory.EnumerateFiles(dir))
        {
            var modified = directories ? Directory.GetLastWriteTimeUtc(entry) : File.GetLastWriteTimeUtc(entry);
            // An entry exactly at the age limit is kept; only entries strictly older are deleted.
            if (nowUtc - modified <= maxAge)
            {
                continue;
            }
            if (directories)
            {
                TryDeleteDir(entry);
            }
            else
            {
                TryDelete(entry);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception)
        {
        }
    }
}
