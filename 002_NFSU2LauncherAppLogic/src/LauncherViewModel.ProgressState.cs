using NFSU2Launcher.AppLogic;
using NFSU2Launcher.UpdaterCore;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;

namespace NFSU2Launcher.AppLogic;

/// <summary>Update progress.</summary>
public sealed record ProgressState(int Current, int Total);
