using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application;

internal static class PterodactylServerReader
{
    /// <summary>
    /// Reads a server by its recorded reference, and works out whether it is the one the service
    /// owns by comparing its external id with the one the service would have given it.
    /// </summary>
    public static async Task<(PterodactylServer? Server, bool MatchesService)> ReadAsync(IPterodactylApi api,
        int serverId, int serviceId, CancellationToken ct)
    {
        // A server that is not found is never reported as matching.
        var server = await api.FindServerAsync(serverId, ct);
        if (server == null)
        {
            return (null, false);
        }

        // Exact, case-sensitive comparison: a server found by id but created for another service
        // reports false.
        return (server, string.Equals(server.ExternalId,
            PterodactylExternalIds.Server(serviceId), StringComparison.Ordinal));
    }
}
