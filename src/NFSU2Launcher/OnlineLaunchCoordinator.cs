namespace NFSU2Launcher;

/// <summary>
/// What a launch ended in: Status is the launcher's status line, Detail the message or the
/// grant exchange's reason code, logged as is.
/// </summary>
public sealed record OnlineLaunchResult(string Status, string Detail);

/// <summary>
/// Runs the plain launch, and the online launch with its one-shot grant pipe:
/// a fresh pipe, the game started with its locator, then one exchange for that game's process,
/// raced against the game's exit and the login wait limit.
/// </summary>
public sealed class OnlineLaunchCoordinator
{
    public static readonly TimeSpan DefaultLoginTimeout = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan DefaultIoTimeout = TimeSpan.FromSeconds(10);

    private readonly Func<string, IGrantPipeServer> _serverFactory;
    private readonly IGameProcessStarter _starter;
    private readonly TimeSpan _loginTimeout;
    private readonly TimeSpan _ioTimeout;

    /// <summary>
    /// <paramref name="loginTimeout"/> bounds the wait for the game's online login and
    /// <paramref name="ioTimeout"/> each pipe read and write; null takes the defaults.
    /// </summary>
    public OnlineLaunchCoordinator(
        Func<string, IGrantPipeServer> serverFactory,
        IGameProcessStarter starter,
        TimeSpan? loginTimeout,
        TimeSpan? ioTimeout)
    {
        _serverFactory = serverFactory;
        _starter = starter;
        _loginTimeout = loginTimeout ?? DefaultLoginTimeout;
        _ioTimeout = ioTimeout ?? DefaultIoTimeout;
    }

    public OnlineLaunchResult RunNormal(string exePath, string gameDirectory)
    {
        var launched = _starter.StartNormal(exePath, gameDirectory);
        return new OnlineLaunchResult(launched.Success ? "Game started." : "Launch failed.", launched.Message);
    }

    public async Task<OnlineLaunchResult> RunAsync(
        string exePath,
        string gameDirectory,
        Func<CancellationToken, Task<LauncherApiClient.GrantResult>> requestGrant,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var shortName = GrantPipeProtocol.NewPipeShortName();
        IGrantPipeServer server;
        try
        {
            server = _serverFactory(shortName);
        }
        catch (Exception ex)
        {
            // No game is started without a pipe to serve it.
            return new OnlineLaunchResult("Online login failed.", ex.Message);
        }

        await using (server)
        {
            IStartedGame game;
            try
            {
                game = _starter.Start(exePath, gameDirectory, new Dictionary<string, string>
                {
                    [GrantPipeProtocol.EnvironmentVariable] = GrantPipeProtocol.LocatorFor(shortName),
                });
            }
            catch (Exception ex)
            {
                return new OnlineLaunchResult("Launch failed.", ex.Message);
            }

            using (game)
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                progress?.Report("Game started; waiting for online login...");
                var serve = server.ServeOnceAsync(game.ProcessId, requestGrant, _ioTimeout, wait.Token);
                var exited = game.WaitForExitAsync(wait.Token);
                var timedOut = Task.Delay(_loginTimeout, wait.Token);
                var first = await Task.WhenAny(serve, exited, timedOut).ConfigureAwait(false);
                // Ends whichever of the three is still running.
                wait.Cancel();
                cancellationToken.ThrowIfCancellationRequested();

                if (first == exited)
                    return new OnlineLaunchResult("Game closed before online login.", "game_exited");
                if (first == timedOut)
                    return new OnlineLaunchResult("Online login timed out.", "login_timeout");

                GrantExchange.Outcome outcome;
                try
                {
                    outcome = await serve.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return new OnlineLaunchResult("Online login failed.", ex.Message);
                }

                return new OnlineLaunchResult(StatusFor(outcome), outcome.Reason ?? string.Empty);
            }
        }
    }

    private static string StatusFor(GrantExchange.Outcome outcome) => outcome.Served
        ? "Online login sent to the game."
        : outcome.Reason switch
        {
            "client_not_launched_game" => "Online login refused: unexpected pipe client.",
            "api_unavailable" => "Online login failed: server unavailable.",
            "api_status_401" or "api_status_403" => "Online login refused by the server.",
            "account_too_long" => "This account cannot be used for online login.",
            _ => "Online login failed.",
        };
}
