/*
 * Declares both sides of a single named-pipe grant exchange. The server serves one exchange for an
 * expected process id and gets the grant through a caller-supplied callback, and the connection
 * reads and writes whole messages.
 */
namespace NFSU2Launcher;

/// <summary>
/// Server side of the handoff named-pipe protocol.
/// </summary>
public interface IGrantPipeServer : IAsyncDisposable
{
    Task<GrantExchange.Outcome> ServeOnceAsync(
        int expectedProcessId,
        Func<CancellationToken, Task<LauncherApiClient.GrantResult>> requestGrant,
        TimeSpan ioTimeout,
        CancellationToken cancellationToken);
}

public interface IGrantPipeConnection
{
    int? ClientProcessId { get; }
    Task<byte[]> ReadMessageAsync(int maxBytes, CancellationToken cancellationToken);
    Task WriteMessageAsync(byte[] message, CancellationToken cancellationToken);
}
