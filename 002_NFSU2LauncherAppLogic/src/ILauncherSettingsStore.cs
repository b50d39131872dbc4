namespace NFSU2Launcher.AppLogic;

public interface ILauncherSettingsStore
{
    string? LoadGameDirectory();
    string? LoadUpdateServerOverride();
    (bool, string?) TrySaveGameDirectory(string gameDirectory);
}
