/*
 * Holds the update server's version metadata, bound from camelCase JSON names by System.Text.Json.
 * ConfigStatus lists the outcomes of a config check.
 */
using System.Text.Json.Serialization;

namespace NFSU2Launcher;

public class UpdateMetadata
{
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("manifest")] public string? Manifest { get; set; }
    [JsonPropertyName("filesBase")] public string? FilesBase { get; set; }
    [JsonPropertyName("gameHost")] public string? GameHost { get; set; }
    /// <summary>
    /// Port fields are non-nullable ints, so any port absent from the JSON deserializes as 0.
    /// </summary>
    [JsonPropertyName("bootstrapPort")] public int BootstrapPort { get; set; }
    [JsonPropertyName("lobbyPort")] public int LobbyPort { get; set; }
    [JsonPropertyName("controlPort")] public int ControlPort { get; set; }
    [JsonPropertyName("controlAliasPort")] public int ControlAliasPort { get; set; }
    [JsonPropertyName("racePort")] public int RacePort { get; set; }
    [JsonPropertyName("launcherApiUrl")] public string? LauncherApiUrl { get; set; }
}

public enum ConfigStatus
{
    OK, MISSING, OUTDATED, ERROR, UNSAFE
}
