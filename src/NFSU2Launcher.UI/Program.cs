/*
 * Decides from the command line whether this process applies an update as a helper, exits with an
 * invalid-arguments code, or starts the desktop UI, keeping any health token for App.
 */
using Avalonia;
using NFSU2Launcher.AppLogic.Updates;
using NFSU2Launcher.UI.Services.Updates;

namespace NFSU2Launcher.UI;

internal static class Program
{
    public static string? HealthToken
    {
        get;
        private set;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        LauncherCommand command = UpdateCommandLine.Parse(args);
        // Helper and invalid runs return before the UI starts, so HealthToken is never set for
        // them.
        switch (command)
        {
            case ApplyUpdateCommand applyUpdate:
                return UpdateComposition.RunHelper(applyUpdate.Request);
            case InvalidUpdateCommand:
                return HelperExit.InvalidArguments;
            case NormalStart normalStart:
                HealthToken = normalStart.HealthToken;
                break;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect();
}
