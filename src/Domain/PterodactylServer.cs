using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>What the panel says about a server it created for the service.</summary>
internal sealed record PterodactylServer(
    int Id,
    string ExternalId,
    PterodactylServerState State,
    int AllocationId,
    int EggId
);
