namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Lets a newly started launcher report that it is running correctly.
/// </summary>
public interface IUpdateHealthReporter
{
    void Acknowledge();
}
