namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Results of a sign-in attempt, including having nothing remembered and having skipped it.
/// </summary>
public enum SignInOutcome
{
    Success,
    Rejected,
    ServerUnavailable,
    OnlineUnavailable,
    NothingRemembered,
    Skipped,
}
