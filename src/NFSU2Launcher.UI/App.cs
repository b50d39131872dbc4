using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.AppLogic.Updates;
using NFSU2Launcher.UI.Services;
using NFSU2Launcher.UI.Services.Updates;
using NFSU2Launcher.UI.ViewModels;
using NFSU2Launcher.UI.Views;

namespace NFSU2Launcher.UI;

public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window; any other lifetime skips straight to
        // the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            LauncherApplication application = new LauncherApplication(
                LauncherApplicationDependencies.CreateDefault(settings: null));
            ICredentialStore credentialStore = OperatingSystem.IsWindows()
                ? new WindowsCredentialStore()
                : new NullCredentialStore();
            AccountService accountService = new AccountService(
                application,
                credentialStore);
            IGameRegistryValues registry = OperatingSystem.IsWindows()
                ? new WindowsGameRegistry()
                : new UnavailableGameRegistry();
            IDisplayModeProvider displayModeProvider = OperatingSystem.IsWindows()
                ? new WindowsDisplayModeProvider()
                : new UnavailableDisplayModeProvider();
            IElevationService elevationService = OperatingSystem.IsWindows()
                ? new WindowsElevationService()
                : new UnavailableElevationService();
            // The graphics settings store reads and writes through the same registry instance
            // built above; off Windows the view model receives null instead.
            GameGraphicsSettingsStore? graphicsSettings = OperatingSystem.IsWindows()
                ? new GameGraphicsSettingsStore(registry)
                : null;
            LauncherUpdateService? updateService = null;
            IUpdateHealthReporter? updateHealthReporter = null;
            Action? recoverPendingUpdate = null;
            UpdatePaths updatePaths = UpdatePaths.Default();
            // If the version string does not parse, both the update service and pending-update
            // recovery stay null, so updates are disabled rather than failing startup.
            if (ReleaseVersion.TryParse(
                MainViewModel.LauncherVersion,
                out ReleaseVersion currentVersion))
            {
                updateService = UpdateComposition.CreateService(
                    currentVersion,
                    updatePaths);
                // Recovery is deferred as a callback, so the UTC timestamp is taken when the view
                // model runs it, not when the window is built.
                recoverPendingUpdate = () => UpdateRecovery.Run(
                    updatePaths,
                    Environment.ProcessPath,
                    DateTime.UtcNow);
            }
            string? healthToken = Program.HealthToken;
            if (healthToken is not null)
            {
                updateHealthReporter = new FileHealthReporter(
                    updatePaths,
                    healthToken);
            }
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(
                    application,
                    accountService,
                    new AvaloniaUiDispatcher(),
                    graphicsSettings,
                    displayModeProvider,
                    elevationService,
                    updateService,
                    updateHealthReporter,
                    recoverPendingUpdate)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
