using NFSU2Launcher.Application.Catalog;
using NFSU2Launcher.Application.Configuration;
using NFSU2Launcher.Application.Diagnostics;
using NFSU2Launcher.Application.Launch;
using NFSU2Launcher.Application.Logging;
using NFSU2Launcher.Application.Models;
using NFSU2Launcher.Application.Network;
using NFSU2Launcher.Application.Platform;
using NFSU2Launcher.Application.Updates;
using NFSU2Launcher.Application.Versioning;
using NFSU2Launcher.UI.Presentation;
using NFSU2Launcher.UI.Services;

namespace NFSU2Launcher.UI.ViewModels;

/// <summary>
/// Post returns nothing, so a caller cannot await the action, learn when it ran, or catch its
/// exceptions through this contract.
/// </summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
