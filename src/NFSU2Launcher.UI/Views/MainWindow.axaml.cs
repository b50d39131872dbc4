/*
 * Code-behind for the main window that forwards user actions to the MainViewModel held in
 * DataContext and does nothing when another object is there. Both the sign-in button and the Enter
 * key go through SubmitSignInAsync, which empties the password box before passing its text on.
 * Folder choice uses the platform folder picker, and closing the window calls Shutdown.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using NFSU2Launcher.UI.ViewModels;

namespace NFSU2Launcher.UI.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += async (_, _) => await OnWindowOpenedAsync();
        Closing += (_, _) => (DataContext as MainViewModel)?.Shutdown();
    }

    private async void OnSignIn(object? sender, RoutedEventArgs e) =>
        await SubmitSignInAsync();

    private async void OnFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        if (DataContext is MainViewModel vm && vm.CanSubmitSignIn)
        {
            // Enter is marked handled only when a submission will go ahead.
            e.Handled = true;
            await SubmitSignInAsync();
        }
    }

    private async Task SubmitSignInAsync()
    {
        if (DataContext is not MainViewModel vm || !vm.CanSubmitSignIn)
            return;
        var raw = PasswordBox.Text ?? string.Empty;
        // The box is cleared before the empty check, so even an empty attempt leaves it blank.
        PasswordBox.Text = string.Empty;
        if (raw.Length == 0)
            return;
        await vm.SignInAsync(raw);
        raw = string.Empty;
    }

    private async void OnChangeFolder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        var provider = StorageProvider;
        if (provider is null || !provider.CanPickFolder)
            return;

        var picks = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select your Need for Speed Underground 2 folder",
            AllowMultiple = false,
        });

        if (picks.Count == 0)
            return;

        // A picked folder with no local file-system path gives null here, and nothing is selected.
        var path = picks[0].TryGetLocalPath();
        if (path is not null)
            vm.SelectGameDirectory(path);
    }

    /// <summary>
    /// Pressing the scrim closes the settings panel.
    /// </summary>
    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.IsSettingsOpen = false;
    }

    private void ChangeFolder() =>
        OnChangeFolder(null, new RoutedEventArgs());
}
