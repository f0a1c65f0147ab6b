using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Switches a server to another plan by updating its build on its current allocation. A plan that
/// uses another egg is refused.
/// </summary>
internal sealed class PterodactylBuildChange
{
    private readonly ILogger _logger;

    public PterodactylBuildChange(ILogger logger) => _logger = logger;

    public async Task<PanelActionResult> RunAsync(IPterodactylApi api, int serverId, int serviceId,
        PterodactylPlan plan, CancellationToken ct)
    {
        // The server is read first so ownership and egg are checked before anything is changed.
        var (current, matches) = await PterodactylServerReader.ReadAsync(api, serverId, serviceId, ct);
        if (current == null)
        {
            return PanelActionResult.NotFound();
        }

        if (!matches)
        {
            // Changing the build of a server this service does not own would change someone else's.
            return PanelActionResult.Refused(PanelRefusalReason.Conflict);
        }

        // The build update keeps the egg, so a plan on another egg cannot be applied this way.
        if (current.EggId != plan.EggId)
        {
            _logger.LogWarning("Pterodactyl package change of service {ServiceId} was refused: the new plan uses another egg.",
                serviceId);
            return PanelActionResult.Refused(PanelRefusalReason.NoCapacity);
        }

        // The current allocation is passed back so the server keeps it while its limits change.
        var updated = await api.UpdateBuildAsync(serverId, current.AllocationId, plan.Limits, ct);
        if (updated.Value != null)
        {
            return PanelActionResult.Done();
        }

        // Only a rejection naming a plan field counts as no capacity; any other failure, or one
        // without a rejection, is an API error.
        var reason = updated.Rejection is { } rejection &&
                     PterodactylFieldNames.PlanFields.Any(rejection.Touches)
            // The panel named a build or feature limit as the reason: the package really fails.
            ? PanelRefusalReason.NoCapacity
            : PanelRefusalReason.ApiError;
        _logger.LogWarning("Pterodactyl refused the build of service {ServiceId} ({Reason}).", serviceId, reason);
        return PanelActionResult.Refused(reason);
    }
}
