/*
 * Declares a store that loads a saved game directory and update-server override, each possibly
 * null, and saves the directory, returning success or error text.
 */
namespace NFSU2Launcher.AppLogic;

public interface ILauncherSettingsStore
{
    string? LoadGameDirectory();
    string? LoadUpdateServerOverride();
    (bool Success, string? Error) TrySaveGameDirectory(string gameDirectory);
}
