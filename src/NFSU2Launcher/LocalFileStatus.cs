/*
 * Outcome of checking one local file against the manifest.
 */
namespace NFSU2Launcher;

public enum LocalFileStatus
{
    OK,
    MISSING,
    CHANGED,
    UNSAFE,
    ERROR
}
