/*
 * Tests OnlineLaunchCoordinator and LauncherApplication's online play with fakes held in memory.
 * FakeStarter records each start and runs OnStart to play the game's part, which may connect to
 * MemoryGrantServer with a process id and a request. The server hands that connection to the real
 * GrantExchange.RunAsync, and the reply written back completes the game's task. RunOnline builds
 * this wiring around one coordinator run and checks the cleanup and the pipe locator passed to the
 * game.
 */
using System.Net;
using System.Text;
using NFSU2Launcher.AppLogic;
using Xunit;

namespace NFSU2Launcher.Tests;

/// <summary>A grant pipe in memory: the game's side connects with a process id and a request and reads the reply.</summary>
public sealed class MemoryGrantServer : IGrantPipeServer
{
    /// <summary>
    /// Continuations run asynchronously, so ServeOnceAsync does not resume inside ConnectAsync on
    /// the game callback's thread. Only the first connection is kept, because TrySetResult ignores
    /// later ones.
    /// </summary>
    private readonly TaskCompletionSource<Connection> _client = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool Disposed { get; private set; }

    public Task<string> ConnectAsync(int? processId, string request)
    {
        var connection = new Connection(processId, Encoding.ASCII.GetBytes(request));
        _client.TrySetResult(connection);
        return connection.Reply.Task;
    }

    /// <summary>
    /// This waits for a connection until cancellation, and the given ioTimeout plays no part here.
    /// </summary>
    public async Task<GrantExchange.Outcome> ServeOnceAsync(int expectedProcessId,
        Func<CancellationToken, Task<LauncherApiClient.GrantResult>> requestGrant, TimeSpan ioTimeout, CancellationToken cancellationToken) =>
        await GrantExchange.RunAsync(await _client.Task.WaitAsync(cancellationToken), expectedProcessId, requestGrant, cancellationToken);

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }

    private sealed class Connection(int? processId, byte[] request) : IGrantPipeConnection
    {
        public TaskCompletionSource<string> Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int? ClientProcessId => processId;
        /// <summary>
        /// The whole request is returned whatever maxBytes says.
        /// </summary>
        public Task<byte[]> ReadMessageAsync(int maxBytes, CancellationToken cancellationToken) => Task.FromResult(request);

        public Task WriteMessageAsync(byte[] message, CancellationToken cancellationToken)
        {
            Reply.TrySetResult(Encoding.ASCII.GetString(message));
            return Task.CompletedTask;
        }
    }
}

/// <summary>Records each start and plays the game's part through <see cref="OnStart"/>.</summary>
public sealed class FakeStarter : IGameProcessStarter
{
    /// <summary>
    /// Each entry is the environment passed to one online start, and null when none was passed.
    /// </summary>
    public List<IReadOnlyDictionary<string, string>?> Started { get; } = new();
    public List<string> NormalStarts { get; } = new();
    public bool NormalSucceeds { get; set; } = true;
    public Action<FakeGame>? OnStart { get; set; }

    public IStartedGame Start(string executablePath, string workingDirectory, IReadOnlyDictionary<string, string>? childEnvironment)
    {
        Started.Add(childEnvironment);
        var game = new FakeGame();
        OnStart?.Invoke(game);
        return game;
    }

    public GameLaunchResult StartNormal(string executablePath, string workingDirectory)
    {
        NormalStarts.Add(executablePath);
        return new GameLaunchResult { Success = NormalSucceeds, Message = NormalSucceeds ? "Launched SPEED2.exe." : "Failed to launch SPEED2.exe: denied" };
    }

    public sealed class FakeGame : IStartedGame
    {
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// 4242 is the id the tests connect with, and the stranger case uses 999 so that it does
        /// not match.
        /// </summary>
        public int ProcessId => 4242;
        public bool Disposed { get; private set; }
        public void Exit() => _exited.TrySetResult();
        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exited.Task.WaitAsync(cancellationToken);
        public void Dispose() => Disposed = true;
    }
}

public class OnlineLaunchTests
{
    /// <summary>Runs the coordinator with the game's part played by <paramref name="game"/>; returns the result and the reply the game read.</summary>
    private static async Task<(OnlineLaunchResult Result, string? Reply)> RunOnline(
        Func<FakeStarter.FakeGame, MemoryGrantServer, Task<string>?> game)
    {
        var server = new MemoryGrantServer();
        var starter = new FakeStarter();
        Task<string>? reply = null;
        FakeStarter.FakeGame? startedGame = null;
        // OnStart runs inside Start, so the game's part sees the started game and the server
        // before the coordinator waits. Its reply task is kept for the end.
        starter.OnStart = started => reply = game(startedGame = started, server);
        var api = new FakeServer();
        api.Tokens.Add("token-1");
        using var client = new LauncherApiClient(FakeServer.BaseUrl + "api/", api);
        // The short TimeSpan means the case where the game never connects ends quickly.
        var coordinator = new OnlineLaunchCoordinator(_ => server, starter, TimeSpan.FromMilliseconds(300), null);

        var result = await coordinator.RunAsync("SPEED2.exe", "/game", ct => client.RequestGrantAsync("token-1", ct), null, CancellationToken.None);

        Assert.True(server.Disposed);
        Assert.True(startedGame!.Disposed);
        // There must be exactly one start, and its environment must carry the locator. The part
        // after the prefix must be a valid short name.
        var locator = Assert.Single(starter.Started)![GrantPipeProtocol.EnvironmentVariable];
        Assert.True(GrantPipeProtocol.IsValidShortName(locator[GrantPipeProtocol.PipeNamePrefix.Length..]), locator);
        // The reply is awaited for at most 5 s, and it is null when the game never connected.
        return (result, reply is null ? null : await reply.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task The_game_that_asks_gets_the_grant_through_the_pipe()
    {
        // The game connects with the started game's id and the protocol's request text.
        var (result, reply) = await RunOnline((_, server) => server.ConnectAsync(4242, GrantPipeProtocol.Request));

        Assert.Equal(new OnlineLaunchResult("Online login sent to the game.", "ok"), result);
        Assert.StartsWith("ok v1 nonce=", reply);
        // The nonce changes from run to run, so only the start and end of the reply are checked.
        Assert.EndsWith(" id=racer persona=Racer ttl=30\n", reply);
    }

    [Fact]
    public async Task Online_launches_that_end_without_a_grant_say_why()
    {
        // Here the game exits without connecting at all.
        var closed = await RunOnline((game, _) => { game.Exit(); return null; });
        Assert.Equal(new OnlineLaunchResult("Game closed before online login.", "game_exited"), closed.Result);

        var silent = await RunOnline((_, _) => null);
        Assert.Equal(new OnlineLaunchResult("Online login timed out.", "login_timeout"), silent.Result);

        // A client with another process id connects. Its reply task is discarded because the
        // connection is refused.
        var stranger = await RunOnline((game, server) => { _ = server.ConnectAsync(999, GrantPipeProtocol.Request); return null; });
        Assert.Equal(new OnlineLaunchResult("Online login refused: unexpected pipe client.", "client_not_launched_game"), stranger.Result);
    }

    [Fact]
    public void A_plain_launch_reports_what_the_starter_did()
    {
        var starter = new FakeStarter();
        // A plain launch never calls the pipe factory, and Started stays empty.
        var coordinator = new OnlineLaunchCoordinator(_ => new MemoryGrantServer(), starter, null, null);

        Assert.Equal(new OnlineLaunchResult("Game started.", "Launched SPEED2.exe."), coordinator.RunNormal("/game/SPEED2.exe", "/game"));
        starter.NormalSucceeds = false;
        Assert.Equal("Launch failed.", coordinator.RunNormal("/game/SPEED2.exe", "/game").Status);
        Assert.Equal(["/game/SPEED2.exe", "/game/SPEED2.exe"], starter.NormalStarts);
        Assert.Empty(starter.Started);
    }

    [Fact]
    public async Task Off_windows_the_default_pipe_factory_refuses_before_any_game_starts()
    {
        // These are the default dependencies off Windows. The grant delegate throws, which shows
        // the refusal comes before any grant request.
        var result = await LauncherApplicationDependencies.CreateDefault().OnlineLaunch.RunAsync(
            "/nonexistent/SPEED2.exe", "/nonexistent", _ => throw new InvalidOperationException(), null, CancellationToken.None);

        Assert.Equal(new OnlineLaunchResult("Online login failed.", "ONLINE requires Windows."), result);
    }

    /// <summary>
    /// Prepared ignores its inputs and reports the folder ready with SPEED2.exe, so PlayOnlineAsync
    /// goes straight to launching.
    /// </summary>
    private static GameLaunchResult Prepared(string directory, IReadOnlyList<ManifestEntry> entries, LocalScanResult scan, UpdateMetadata metadata, LaunchMode mode) =>
        new() { Success = true, Message = "Ready to launch.", ExecutablePath = Path.Combine(directory, "SPEED2.exe") };

    [Fact]
    public async Task Play_online_signs_in_starts_the_game_with_the_locator_and_a_401_grant_signs_out()
    {
        MemoryGrantServer? server = null;
        var starter = new FakeStarter();
        Task<string>? reply = null;
        // The factory assigns server before Start runs, so the callback can connect to the server
        // of that same launch.
        starter.OnStart = game => reply = server!.ConnectAsync(game.ProcessId, GrantPipeProtocol.Request);
        using var h = new Harness(new OnlineLaunchCoordinator(_ => server = new MemoryGrantServer(), starter, null, null), Prepared);

        await h.App.PlayOnlineAsync();
        // A user who is not signed in gets no start at all.
        Assert.Equal("Sign in to play online.", h.App.State.StatusText);
        Assert.Empty(starter.Started);

        await h.App.SignInAsync("racer", "secret");
        Assert.True(h.App.State.Account.SignedIn);

        await h.App.PlayOnlineAsync();

        Assert.StartsWith(GrantPipeProtocol.PipeNamePrefix, Assert.Single(starter.Started)![GrantPipeProtocol.EnvironmentVariable]);
        Assert.Matches("^ok v1 nonce=[0-9A-F]+ id=racer persona=Racer ttl=30\n$", await reply!);
        Assert.Equal("Online login sent to the game.", h.App.State.StatusText);
        Assert.True(h.App.State.Account.SignedIn);

        // An Unauthorized grant sends the game an error reply, signs the user out, and sets the
        // session-expired message.
        h.Server.GrantStatus = HttpStatusCode.Unauthorized;
        await h.App.PlayOnlineAsync();

        Assert.Equal("err v1 grant_failed\n", await reply!);
        // The network config written for this launch has the launcher section set to online mode.
        Assert.Contains("[launcher]\nmode = online\n", File.ReadAllText(h.Folder.PathOf("scripts/net_u2.ini")));
        Assert.False(h.App.State.Account.SignedIn);
        Assert.Equal("Session expired. Sign in again.", h.App.State.Account.Message);
        Assert.Equal("Online login refused by the server.", h.App.State.StatusText);
        Assert.Contains("Game started; waiting for online login...", h.Log);
    }
}
