using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;

/// <summary>One variable an egg declares, whose default the panel fills in when the call asked it to.</summary>
/// <param name="EnvVariable">The name the panel writes it under, and so the name the startup command is given.</param>
/// <param name="DefaultValue">What the panel falls back to for a variable the server does not set itself.</param>
internal sealed record PterodactylEggVariableWire(
    [property: JsonPropertyName("env_variable")] string? EnvVariable,
    [property: JsonPropertyName("default_value")] string? DefaultValue);
