using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;

/// <summary>
///     An egg's wire shape, with its variables carried on the relationship the panel sends only
///     when it is asked for them.
/// </summary>
internal sealed record PterodactylEggWire
{
    /// <summary>The egg's default image.</summary>
    [JsonPropertyName("docker_image")]
    public string? DockerImage { get; init; }

    /// <summary>The startup command, still with its placeholders inside.</summary>
    [JsonPropertyName("startup")]
    public string? Startup { get; init; }

    /// <summary>What the panel says about this egg on top of its attributes.</summary>
    [JsonPropertyName("relationships")]
    public PterodactylEggRelationshipsWire? Relationships { get; init; }
}
