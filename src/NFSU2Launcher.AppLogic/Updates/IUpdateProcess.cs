namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// A started process that can be polled, waited on with a timeout, killed and disposed.
/// </summary>
public interface IUpdateProcess : IDisposable
{
    bool HasExited { get; }
    int ExitCode { get; }
    bool WaitForExit(TimeSpan timeout);
    void Kill();
}
