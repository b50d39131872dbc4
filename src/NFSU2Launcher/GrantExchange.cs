using System.Security.Cryptography;

namespace NFSU2Launcher;

/// <summary>
/// Native-launcher side of the grant pipe exchange. The
/// transport is injected as <see cref="IGrantPipeConnection"/> so the whole
/// exchange is provable without a real pipe.
/// </summary>
public static class GrantExchange
{
    /// <summary>
    /// Result of one exchange. Exit code / failure category are decided by the
    /// caller, not here — this only reports what the pipe reply said.
    /// </summary>
    public sealed record Outcome(bool Served, string? Reason, string? PersonaState);

    /// <summary>
    /// Serves exactly one exchange on an already-created pipe. Verifies the
    /// server-side peer PID, reads and byte-compares the fixed 22-byte request,
    /// asks the backend for a grant, and replies with the canonical <c>ok v1</c> /
    /// <c>err v1</c> line.
    /// <paramref name="requestGrant"/> returns the canonical response envelope; it
    /// runs at most once and only after the request is validated.
    /// </summary>
    public static async Task<Outcome> RunAsync(
        IGrantPipeConnection connection,
        int expectedProcessId,
        Func<CancellationToken, Task<LauncherApiClient.GrantResult>> requestGrant,
        CancellationToken cancellationToken)
    {
        // A null peer id is treated the same as a mismatch, so nothing is read from an
        // unidentified client.
        if (connection.ClientProcessId is not { } peerId || peerId != expectedProcessId)
        {
            return new Outcome(false, "client_not_launched_game", null);
        }

        var request = await connection.ReadMessageAsync(
            GrantPipeProtocol.MaxRequestBytes, cancellationToken);
        // An oversize or unreadable message arrives as null and gets the same bad_request reply as
        // a wrong one.
        if (request is null || !GrantPipeProtocol.IsValidRequest(request))
        {
            await WriteAsync(connection, GrantPipeProtocol.ErrorReply("bad_request"), cancellationToken);
            return new Outcome(false, "bad_request", null);
        }

        // Runs only after the peer and request checks pass, so a rejected client never causes a
        // backend call.
        var grant = await requestGrant(cancellationToken);
        if (!grant.Success)
        {
            // Only api_unavailable is passed to the game as-is; every other backend error
            // collapses to grant_failed, while the Outcome keeps the original code.
            var code = grant.Error == "api_unavailable" ? "api_unavailable" : "grant_failed";
            await WriteAsync(connection, GrantPipeProtocol.ErrorReply(code), cancellationToken);
            return new Outcome(false, grant.Error ?? "grant_failed", null);
        }

        var mapped = GrantPipeProtocol.BuildReply(grant.Body);
        await WriteAsync(connection, mapped.Reply, cancellationToken);

        return new Outcome(mapped.Ok, mapped.Reason, mapped.PersonaState);
    }

    private static async Task WriteAsync(
        IGrantPipeConnection connection,
        string reply,
        CancellationToken cancellationToken)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(reply);
        try
        {
            await connection.WriteMessageAsync(bytes, cancellationToken);
        }
        finally
        {
            // The reply can carry the nonce, so the buffer is cleared even when the write throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
