namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Exit codes that UpdateHelper.Run returns; 0 means success, every other value names a single
/// failure, and 1 is never used.
/// </summary>
public static class HelperExit
{
    public const int Success = 0;
    public const int InvalidArguments = 2;
    public const int ParentStillRunning = 3;
    public const int AlreadyRunning = 4;
    public const int CandidateInvalid = 5;
    public const int ElevationDeclined = 6;
    public const int ReplaceFailed = 7;
    public const int RolledBack = 8;
    public const int RollbackFailed = 9;
    public const int ElevatedNotConfirmed = 10;
    public const int TargetMismatch = 11;
}
