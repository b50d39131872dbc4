/*
 * Names three server states: still connecting, online, or offline.
 */
namespace NFSU2Launcher.UI.Presentation;

public enum ServerIndicator
{
    Connecting,
    Online,
    Offline
}
