using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Deletes a service's server. A server that is already gone counts as terminated.
/// </summary>
internal sealed class PterodactylServerTermination
{
    private readonly ILogger _logger;

    public PterodactylServerTermination(ILogger logger) => _logger = logger;

    public async Task<PanelActionResult> RunAsync(IPterodactylApi api, int serverId, int serviceId, CancellationToken ct)
    {
        var (current, matches) = await PterodactylServerReader.ReadAsync(api, serverId, serviceId, ct);
        if (current == null)
        {
            // Terminating twice must not fail the second time.
            return PanelActionResult.AlreadyDone();
        }

        if (!matches)
        {
            // Deleting a server this service does not own would destroy someone else's.
            return PanelActionResult.Refused(PanelRefusalReason.Conflict);
        }

        if (!await api.DeleteServerAsync(serverId, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        _logger.LogInformation("Pterodactyl server {ServerId} of service {ServiceId} was deleted.", serverId, serviceId);
        return PanelActionResult.Done();
    }
}
