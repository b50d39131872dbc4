namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Local filesystem operations used to replace the launcher, kept behind an
/// interface so they can be substituted.
/// </summary>
public interface IUpdateFileOps
{
    void Stage(string candidate, string staged);
    void Swap(string staged, string target, string backup);
    void Restore(string backup, string target);
}

public sealed class PhysicalUpdateFileOps : IUpdateFileOps
{
    public void Stage(string candidate, string staged)
    {
        using (var source = new FileStream(
            candidate, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var dest = new FileStream(
            staged, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            source.CopyTo(dest);
        }
    }

    /// <summary>
    /// File.Replace needs the staged file on the same volume as the target; staging next to the
    /// target ensures that.
    /// </summary>
    public void Swap(string staged, string target, string backup) =>
        File.Replace(staged, target, backup, ignoreMetadataErrors: true);

    /// <summary>
    /// If the target exists it is overwritten in place; if the swap left it missing, the backup is
    /// moved back instead.
    /// </summary>
    public void Restore(string backup, string target)
    {
        if (File.Exists(target))
        {
            File.Replace(backup, target, null, ignoreMetadataErrors: true);
            return;
        }
        File.Move(backup, target);
    }
}

// The one piece of the updater that touches the launcher executable itself.
// Every call re-checks its own preconditions against the filesystem rather
// than trusting a caller's flag. It moves a verified candidate onto the
// launcher's own path, and keeps the old file addressable until a separate,
// later step decides the new one is healthy.
public sealed class UpdateReplacer
{
    private readonly CandidateVerifier _verifier;
    private readonly IUpdateFileOps _ops;

    public UpdateReplacer(
        CandidateVerifier verifier,
        IUpdateFileOps? ops = null)
    {
        _verifier = verifier;
        _ops = ops ?? new PhysicalUpdateFileOps();
    }

    /// <summary>
    /// A path is swappable only when it is a plain local `.exe` that exists and
    /// is neither a directory nor a reparse point, and no ancestor directory is
    /// a reparse point. Anything else is rejected before anything is copied.
    /// </summary>
    public static bool IsValidTarget(string target)
    {
        if (!UpdatePaths.IsPlainAbsoluteLocalPath(target))
        {
            return false;
        }
        if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            var file = new FileInfo(target);
            if (!file.Exists
                || (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                return false;
            }
            // The loop stops before the root, whose Parent is null, so the drive root itself is
            // never tested.
            for (var dir = file.Directory; dir is not null && dir.Parent is not null; dir = dir.Parent)
            {
                if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the candidate into a sibling staging path, re-verifies it and
    /// swaps it in. Nothing is touched until a verified candidate exists in the
    /// same directory, and the old file is moved aside rather than deleted so a
    /// failure never leaves the launcher missing.
    /// </summary>
    public ReplaceStatus Apply(ApplyUpdateRequest request, UpdatePaths paths)
    {
        var target = request.Target;
        if (!IsValidTarget(target))
        {
            return ReplaceStatus.TargetInvalid;
        }

        var candidate = paths.CandidatePath(request.ReleaseId);
        var staged = UpdatePaths.StagedPath(target);
        var backup = UpdatePaths.BackupPath(target);

        // 1. Stage next to the target. Copying, not moving: if the swap below
        //    fails, the candidate folder is still intact for the next attempt.
        try
        {
            _ops.Stage(candidate, staged);
        }
        catch (UnauthorizedAccessException)
        {
            TryDelete(staged);
            return ReplaceStatus.AccessDenied;
        }
        catch (FileNotFoundException)
        {
            TryDelete(staged);
            return ReplaceStatus.CandidateInvalid;
        }
        catch (Exception)
        {
            TryDelete(staged);
            return ReplaceStatus.Failed;
        }

        // 2. Re-verify the staged copy: the bytes on disk are not the bytes
        //    that were hashed until this check passes.
        if (_verifier.Verify(staged, request.Sha256) != CandidateCheck.Ok)
        {
            TryDelete(staged);
            return ReplaceStatus.CandidateInvalid;
        }

        // 3. Swap. `File.Replace` keeps the destination's ACLs and keeps the
        //    old file as the backup.
        try
        {
            _ops.Swap(staged, target, backup);
            return ReplaceStatus.Swapped;
        }
        catch (UnauthorizedAccessException)
        {
            TryDelete(staged);
            // If the target is still present this is a permissions problem worth elevating. If it
            // is missing, the swap got partway, so the backup is moved back and the result is
            // Failed.
            return File.Exists(target)
                ? ReplaceStatus.AccessDenied
                : RecoverMissingTarget(target, backup);
        }
        catch (Exception)
        {
            TryDelete(staged);
            if (!File.Exists(target))
            {
                RecoverMissingTarget(target, backup);
            }
            return ReplaceStatus.Failed;
        }
    }

    /// <summary>
    /// Discards the rollback copy and any leftover staging file once the new
    /// binary is accepted.
    /// </summary>
    public void Commit(string target)
    {
        TryDelete(UpdatePaths.BackupPath(target));
        TryDelete(UpdatePaths.StagedPath(target));
    }

    /// <summary>
    /// Restores the previous binary over the target. A bounded retry
    /// accommodates a file that is transiently locked: up to ten attempts,
    /// 200 ms apart.
    /// </summary>
    public bool Rollback(string target)
    {
        var backup = UpdatePaths.BackupPath(target);
        if (!File.Exists(backup))
        {
            return false;
        }

        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                _ops.Restore(backup, target);
                // A Restore that returns without a target in place is still a failure.
                return File.Exists(target);
            }
            catch (Exception)
            {
                Thread.Sleep(200);
            }
        }
        return false;
    }

    private ReplaceStatus RecoverMissingTarget(string target, string backup)
    {
        try
        {
            if (!File.Exists(target) && File.Exists(backup))
            {
                _ops.Restore(backup, target);
            }
        }
        catch (Exception)
        {
        }
        return ReplaceStatus.Failed;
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
}
