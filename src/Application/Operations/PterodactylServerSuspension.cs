using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Suspends a service's server, or releases it; a server already in the asked state is left alone.
/// </summary>
internal sealed class PterodactylServerSuspension
{
    public async Task<PanelActionResult> RunAsync(IPterodactylApi api, int serverId, int serviceId, bool suspend,
        CancellationToken ct)
    {
        var (current, matches) = await PterodactylServerReader.ReadAsync(api, serverId, serviceId, ct);
        if (current == null)
        {
            return PanelActionResult.NotFound();
        }

        if (!matches)
        {
            // Suspending a server this service does not own would cut off someone else.
            return PanelActionResult.Refused(PanelRefusalReason.Conflict);
        }

        if ((current.State == PterodactylServerState.Suspended) == suspend)
        {
            return PanelActionResult.AlreadyDone();
        }

        // False means the panel dropped the server between the read and the call.
        var done = suspend ? await api.SuspendAsync(serverId, ct) : await api.UnsuspendAsync(serverId, ct);
        return done ? PanelActionResult.Done() : PanelActionResult.NotFound();
    }
}
