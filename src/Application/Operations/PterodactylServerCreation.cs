using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Creates a service's server from its plan, for the client's panel user: found by the external id
/// the plugin gave it, else by email, else created.
/// </summary>
internal sealed class PterodactylServerCreation
{
    private readonly ILogger _logger;

    public PterodactylServerCreation(ILogger logger) => _logger = logger;

    /// <summary>
    /// The reason to refuse account input the panel could never take, or null. A missing email is
    /// left to the caller.
    /// </summary>
    public static PanelRefusalReason? InputRefusal(PanelCreateAccountContext context) =>
        !PterodactylInputRules.IsUsername(context.Username) ||
        !PterodactylInputRules.IsSendable(context.Password) ||
        (context.Client.Email != null && !PterodactylInputRules.IsEmail(context.Client.Email))
            ? PanelRefusalReason.ApiError
            : null;

    public async Task<PanelCreateResult> RunAsync(IPterodactylApi api, PanelCreateAccountContext context, string email,
        PterodactylPlan plan, CancellationToken ct)
    {
        var serviceId = context.Service.ServiceId;
        var externalId = PterodactylExternalIds.Server(serviceId);
        // An earlier try may have created the server and lost the answer: that server is handed
        // back, so a service never gets a second one.
        var existing = await api.FindServerByExternalIdAsync(externalId, ct);
        if (existing != null)
        {
            return PanelCreateResult.Created(PterodactylServerRef.Format(existing.Id));
        }

        var owner = await OwnerAsync(api, context, email, ct);
        if (owner == null)
        {
            _logger.LogWarning("Pterodactyl create for service {ServiceId} was refused: no panel user can own it.",
                serviceId);
            return PanelCreateResult.Refused(PanelRefusalReason.Conflict);
        }

        // A plan naming an egg the panel does not hold cannot be created, like a package without a plan.
        var egg = await api.FindEggAsync(plan.NestId, plan.EggId, ct);
        if (egg == null)
        {
            _logger.LogWarning("Pterodactyl create for service {ServiceId} was refused: the plan's egg is missing.",
                serviceId);
            return PanelCreateResult.Refused(PanelRefusalReason.NoCapacity);
        }

        // The egg gives what the plan does not set; the plan's environment overrides the defaults.
        var environment = new Dictionary<string, string>(egg.Variables, StringComparer.Ordinal);
        foreach (var (name, value) in plan.Environment)
        {
            environment[name] = value;
        }

        var created = await api.CreateServerAsync(new PterodactylNewServer(externalId, externalId, owner.Id,
            plan.EggId, plan.DockerImage ?? egg.DockerImage ?? string.Empty, plan.Startup ?? egg.Startup ?? string.Empty,
            environment, plan.Limits, plan.LocationId), ct);
        if (created.Value != null)
        {
            _logger.LogInformation("Pterodactyl server {ServerId} was created for service {ServiceId}.",
                created.Value.Id, serviceId);
            return PanelCreateResult.Created(PterodactylServerRef.Format(created.Value.Id));
        }

        // As for a build change, only a rejection naming a plan field counts as no capacity.
        var reason = created.Rejection is { } rejection && PterodactylFieldNames.PlanFields.Any(rejection.Touches)
            ? PanelRefusalReason.NoCapacity
            : PanelRefusalReason.ApiError;
        _logger.LogWarning("Pterodactyl refused the server of service {ServiceId} ({Reason}).", serviceId, reason);
        return PanelCreateResult.Refused(reason);
    }

    /// <summary>
    /// The client's panel user, or null when none may own the server: the email matches several
    /// users, the match is an administrator, or the panel refused to create one.
    /// </summary>
    private async Task<PterodactylUser?> OwnerAsync(IPterodactylApi api, PanelCreateAccountContext context,
        string email, CancellationToken ct)
    {
        var userExternalId = PterodactylExternalIds.User(context.Client.Reference);
        var owner = userExternalId == null ? null : await api.FindUserByExternalIdAsync(userExternalId, ct);
        if (owner == null)
        {
            var match = await api.FindUserByEmailAsync(email, ct);
            if (match.IsAmbiguous)
            {
                return null;
            }

            owner = match.User;
        }

        if (owner == null)
        {
            var created = await api.CreateUserAsync(PterodactylNewUser.For(context.Client.Reference, email,
                context.Username, context.Client.Name, context.Password), ct);
            return created.Value;
        }

        // An administrator's account is never handed a client's server.
        return owner.IsAdministrator ? null : owner;
    }
}
