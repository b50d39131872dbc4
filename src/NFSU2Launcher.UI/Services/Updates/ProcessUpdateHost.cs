/*
 * Wraps process operations for the update system: waiting for a process by id to exit, starting a
 * helper executable either directly or through the UAC "runas" verb, and wrapping each started
 * process in a handle. Both launch methods turn any exception into a result (null, Failed or
 * Cancelled). Arguments from both launch paths go through JoinArguments, and the handle owns the
 * Process until it is disposed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using NFSU2Launcher.AppLogic.Updates;

namespace NFSU2Launcher.UI.Services.Updates;

/// <summary>
/// The process adapter created in the composition root.  The application service never references
/// System.Diagnostics directly, keeping its orchestration portable and testable.
/// </summary>
public sealed class ProcessUpdateHost : IUpdateHost
{
    private const int ErrorCancelled = 1223;  // Win32 ERROR_CANCELLED.

    /// <summary>
    /// Returns true when the process ends within the timeout and false when the timeout runs out
    /// first.
    /// </summary>
    public bool WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            return process.WaitForExit(timeout);
        }
        catch (ArgumentException) { return true; }       // The process is already gone.
        catch (InvalidOperationException) { return true; }
    }

    public IUpdateProcess? Launch(string exePath, IReadOnlyList<string> arguments)
    {
        try
        {
            // UseShellExecute is false, so the executable is started directly, with its own folder
            // as the working directory.
            Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = JoinArguments(arguments),
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath),
            });
            // Process.Start can return null, so null here means "not started" for both that case
            // and any exception.
            return process is null ? null : new ProcessHandle(process);
        }
        catch (Exception) { return null; }
    }

    public ElevatedLaunch LaunchElevated(string exePath, IReadOnlyList<string> arguments)
    {
        // The runas verb goes through the Windows shell, so other platforms report Failed without
        // trying.
        if (!OperatingSystem.IsWindows())
            return new ElevatedLaunch(ElevationOutcome.Failed, null);
        try
        {
            // The shell path is required for Verb to take effect; runas asks Windows for
            // elevation.
            Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = JoinArguments(arguments),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exePath),
            });
            return process is null
                ? new ElevatedLaunch(ElevationOutcome.Failed, null)
                : new ElevatedLaunch(ElevationOutcome.Started, new ProcessHandle(process));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // Declining the UAC prompt shows up as this Win32 error, so the caller can tell
            // refusal apart from failure.
            return new ElevatedLaunch(ElevationOutcome.Cancelled, null);
        }
        catch (Exception) { return new ElevatedLaunch(ElevationOutcome.Failed, null); }
    }

    /// <summary>
    /// ProcessStartInfo.Arguments is a single string; quote any argument containing whitespace so the
    /// helper's parser receives the exact item rather than splitting it.
    /// </summary>
    private static string JoinArguments(IReadOnlyList<string> args) =>
        string.Join(' ', args.Select(a => a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a));

    private sealed class ProcessHandle : IUpdateProcess
    {
        private readonly Process _process;

        public ProcessHandle(Process process) => _process = process;

        public bool HasExited
        {
            // An InvalidOperationException is treated as exited rather than thrown.
            get { try { return _process.HasExited; } catch (InvalidOperationException) { return true; } }
        }

        public int ExitCode
        {
            // Process.ExitCode throws InvalidOperationException while the process is still
            // running, so -1 is also returned before exit.
            get { try { return _process.ExitCode; } catch (InvalidOperationException) { return -1; } }
        }

        public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);

        /// <summary>
        /// Also kills any child processes the helper started.
        /// </summary>
        public void Kill() => _process.Kill(entireProcessTree: true);

        public void Dispose() => _process.Dispose();
    }
}
