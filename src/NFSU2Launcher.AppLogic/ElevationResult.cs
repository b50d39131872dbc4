namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The four outcomes of IElevationService.TryRestartElevated: started, cancelled, failed or
/// unsupported.
/// </summary>
public enum ElevationResult
{
    Started,
    Cancelled,
    Failed,
    Unsupported,
}
