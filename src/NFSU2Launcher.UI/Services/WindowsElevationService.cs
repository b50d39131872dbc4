/*
 * Detects whether the current Windows identity belongs to the Administrators role, and restarts
 * the launcher's own executable through the UAC "runas" verb. On other platforms the unavailable
 * variant reports no elevation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Services;

/// <summary>
/// Windows administrator detection plus UAC self-restart.  A launcher already running as
/// Administrator never prompts.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsElevationService : IElevationService
{
    private const int ErrorCancelled = 1223;

    public bool IsElevated
    {
        get
        {
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // Any failure reading the identity counts as not elevated.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Restarting needs the current executable's path.
    /// </summary>
    public bool CanElevate => !IsElevated && Environment.ProcessPath is not null;

    public ElevationResult TryRestartElevated()
    {
        if (!CanElevate) return ElevationResult.Unsupported;
        try
        {
            // The new process's handle is disposed at once. Started means only that the launch
            // began, not that this instance exits.
            Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            })?.Dispose();
            return ElevationResult.Started;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // The user declined the UAC prompt.
            return ElevationResult.Cancelled;
        }
        catch { return ElevationResult.Failed; }
    }
}

public sealed class UnavailableElevationService : IElevationService
{
    public bool IsElevated => false;
    public bool CanElevate => false;
    public ElevationResult TryRestartElevated() => ElevationResult.Unsupported;
}
