/*
 * Serves one grant exchange over a single-instance, message-mode named pipe that only the current
 * user can open. Create makes the pipe, ServeOnceAsync waits for a client and hands a Connection
 * to GrantExchange.RunAsync, and DisposeAsync closes the pipe. Connection reads and writes whole
 * messages, with each operation bounded by ioTimeout. It also reports the client's process id, so
 * the exchange can check which process connected.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace NFSU2Launcher;

/// <summary>
/// The grant pipe on Windows: one instance of the per-launch named pipe, open to the current user
/// only, serving a single <see cref="GrantExchange"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NamedPipeGrantServer : IGrantPipeServer
{
    private readonly NamedPipeServerStream _pipe;

    /// <summary>
    /// The constructor is private, so Create is the only way to get an instance.
    /// </summary>
    private NamedPipeGrantServer(NamedPipeServerStream pipe) => _pipe = pipe;

    /// <summary>Creates the pipe named <paramref name="shortName"/> (no \\.\pipe\ prefix).</summary>
    public static NamedPipeGrantServer Create(string shortName) =>
        new(new NamedPipeServerStream(
            shortName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly));

    public async Task<GrantExchange.Outcome> ServeOnceAsync(
        int expectedProcessId,
        Func<CancellationToken, Task<LauncherApiClient.GrantResult>> requestGrant,
        TimeSpan ioTimeout,
        CancellationToken cancellationToken)
    {
        // Only the caller's token limits the wait for a client, because ioTimeout applies to reads
        // and writes alone.
        await _pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await GrantExchange.RunAsync(
            new Connection(_pipe, ioTimeout), expectedProcessId, requestGrant, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    private sealed class Connection(NamedPipeServerStream pipe, TimeSpan ioTimeout) : IGrantPipeConnection
    {
        /// <summary>
        /// This is null when the native call fails, and the exchange then has no process id to
        /// compare.
        /// </summary>
        public int? ClientProcessId =>
            GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var id) ? (int)id : null;

        /// <summary>Null for a message longer than <paramref name="maxBytes"/>, a read that fails or one that times out.</summary>
        public async Task<byte[]> ReadMessageAsync(int maxBytes, CancellationToken cancellationToken)
        {
            // The token is linked to the caller's, so each call is cut off by ioTimeout, which
            // starts again for every read or write, or by the caller's cancellation.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bounded.CancelAfter(ioTimeout);
            var buffer = new byte[maxBytes];
            var total = 0;
            try
            {
                do
                {
                    // A message that fills the buffer without completing returns null. With
                    // maxBytes 4 and a 6-byte message, the first read returns 4, IsMessageComplete
                    // is false, and the next pass finds total equal to maxBytes.
                    if (total == maxBytes)
                        return null!;
                    var read = await pipe.ReadAsync(buffer.AsMemory(total), bounded.Token).ConfigureAwait(false);
                    // A read of zero bytes means the client closed the pipe before the message
                    // ended.
                    if (read == 0)
                        return null!;
                    total += read;
                }
                while (!pipe.IsMessageComplete);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Because of the filter, cancellation by the caller is rethrown, and only I/O
                // errors and the ioTimeout end up here.
                return null!;
            }

            // The result is trimmed to the bytes actually received.
            return buffer[..total];
        }

        public async Task WriteMessageAsync(byte[] message, CancellationToken cancellationToken)
        {
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bounded.CancelAfter(ioTimeout);
            // WaitForPipeDrain blocks, so it runs on the thread pool, and WaitAsync ends the await
            // at the timeout even if the blocking call is still waiting.
            await pipe.WriteAsync(message, bounded.Token).ConfigureAwait(false);
            // The reply must be read before the pipe closes with the server.
            await Task.Run(pipe.WaitForPipeDrain, bounded.Token).WaitAsync(bounded.Token).ConfigureAwait(false);
        }
    }
}
