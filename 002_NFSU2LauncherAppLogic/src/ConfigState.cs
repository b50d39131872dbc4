using NFSU2Launcher.AppLogic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;

namespace NFSU2Launcher.AppLogic;

/// <summary>Launch configuration status.</summary>
public sealed record ConfigState(ConfigStatus? Status);
