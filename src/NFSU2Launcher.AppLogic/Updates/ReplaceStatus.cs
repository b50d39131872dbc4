namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Results of trying to swap the launcher executable for the staged candidate.
/// </summary>
public enum ReplaceStatus
{
    Swapped,
    AccessDenied,
    CandidateInvalid,
    TargetInvalid,
    Failed,
}
