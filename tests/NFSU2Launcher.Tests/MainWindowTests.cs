/*
 * Renders the real MainWindow on Avalonia's headless platform, with a MainViewModel over the
 * Harness app, and checks the visible text and sign-in controls. HeadlessApp is the builder that
 * the assembly attribute points xUnit's Avalonia runner to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.Tests;
using NFSU2Launcher.UI;
using NFSU2Launcher.UI.Services;
using NFSU2Launcher.UI.ViewModels;
using NFSU2Launcher.UI.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]

namespace NFSU2Launcher.Tests;

/// <summary>The program's App (its theme and styles) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class MainWindowTests
{
    [AvaloniaFact]
    public void The_window_shows_the_hero_the_server_state_and_the_sign_in_form()
    {
        using var h = new Harness();
        var accounts = new AccountService(h.App, new NullCredentialStore());
        var viewModel = new MainViewModel(h.App, accounts, new AvaloniaUiDispatcher(), null,
            new UnavailableDisplayModeProvider(), new UnavailableElevationService());
        var window = new MainWindow { DataContext = viewModel };

        window.Show();
        // The UI queue is pumped up to 200 times at 10 ms, about 2 s, until the startup check
        // leaves NotChecked. One final pump then lets bindings show the last state.
        for (var i = 0; i < 200 && h.App.State.Integrity.Health == HealthState.NotChecked; i++)
        {
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();

        // Only TextBlocks that are effectively visible count, so text in hidden panels cannot
        // satisfy these checks.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("GAME READY", texts);
        Assert.Contains("Server Online", texts);
        Assert.True(window.FindControl<StackPanel>("SignInForm")!.IsEffectivelyVisible);
        Assert.Equal('•', window.FindControl<TextBox>("PasswordBox")!.PasswordChar);
        window.Close();
    }
}
