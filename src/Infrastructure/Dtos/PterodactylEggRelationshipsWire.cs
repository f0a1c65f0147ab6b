using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;

/// <summary>A wire object's relationships, which the panel sends only when the call asks for them.</summary>
/// <param name="Variables">The egg's variables, every one of them, in the panel's order.</param>
internal sealed record PterodactylEggRelationshipsWire(
    [property: JsonPropertyName("variables")] PterodactylListWire<PterodactylEggVariableWire>? Variables);
