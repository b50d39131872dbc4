namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Reports whether the process is elevated or can become elevated, and asks for an elevated
/// restart.
/// </summary>
public interface IElevationService
{
    bool IsElevated { get; }
    bool CanElevate { get; }
    ElevationResult TryRestartElevated();
}
