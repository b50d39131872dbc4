namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Loads and saves graphics settings for a given game directory, each returning a result object.
/// </summary>
public interface IGameGraphicsSettingsStore
{
    GraphicsLoadResult Load(string gameDirectory);
    GraphicsSaveResult Save(string gameDirectory, GraphicsChange change);
}
