/*
 * Declares the Application API requests the provisioning operations make, one cancellable async
 * method per request. Lookups return nullable results, creates and the build update return a
 * PterodactylResult, and the server actions return a bool as SuspendAsync documents. Because it is
 * IDisposable, the job that makes an instance owns it.
 */
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;

/// <summary>
/// The Application API calls the operations make; one instance serves one job and is then disposed.
/// </summary>
internal interface IPterodactylApi : IDisposable
{
    Task<PterodactylServer?> FindServerByExternalIdAsync(string externalId, CancellationToken ct);

    Task<PterodactylServer?> FindServerAsync(int serverId, CancellationToken ct);

    Task<int?> CountServersAsync(CancellationToken ct);

    Task<PterodactylUser?> FindUserByExternalIdAsync(string externalId, CancellationToken ct);

    /// <summary>
    /// Returns a PterodactylEmailMatch, not a nullable user. RuleTests expects an email that is
    /// ambiguous or held by an administrator to end in a Conflict refusal.
    /// </summary>
    Task<PterodactylEmailMatch> FindUserByEmailAsync(string email, CancellationToken ct);

    Task<PterodactylResult<PterodactylUser>> CreateUserAsync(PterodactylNewUser user, CancellationToken ct);

    Task<PterodactylEgg?> FindEggAsync(int nestId, int eggId, CancellationToken ct);

    Task<PterodactylResult<PterodactylServer>> CreateServerAsync(PterodactylNewServer server, CancellationToken ct);

    Task<PterodactylResult<PterodactylServer>> UpdateBuildAsync(int serverId, int allocationId,
        PterodactylLimits limits, CancellationToken ct);

    /// <returns>False when the panel no longer holds the server.</returns>
    Task<bool> SuspendAsync(int serverId, CancellationToken ct);

    Task<bool> UnsuspendAsync(int serverId, CancellationToken ct);

    Task<bool> ReinstallAsync(int serverId, CancellationToken ct);

    Task<bool> DeleteServerAsync(int serverId, CancellationToken ct);
}
