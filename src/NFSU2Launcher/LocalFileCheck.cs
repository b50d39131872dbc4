/*
 * Holds the outcome of checking one manifest path: its status and optional detail text.
 */
namespace NFSU2Launcher;

public sealed class LocalFileCheck
{
    public required string ManifestPath { get; init; }
    public required LocalFileStatus Status { get; init; }
    public string? Detail { get; init; }
}
