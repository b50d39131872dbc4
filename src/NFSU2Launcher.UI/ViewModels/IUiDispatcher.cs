/*
 * Declares one method, Post, that hands an action to the implementing dispatcher.
 */
namespace NFSU2Launcher.UI.ViewModels;

public interface IUiDispatcher
{
    void Post(Action action);
}
