namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Process control for the updater: waits for a process ID to exit, and starts a program normally
/// or elevated.
/// </summary>
public interface IUpdateHost
{
    bool WaitForProcessExit(int pid, TimeSpan timeout);
    IUpdateProcess? Launch(string exePath, IReadOnlyList<string> arguments);
    ElevatedLaunch LaunchElevated(string exePath, IReadOnlyList<string> arguments);
}
