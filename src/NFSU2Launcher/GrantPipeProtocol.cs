using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NFSU2Launcher;

/// <summary>
/// Pure grant-pipe protocol helpers: fixed request/response
/// byte literals, reply mapping from the canonical grant body, and the random
/// per-session pipe name/locator. No OS calls, no PID/process-tree logic —
/// that lives in <see cref="GrantExchange"/>.
/// </summary>
public static class GrantPipeProtocol
{
    /// <summary>Environment variable carrying the inheritable pipe LOCATOR.</summary>
    public const string EnvironmentVariable = "NFSO_LAUNCHER_PIPE";

    public const string PipeNamePrefix = @"\\.\pipe\";
    public const string PipeShortNamePrefix = "nfsonline-";

    /// <summary>
    /// The fixed client request: the exact ASCII LF-terminated line
    /// <c>grant v1 underground2\n</c> (22 bytes).
    /// </summary>
    public const string Request = "grant v1 underground2\n";
    /// <summary>
    /// Read limit for the request; the valid request is 22 bytes, so anything longer is rejected
    /// anyway.
    /// </summary>
    public const int MaxRequestBytes = 64;
    public const int MaxReplyBytes = 256;
    public const int MaxTtlSeconds = 60;

    private static readonly Regex ShortNamePattern =
        new(@"^nfsonline-[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Nonce is 16 to 128 URL-safe characters and contains no spaces, so it cannot break the
    /// space-separated reply fields.
    /// </summary>
    private static readonly Regex NoncePattern =
        new(@"^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex AccountPattern =
        new(@"^[A-Za-z0-9_.@-]{1,15}$", RegexOptions.CultureInvariant);
    // Same alphabet as AccountPattern, any length.
    private static readonly Regex AccountCharset =
        new(@"^[A-Za-z0-9_.@-]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike account, a persona may not contain '.' or '@'.
    /// </summary>
    private static readonly Regex PersonaPattern =
        new(@"^[A-Za-z0-9_-]{1,15}$", RegexOptions.CultureInvariant);

    /// <summary>Removes the locator from the launcher's own environment.</summary>
    public static void ClearInheritedLocator() =>
        Environment.SetEnvironmentVariable(EnvironmentVariable, null);

    /// <summary>
    /// A pipe short name with a 32-hex-char suffix from OS randomness. Uses
    /// <see cref="RandomNumberGenerator"/> — never a seeded <c>Random</c>.
    /// </summary>
    public static string NewPipeShortName()
    {
        // 16 random bytes give the 32 lowercase hex characters ShortNamePattern requires.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return PipeShortNamePrefix + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool IsValidShortName(string? shortName) =>
        shortName is not null && ShortNamePattern.IsMatch(shortName);

    /// <summary>Builds the env-var VALUE from a short name; the two are never mixed.</summary>
    public static string LocatorFor(string shortName)
    {
        // Rejecting anything but a generated short name keeps a full pipe path or other text out
        // of the environment value.
        if (!IsValidShortName(shortName))
        {
            throw new ArgumentException("invalid pipe short name", nameof(shortName));
        }

        return PipeNamePrefix + shortName;
    }

    /// <summary>
    /// Exact byte equality against the fixed 22-byte request.
    /// </summary>
    public static bool IsValidRequest(ReadOnlySpan<byte> message) =>
        message.SequenceEqual(System.Text.Encoding.ASCII.GetBytes(Request));

    // Fixed literals, no interpolation beyond the code itself — never echoes
    // backend detail.
    public static string ErrorReply(string code) => "err v1 " + code + "\n";

    /// <summary>
    /// Maps a primary <c>client/grant</c> response body to the canonical pipe
    /// reply. A defense-in-depth map-time re-check of the body — every
    /// Fail path carries a stable, secret-free <c>Reason</c> token for the
    /// caller's log layer.
    /// </summary>
    public static ReplyResult BuildReply(System.Text.Json.JsonElement grant)
    {
        ReplyResult Fail(string code, string reason) =>
            new(false, ErrorReply(code), reason, null);

        if (grant.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return Fail("grant_failed", "empty_response");
        }

        // Checks run in a fixed order, so a body with several faults reports only the first
        // failing field.
        if (!TryString(grant, "nonce", out var nonce) || !NoncePattern.IsMatch(nonce))
        {
            return Fail("grant_failed", "nonce_shape");
        }

        // An account longer than 15 characters but drawn entirely from the account
        // alphabet gets id_too_long; any other rejected shape is grant_failed.
        if (!TryString(grant, "account", out var account) || account.Length == 0)
        {
            return Fail("grant_failed", "account_missing");
        }

        if (!AccountPattern.IsMatch(account))
        {
            // For example a 20-character letters-only account yields id_too_long, while a
            // 5-character account containing a space yields account_shape.
            return account.Length > 15 && AccountCharset.IsMatch(account)
                ? Fail("id_too_long", "account_too_long")
                : Fail("grant_failed", "account_shape");
        }

        if (!TryString(grant, "persona_state", out var personaState))
        {
            return Fail("grant_failed", "persona_state_unknown");
        }

        var hasPersona = grant.TryGetProperty("persona", out var persona);
        string responsePersona;
        if (string.Equals(personaState, "bound", StringComparison.Ordinal))
        {
            // A text token of 1..15 persona characters, else grant_failed.
            if (!hasPersona
                || persona.ValueKind != System.Text.Json.JsonValueKind.String
                || !PersonaPattern.IsMatch(persona.GetString()!))
            {
                return Fail("grant_failed", "persona_shape");
            }

            responsePersona = persona.GetString()!;
        }
        else if (string.Equals(personaState, "selection_required", StringComparison.Ordinal))
        {
            // An absent persona or an explicit JSON null are both accepted here; any other value
            // conflicts with the state.
            if (hasPersona && persona.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                return Fail("grant_failed", "persona_state_conflict");
            }

            // "-" fills the persona field so the reply line always has the same set of fields.
            responsePersona = "-";
        }
        else
        {
            return Fail("grant_failed", "persona_state_unknown");
        }

        // Non-integer numbers such as 30.5 and values outside Int64 fail TryGetInt64 and count as
        // ttl_invalid.
        if (!grant.TryGetProperty("expires_in", out var expires)
            || expires.ValueKind != System.Text.Json.JsonValueKind.Number
            || !expires.TryGetInt64(out var expiresLong)
            || expiresLong < 1)
        {
            return Fail("grant_failed", "ttl_invalid");
        }

        // Math.Min/fixed cap keeps the reply line bounded regardless of the
        // unbounded Int64 the body itself permits.
        var ttl = Math.Min(MaxTtlSeconds, expiresLong);

        // All fields are pattern-checked before this point, so none can contain a space or
        // newline.
        var ok = $"ok v1 nonce={nonce} id={account} persona={responsePersona} ttl={ttl}\n";
        return new ReplyResult(true, ok, "ok", personaState);
    }

    private static bool TryString(System.Text.Json.JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var element)
            || element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString()!;
        return true;
    }

    public sealed record ReplyResult(bool Ok, string Reply, string? Reason, string? PersonaState);
}
