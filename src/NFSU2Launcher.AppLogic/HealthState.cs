namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Health of the game install: not yet checked, healthy, needing repair, or in error.
/// </summary>
public enum HealthState
{
    NotChecked,
    Healthy,
    RepairRequired,
    Error,
}
