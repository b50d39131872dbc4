namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Hands an update over to another process; IsSupported says whether that handover can be done.
/// </summary>
public interface IUpdateHandoff
{
    bool IsSupported { get; }
    bool Start(UpdateHandoffRequest request);
}
