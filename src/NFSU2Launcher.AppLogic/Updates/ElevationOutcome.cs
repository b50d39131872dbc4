namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// The three results of starting an elevated process: started, cancelled or failed.
/// </summary>
public enum ElevationOutcome
{
    Started,
    Cancelled,
    Failed,
}
