/*
 * Abstracts starting the game executable. Start returns a disposable handle that exposes the
 * process id and an awaitable exit, while StartNormal returns a launch result directly.
 */
namespace NFSU2Launcher;

/// <summary>
/// Starts SPEED2.exe with an explicit working directory.
/// </summary>
public interface IGameProcessStarter
{
    IStartedGame Start(
        string executablePath,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? childEnvironment);

    GameLaunchResult StartNormal(string executablePath, string workingDirectory);
}

public interface IStartedGame : IDisposable
{
    int ProcessId { get; }
    Task WaitForExitAsync(CancellationToken cancellationToken);
}
