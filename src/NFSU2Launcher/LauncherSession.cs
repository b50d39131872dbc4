namespace NFSU2Launcher;

/// <summary>Pure login/session gating logic (no UI).</summary>
public static class LauncherSession
{
    /// <summary>
    /// Valid only strictly before expiry, so an expiresAt equal to now is already invalid.
    /// </summary>
    public static bool IsValid(string token, DateTimeOffset expiresAt, DateTimeOffset now) =>
        !string.IsNullOrEmpty(token) && now < expiresAt;
}
