using Avalonia.Threading;
using NFSU2Launcher.UI.ViewModels;

namespace NFSU2Launcher.UI.Services;

/// <summary>Forwards ViewModel refreshes to Avalonia's UI thread.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Post queues the action and returns at once, so callers on worker threads never block on the
    /// UI thread.
    /// </summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action, DispatcherPriority.Normal);
}
