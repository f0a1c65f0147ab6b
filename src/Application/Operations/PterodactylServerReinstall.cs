using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Reinstalls a service's server from its egg.
/// </summary>
internal sealed class PterodactylServerReinstall
{
    public async Task<PanelActionResult> RunAsync(IPterodactylApi api, int serverId, int serviceId, CancellationToken ct)
    {
        var (current, matches) = await PterodactylServerReader.ReadAsync(api, serverId, serviceId, ct);
        if (current == null)
        {
            return PanelActionResult.NotFound();
        }

        if (!matches)
        {
            // A reinstall wipes the server's files, so only the service's own server is touched.
            return PanelActionResult.Refused(PanelRefusalReason.Conflict);
        }

        return await api.ReinstallAsync(serverId, ct) ? PanelActionResult.Done() : PanelActionResult.NotFound();
    }
}
