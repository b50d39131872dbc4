/*
 * Immutable sign-in snapshot: status, account, expiry time, and message.
 */
namespace NFSU2Launcher.AppLogic;

public sealed record AccountState(bool SignedIn, string? Account, DateTimeOffset? ExpiresAt, string? Message);
