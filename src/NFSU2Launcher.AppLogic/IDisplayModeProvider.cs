namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Supplies the list of screen resolutions that callers can offer as choices.
/// </summary>
public interface IDisplayModeProvider
{
    IReadOnlyList<Resolution> GetResolutions();
}
