/*
 * Runs the helper process that swaps in a new launcher executable and then keeps or undoes the
 * swap. Run validates the request and takes one of two branches: the normal path, or the path run
 * by an elevated copy of the helper. When the normal path lacks write access, it starts the
 * elevated copy and the two processes coordinate only through empty marker files in the health
 * folder, named after the request token. The child writes a swapped marker, the parent writes a
 * rollback marker, and an acknowledgement found by FileHealthReporter counts as healthy. Every
 * outcome is a HelperExit code, and each cleanup step catches its own errors so that it cannot
 * change that code.
 */
namespace NFSU2Launcher.AppLogic.Updates;

// The step that runs after the launcher has handed over. It is started either
// directly or elevated, replaces the launcher executable with the verified
// candidate, then waits for the new launcher to acknowledge that it is healthy
// and rolls back when it does not.
public sealed class UpdateHelper
{
    /// <summary>
    /// Every process wait and every process start in this class goes through this host.
    /// </summary>
    private readonly IUpdateHost _host;
    /// <summary>
    /// Checks a candidate file against the requested SHA-256; the replacer receives the same
    /// verifier and checks the staged copy again with it.
    /// </summary>
    private readonly CandidateVerifier _verifier;
    /// <summary>
    /// Supplies the parent, health and elevated timeouts, the poll interval and the path of the
    /// helper executable.
    /// </summary>
    private readonly UpdateHelperOptions _options;
    /// <summary>
    /// Optional log sink; every call goes through Log, so a sink that throws cannot abort an
    /// update.
    /// </summary>
    private readonly Action<string>? _log;
    private readonly UpdateReplacer _replacer;

    public UpdateHelper(
        IUpdateHost host,
        CandidateVerifier verifier,
        UpdateHelperOptions options,
        IUpdateFileOps? ops = null,
        Action<string>? log = null)
    {
        _host = host;
        _verifier = verifier;
        _options = options;
        _log = log;
        // When ops is null, the replacer falls back to the physical file operations.
        _replacer = new UpdateReplacer(_verifier, ops);
    }

    /// <summary>Process exit code. See <see cref="HelperExit"/>.</summary>
    public int Run(ApplyUpdateRequest request)
    {
        // A non-null result from Validate is the reason for rejecting the request; nothing on disk
        // is touched before this check.
        var invalid = request.Validate();
        if (invalid is not null)
        {
            Log("rejected arguments: " + invalid);
            return HelperExit.InvalidArguments;
        }
        UpdatePaths.TryCreate(request.UpdatesRoot, out var paths);

        // The elevated flag picks the branch. The elevated copy only swaps and then waits for an
        // ack or a rollback order. The normal run owns waiting for the parent, the health check
        // and cleanup.
        return request.Elevated
            ? RunElevatedStep(request, paths)
            : RunNormal(request, paths);
    }

    private int RunNormal(ApplyUpdateRequest r, UpdatePaths paths)
    {
        // The lock is held for the whole normal run, including any elevated handover, and is
        // released on return. A second helper gets AlreadyRunning, and startup recovery skips its
        // sweep while the lock is held. The elevated child never takes the lock because this run
        // holds it.
        using var hold = UpdateLock.TryAcquire(paths.LockPath);
        if (hold is null)
        {
            Log("another update is in progress");
            return HelperExit.AlreadyRunning;
        }

        // Wait for the launcher to exit. Until it is gone nothing has been
        // touched; a failure here is just a failed check.
        if (!_host.WaitForProcessExit(r.ParentPid, _options.ParentTimeout))
        {
            Log("launcher did not exit; nothing changed");
            return HelperExit.ParentStillRunning;
        }

        // Before it may touch the live install, the candidate must be the exact
        // pinned bytes. Otherwise nothing at all changes.
        var candidate = paths.CandidatePath(r.ReleaseId);
        // This is the first check of the candidate in its staging folder; the replacer hashes the
        // staged copy again before it swaps.
        var check = _verifier.Verify(candidate, r.Sha256);
        if (check != CandidateCheck.Ok)
        {
            Log($"candidate rejected: {check}");
            // A candidate that fails the check is deleted with its folder, so it is not tried
            // again. The launcher has already exited, so it is started again.
            DiscardStaging(paths, r);
            Relaunch(r.Target);
            return HelperExit.CandidateInvalid;
        }

        // Markers left over with the same token are removed before the swap, so an old ack or
        // rollback file cannot decide this run.
        ClearMarkers(paths, r.Token);
        var replaced = _replacer.Apply(r, paths);
        Log($"replace: {replaced}");
        // AccessDenied hands the work to an elevated copy. CandidateInvalid also drops the staging
        // folder. Any other status except Swapped keeps the staging folder and restarts the
        // unchanged launcher. Swapped falls through to the health check.
        switch (replaced)
        {
            case ReplaceStatus.AccessDenied:
                return ReplaceElevated(r, paths);
            case ReplaceStatus.CandidateInvalid:
                DiscardStaging(paths, r);
                Relaunch(r.Target);
                return HelperExit.CandidateInvalid;
            case not ReplaceStatus.Swapped:
                Relaunch(r.Target); // best effort: the old file is unchanged
                return HelperExit.ReplaceFailed;
        }

        // The new binary is started with the health flag and this run's token, and its ack is
        // looked up under that token.
        var process = _host.Launch(r.Target,
            new[] { UpdateCommandLine.HealthToken, r.Token });
        // A launch that returns null is treated like a process that exited without acknowledging,
        // so it leads to a rollback.
        var verdict = process is null
            ? Verdict.ProcessExited
            : WaitForVerdict(paths, r.Token, process, _options.HealthTimeout);

        if (verdict == Verdict.Healthy)
        {
            // Commit deletes the backup and any staged leftover, so a rollback is no longer
            // possible after this line.
            _replacer.Commit(r.Target);
            DiscardStaging(paths, r);
            ClearMarkers(paths, r.Token);
            // process cannot be null here, because a null launch gives ProcessExited and never
            // Healthy.
            process!.Dispose();
            Log("update committed");
            return HelperExit.Success;
        }

        Log($"health failed: {verdict}; rolling back");
        // The new launcher is stopped before the restore, so the restore does not race with the
        // binary it replaces.
        Terminate(process);
        // Rollback returns false when there is no backup, or when all ten restore attempts, made
        // 200 ms apart, fail.
        var restored = _replacer.Rollback(r.Target);
        DiscardStaging(paths, r);
        ClearMarkers(paths, r.Token);
        // The old launcher is started again only if it really was restored; RollbackFailed starts
        // nothing.
        if (restored)
        {
            Relaunch(r.Target);
        }
        return restored ? HelperExit.RolledBack : HelperExit.RollbackFailed;
    }

    /// <summary>
    /// Reached when the unelevated swap got access denied. It starts an elevated copy of the helper
    /// for the same request and plays the parent's part of the marker exchange. It waits for the
    /// swapped marker, runs the health check itself, and then either lets the child commit or
    /// writes the rollback marker.
    /// </summary>
    private int ReplaceElevated(ApplyUpdateRequest r, UpdatePaths paths)
    {
        // The copied record keeps the token, release ID, target and hash, so both processes use
        // the same marker names. The child treats this process as the parent it waits for.
        var elevated = r with
        {
            Elevated = true,
            ParentPid = Environment.ProcessId,
        };
        // The process started elevated is the helper executable from the options, not the target
        // launcher.
        var launch = _host.LaunchElevated(_options.HelperExePath, elevated.ToArguments());
        if (launch.Outcome == ElevationOutcome.Cancelled)
        {
            // The user declined the prompt; the original launcher stays.
            Log("elevation declined; original launcher kept");
            DiscardStaging(paths, r);
            Relaunch(r.Target);
            return HelperExit.ElevationDeclined;
        }
        // Any other outcome, or Started without a process object, counts as failed; unlike a
        // cancel, this keeps the staging folder.
        if (launch.Outcome != ElevationOutcome.Started || launch.Process is null)
        {
            Log("elevation failed");
            Relaunch(r.Target);
            return HelperExit.ReplaceFailed;
        }

        // The child handle is disposed on every return path below.
        using var child = launch.Process;
        // Returns false when the child exits, or the elevated timeout passes, before the swapped
        // marker appears.
        if (!WaitForFile(paths.SwappedPath(r.Token), child, _options.ElevatedTimeout))
        {
            // The child failed before the swap. The old file is still in place
            // for the original launcher.
            if (!child.HasExited)
            {
                // The child checks the rollback marker only after its own swap. If it gets that
                // far, it rolls back at once. It is given 30 seconds to exit.
                TryWrite(paths.RollbackPath(r.Token));
                child.WaitForExit(TimeSpan.FromSeconds(30));
            }
            // A child still running after that wait has no exit code, so ReplaceFailed is reported
            // in its place.
            var childExit = child.HasExited ? child.ExitCode : HelperExit.ReplaceFailed;
            Log($"elevated step ended without swap: {childExit}");
            ClearMarkers(paths, r.Token);
            // Only a CandidateInvalid exit drops the staging folder; every other failure keeps it
            // for a later attempt.
            if (childExit == HelperExit.CandidateInvalid)
            {
                DiscardStaging(paths, r);
            }
            Relaunch(r.Target);
            return childExit == HelperExit.CandidateInvalid
                ? HelperExit.CandidateInvalid
                : HelperExit.ReplaceFailed;
        }

        // The swap is done, so the same health check as on the unelevated path runs here, while
        // the child holds the backup and watches the same token.
        var process = _host.Launch(r.Target,
            new[] { UpdateCommandLine.HealthToken, r.Token });
        var verdict = process is null
            ? Verdict.ProcessExited
            : WaitForVerdict(paths, r.Token, process, _options.HealthTimeout);

        if (verdict == Verdict.Healthy)
        {
            // The child sees the same ack, commits and exits with Success; no success is reported
            // before that exit is seen.
            if (!child.WaitForExit(_options.ElevatedTimeout))
            {
                // No half-finished success. Ask the still-existing elevated
                // process to roll back.
                TryWrite(paths.RollbackPath(r.Token));
                Log("elevated step did not finish; not reporting success");
                process?.Dispose();
                return HelperExit.ElevatedNotConfirmed;
            }

            var childRc = child.ExitCode;
            // Success means the child deleted the backup, so only staging and markers are left to
            // clean up here.
            if (childRc == HelperExit.Success)
            {
                DiscardStaging(paths, r);
                ClearMarkers(paths, r.Token);
                process?.Dispose();
                Log("update committed (elevated swap)");
                return HelperExit.Success;
            }
            Log($"elevated step reported {childRc} after ACK");
            // RolledBack means the child restored the old binary, so the new launcher is stopped
            // and the restored one is started.
            if (childRc == HelperExit.RolledBack)
            {
                Terminate(process);
                DiscardStaging(paths, r);
                ClearMarkers(paths, r.Token);
                Relaunch(r.Target);
                return HelperExit.RolledBack;
            }
            // Any other child code leaves the files as the child left them; only the markers are
            // cleared and nothing is relaunched.
            process?.Dispose();
            ClearMarkers(paths, r.Token);
            return childRc == HelperExit.RollbackFailed
                ? HelperExit.RollbackFailed
                : HelperExit.ReplaceFailed;
        }

        Log($"health failed: {verdict}; asking elevated step to roll back");
        // The new launcher is stopped first. This process was denied write access to the target,
        // so the restore is left to the child through the rollback marker.
        Terminate(process);
        TryWrite(paths.RollbackPath(r.Token));
        var finished = child.WaitForExit(_options.ElevatedTimeout);
        DiscardStaging(paths, r);
        ClearMarkers(paths, r.Token);
        // A rollback is reported only when the child exits in time with RolledBack; a timeout or
        // any other code becomes RollbackFailed.
        var rolledBack = finished && child.ExitCode == HelperExit.RolledBack;
        if (rolledBack)
        {
            Relaunch(r.Target);
        }
        return rolledBack ? HelperExit.RolledBack : HelperExit.RollbackFailed;
    }

    /// <summary>
    /// The step the elevated copy runs.
    /// </summary>
    private int RunElevatedStep(ApplyUpdateRequest r, UpdatePaths paths)
    {
        if (!IsGenuineTarget(r.Target))
        {
            Log("target is not the launcher this helper was copied from; refusing");
            return HelperExit.TargetMismatch;
        }

        var candidate = paths.CandidatePath(r.ReleaseId);
        // A failed check returns before anything is staged; when the parent sees CandidateInvalid,
        // it drops the staging folder.
        if (_verifier.Verify(candidate, r.Sha256) != CandidateCheck.Ok)
        {
            return HelperExit.CandidateInvalid;
        }
        // The swapped marker is written right after the swap; this process then
        // keeps rollback authority until the new launcher acknowledges health
        // or a rollback is requested.
        switch (_replacer.Apply(r, paths))
        {
            case ReplaceStatus.CandidateInvalid: return HelperExit.CandidateInvalid;
            case ReplaceStatus.Swapped:
                TryWrite(paths.SwappedPath(r.Token));
                // No process is watched here. The wait ends on an ack, a rollback marker, or a
                // deadline 15 seconds after the parent's health window, so an ack that the parent
                // sees near its own deadline is still seen here.
                if (WaitForVerdict(paths, r.Token, null,
                    _options.HealthTimeout + TimeSpan.FromSeconds(15),
                    watchRollback: true) == Verdict.Healthy)
                {
                    _replacer.Commit(r.Target);
                    return HelperExit.Success;
                }
                // A rollback request and a timeout both restore the backup.
                return _replacer.Rollback(r.Target)
                    ? HelperExit.RolledBack
                    : HelperExit.RollbackFailed;
            // AccessDenied, TargetInvalid and Failed all become ReplaceFailed; the parent sees no
            // swapped marker and restarts the old launcher.
            default: return HelperExit.ReplaceFailed;
        }
    }

    /// <summary>
    /// Ties an elevated run to the launcher it was copied from. What matters is
    /// that the file being replaced is byte-for-byte this very launcher, not
    /// that its name looks right.
    /// </summary>
    private bool IsGenuineTarget(string target)
    {
        // The path rules run first, so no file is opened for a non-exe, a reparse point or a path
        // that is not plain.
        if (!UpdateReplacer.IsValidTarget(target))
        {
            return false;
        }
        try
        {
            var expected = HashOf(_options.HelperExePath);
            var actual = HashOf(target);
            return FileHash.Matches(expected, actual);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string HashOf(string path)
    {
        // FileShare.Read lets other readers open the file while it is hashed, but it keeps writers
        // out.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FileHash.Sha256Hex(stream);
    }

    /// <summary>
    /// How a health wait ends; only Healthy leads to keeping the new binary.
    /// </summary>
    private enum Verdict { Healthy, ProcessExited, TimedOut, RollbackRequested }

    /// <summary>
    /// Polls once per PollInterval. The ack is checked first, then a watched rollback marker, then
    /// the process exit, then the deadline, so an ack wins over a rollback marker that exists at
    /// the same time.
    /// </summary>
    private Verdict WaitForVerdict(UpdatePaths paths, string token, IUpdateProcess? process, TimeSpan timeout, bool watchRollback = false)
    {
        // The deadline is based on UtcNow, so a local time zone or daylight saving change does not
        // move it.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (FileHealthReporter.IsAcknowledged(paths, token))
            {
                return Verdict.Healthy;
            }
            if (watchRollback && File.Exists(paths.RollbackPath(token)))
            {
                return Verdict.RollbackRequested;
            }
            if (process is not null && process.HasExited)
            {
                // A process that exits may have written its ACK a moment early.
                return FileHealthReporter.IsAcknowledged(paths, token)
                    ? Verdict.Healthy
                    : Verdict.ProcessExited;
            }
            // With a zero timeout, the ack, rollback and process checks still run once before
            // TimedOut is returned.
            if (DateTime.UtcNow >= deadline)
            {
                return Verdict.TimedOut;
            }
            Thread.Sleep(_options.PollInterval);
        }
    }

    /// <summary>
    /// Returns true as soon as the file exists. On process exit or timeout, one last existence
    /// check catches a file written just before.
    /// </summary>
    private bool WaitForFile(string path, IUpdateProcess process, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!File.Exists(path))
        {
            if (process.HasExited || DateTime.UtcNow >= deadline)
            {
                return File.Exists(path);
            }
            Thread.Sleep(_options.PollInterval);
        }
        return true;
    }

    /// <summary>
    /// Kills the process if it is still running and waits up to 10 seconds for it. It always
    /// disposes the process, ignores errors from the kill and the wait, and does nothing for null.
    /// </summary>
    private static void Terminate(IUpdateProcess? process)
    {
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit(TimeSpan.FromSeconds(10));
        }
        catch (Exception)
        {
        }
        process.Dispose();
    }

    /// <summary>Best effort only.</summary>
    private void Relaunch(string target)
    {
        try
        {
            // The launched handle is disposed at once; a null result or an exception is ignored.
            _host.Launch(target, Array.Empty<string>())?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private static void DiscardStaging(UpdatePaths paths, ApplyUpdateRequest r)
    {
        try
        {
            // Removes the release folder together with the candidate; a folder that is already
            // gone makes Delete throw, and that is ignored.
            Directory.Delete(paths.StagingDir(r.ReleaseId), recursive: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Deletes this token's ack, its .tmp companion, and the swapped and rollback markers, each in
    /// its own try, so one failed delete does not stop the rest.
    /// </summary>
    private static void ClearMarkers(UpdatePaths paths, string token)
    {
        foreach (var path in new[]
                 {
                     paths.AckPath(token), paths.AckPath(token) + ".tmp",
                     paths.SwappedPath(token), paths.RollbackPath(token),
                 })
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

    private static void TryWrite(string path)
    {
        try
        {
            // The health folder may not exist yet. The marker file is empty because the other
            // process only checks that it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, Array.Empty<byte>());
        }
        catch (Exception)
        {
        }
    }

    private void Log(string line)
    {
        try
        {
            _log?.Invoke(line);
        }
        catch (Exception)
        {
        }
    }
}
