/*
 * Whether a location can be written to directly, needs elevation first, or cannot be written at
 * all.
 */
namespace NFSU2Launcher.AppLogic;

public enum WriteAccess
{
    Writable,
    ElevationRequired,
    Unavailable,
}
