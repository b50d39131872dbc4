/*
 * When the window opens, connects the main view-model's folder-picker and close requests to this
 * window, then awaits the view-model's startup.
 */
using System;
using System.Threading.Tasks;

using Avalonia.Controls;

using NFSU2Launcher.UI.ViewModels;

namespace NFSU2Launcher.UI.Views;

public sealed partial class MainWindow : Window
{
    private async Task OnWindowOpenedAsync()
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // Handlers are attached before StartAsync, so requests raised during startup reach this
        // window.
        viewModel.FolderPickerRequested += ChangeFolder;
        viewModel.CloseRequested += Close;

        await viewModel.StartAsync();
    }
}
