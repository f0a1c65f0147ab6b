namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The slice of a Pterodactyl egg copied onto a new server.
/// </summary>
/// <remarks>
/// Variables maps each variable name to its default.
/// </remarks>
internal sealed record PterodactylEgg(
    string? DockerImage,
    string? Startup,
    IReadOnlyDictionary<string, string> Variables);
