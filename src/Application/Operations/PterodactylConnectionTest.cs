using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;

/// <summary>
/// Tests a Pterodactyl server's connection by counting the panel's servers, and reports that
/// count with the result.
/// </summary>
internal sealed class PterodactylConnectionTest
{
    private readonly ILogger _logger;

    public PterodactylConnectionTest(ILogger logger) => _logger = logger;

    public async Task<PanelConnectionTestResult> RunAsync(IPterodactylApi api, int serverId, CancellationToken ct)
    {
        try
        {
            // The count is passed to the result so the caller can show how many servers the panel
            // holds.
            var count = await api.CountServersAsync(ct);
            return PanelConnectionTestResult.Connected(null, count);
        }
        catch (PterodactylApiException exception)
        {
            _logger.LogWarning("Pterodactyl connection test of server {ServerId} failed ({Kind}).",
                serverId, exception.Kind);
            // Only a rejected key (401) or a denied access (403) is reported as failed authentication;
            // every other API failure kind is reported as a timeout. Exceptions of other types are not
            // caught here.
            var keyRejected = exception.Kind is PterodactylFailureKind.CredentialsRejected or PterodactylFailureKind.AccessDenied;
            return PanelConnectionTestResult.Failed(
                keyRejected ? PanelConnectionOutcome.AuthenticationFailed : PanelConnectionOutcome.Timeout);
        }
    }
}
