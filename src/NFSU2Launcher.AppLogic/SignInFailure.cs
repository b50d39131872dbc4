namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Why a sign-in failed: bad credentials, server unreachable, or online play unavailable.
/// </summary>
public enum SignInFailure
{
    None,
    InvalidCredentials,
    ServerUnavailable,
    OnlineUnavailable,
}
