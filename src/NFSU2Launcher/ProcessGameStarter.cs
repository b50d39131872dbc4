using System.Diagnostics;
using System.Runtime.Versioning;

namespace NFSU2Launcher;

/// <summary>
/// Starts SPEED2.exe as a real process: the plain launch through <see cref="GameLauncher"/>, and
/// the online launch directly (no shell) with the pipe locator in the child's environment only.
/// </summary>
public sealed class ProcessGameStarter : IGameProcessStarter
{
    [SupportedOSPlatform("windows")]
    public GameLaunchResult StartNormal(string executablePath, string workingDirectory) =>
        GameLauncher.StartNormal(executablePath, workingDirectory);

    public IStartedGame Start(
        string executablePath,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? childEnvironment)
    {
        // The locator reaches the game through its own environment, never the launcher's.
        GrantPipeProtocol.ClearInheritedLocator();
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = Path.GetFullPath(workingDirectory),
            UseShellExecute = false,
        };
        foreach (var (name, value) in childEnvironment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("SPEED2.exe did not start.");
        return new StartedGame(process);
    }

    private sealed class StartedGame(Process process) : IStartedGame
    {
        public int ProcessId => process.Id;

        public Task WaitForExitAsync(CancellationToken cancellationToken) =>
            process.WaitForExitAsync(cancellationToken);

        public void Dispose() => process.Dispose();
    }
}
