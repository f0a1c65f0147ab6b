/*
 * Routes the host panel's provisioning calls for Pterodactyl to one operation object each, after
 * doing the checks that need no request. Every call on an existing server first parses the
 * service's recorded reference. It then resolves a plan where one is needed, and builds a fresh
 * API client for the connection through ApiFor. A missing reference, missing plan or unusable
 * connection is answered with a refusal or status before any request is made. The operation
 * objects are built once per provider and reused across calls, while each client lives only for
 * the call that created it.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Operations;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Application;

/// <summary>
/// The Pterodactyl game panel. It creates a server for a service from the plan its package maps to,
/// suspends and releases it, takes it down when the service is terminated, switches it to another
/// plan when the package is changed, and reinstalls it.
///
/// Password changes, single sign-on, usage and account listing are not offered; the provider
/// answers them as not supported.
/// </summary>
public sealed class PterodactylProvisioningProvider : ProvisioningProviderBase, IProvisioningPanelReinstallPlugin,
    IProvisioningPanelAccountRulesPlugin
{
    /// <summary>The id this plugin is registered under.</summary>
    public const string PluginId = "pterodactyl";

    /// <summary>
    /// The same key is looked up first in the connection's own settings and then in the plugin's
    /// global configuration, so both places must use this name.
    /// </summary>
    private const string PackagePlansSetting = "package_plans";

    private readonly PterodactylServerReinstall _reinstall = new();
    private readonly IPanelTransport _transport;
    private readonly TimeProvider _timeProvider;
    private readonly PterodactylServerCreation _creation;
    private readonly PterodactylServerTermination _termination;
    private readonly PterodactylServerSuspension _suspension;
    private readonly PterodactylBuildChange _buildChange;
    private readonly PterodactylConnectionTest _connectionTest;

    /// <summary>
    /// Uses the system clock; the internal constructor lets another TimeProvider be given, which
    /// reaches each client's PluginHttp through ApiFor.
    /// </summary>
    public PterodactylProvisioningProvider(IConfiguration configuration,
        ILogger<PterodactylProvisioningProvider> logger, IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    internal PterodactylProvisioningProvider(IConfiguration configuration, ILogger<PterodactylProvisioningProvider> logger,
        IPanelTransport transport, TimeProvider timeProvider)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _timeProvider = timeProvider;
        // All operations but suspension and reinstall log through the provider's logger;
        // suspension takes none, and reinstall is built inline without one.
        _creation = new PterodactylServerCreation(logger);
        _termination = new PterodactylServerTermination(logger);
        _suspension = new PterodactylServerSuspension();
        _buildChange = new PterodactylBuildChange(logger);
        _connectionTest = new PterodactylConnectionTest(logger);
    }

    public async Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        // Input rules are checked before the plan and the client, so a refused input never costs a
        // lookup or an HTTP request.
        var input = PterodactylServerCreation.InputRefusal(context);
        if (input != null)
        {
            Logger.LogWarning("Pterodactyl create for service {ServiceId} was refused before any request ({Reason}).",
                context.Service.ServiceId, input.Value);
            return PanelCreateResult.Refused(input.Value);
        }

        // A package that maps to no plan, or to an invalid one, is reported as NoCapacity rather
        // than as an API failure.
        var plan = PlanOf(context.Server, context.Package, context.ProductOptions);
        if (plan == null)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.NoCapacity);
        }

        // The creation operation needs an email for the panel user, so a client without one is
        // refused here.
        var email = context.Client.Email;
        if (email == null)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.ApiError);
        }

        // The client is disposed when the method ends, which is after the awaited operation
        // completes, because the await sits inside the using scope.
        using var api = ApiFor(context.Server);
        return api == null
            ? PanelCreateResult.Refused(PanelRefusalReason.ApiError)
            : await _creation.RunAsync(api, context, email, plan, ct);
    }

    public Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct) =>
        SetSuspendedAsync(context.Server, context.Service, true, ct);

    public Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct) =>
        SetSuspendedAsync(context.Server, context.Service, false, ct);

    public async Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
    {
        if (PterodactylServerRef.TryParse(context.Service.ProvisioningRef) is not { } serverId)
        {
            // "Already done" is a success: terminating twice must not fail the second time.
            return PanelActionResult.AlreadyDone();
        }

        // A parsed reference with an unusable connection is refused, not treated as already done,
        // since the server may still exist.
        using var api = ApiFor(context.Server);
        return api == null
            ? PanelActionResult.Refused(PanelRefusalReason.ApiError)
            : await _termination.RunAsync(api, serverId, context.Service.ServiceId, ct);
    }

    public async Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        // Unlike termination, a service with no recorded server is NotFound here, as there is
        // nothing whose build could change.
        if (PterodactylServerRef.TryParse(context.Service.ProvisioningRef) is not { } serverId)
        {
            return PanelActionResult.NotFound();
        }

        var plan = PlanOf(context.Server, context.Package, context.ProductOptions);
        if (plan == null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NoCapacity);
        }

        using var api = ApiFor(context.Server);
        return api == null
            ? PanelActionResult.Refused(PanelRefusalReason.ApiError)
            : await _buildChange.RunAsync(api, serverId, context.Service.ServiceId, plan, ct);
    }

    public Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct) =>
        Task.FromResult(PanelActionResult.NotSupported());

    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct) =>
        Task.FromResult(PanelSsoResult.NotSupported());

    public Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct) =>
        Task.FromResult(PanelUsageResult.NotSupported());

    public async Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
    {
        // A blank key is caught first so that it is reported as MissingCredentials rather than as
        // the InvalidEndpoint that a null client gives below.
        if (string.IsNullOrWhiteSpace(context.Server.ApiToken))
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.MissingCredentials);
        }

        using var api = ApiFor(context.Server);
        return api == null
            ? PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidEndpoint)
            : await _connectionTest.RunAsync(api, context.Server.ServerId, ct);
    }

    public Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct) =>
        // An email is accepted as it is; only a username has rules of its own.
        Task.FromResult(new PanelAccountNamesCheck(
            UsernameAvailable: context.Username == null || PterodactylInputRules.IsUsername(context.Username),
            EmailAvailable: true));

    public Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct) =>
        Task.FromResult(PanelAccountListResult.NotSupported());

    /// <inheritdoc />
    public async Task<PanelActionResult> ReinstallAccountAsync(PanelAccountContext context, CancellationToken ct)
    {
        // Same guard as package change: without a parsed reference there is no server to
        // reinstall.
        if (PterodactylServerRef.TryParse(context.Service.ProvisioningRef) is not { } serverId)
        {
            return PanelActionResult.NotFound();
        }

        using var api = ApiFor(context.Server);
        return api == null
            ? PanelActionResult.Refused(PanelRefusalReason.ApiError)
            : await _reinstall.RunAsync(api, serverId, context.Service.ServiceId, ct);
    }

    /// <summary>
    /// Finds the plan of a package: from the product options when they describe one, else from the
    /// server's package_plans setting, else from the global one.
    /// </summary>
    private PterodactylPlan? PlanOf(PanelServerConnection server, PanelPackage package,
        IReadOnlyDictionary<string, string> productOptions)
    {
        // Product options take precedence: once they describe a plan, an invalid one yields null
        // and the settings below are not consulted.
        if (PterodactylPlans.DescribesPlan(productOptions))
        {
            var optionPlan = PterodactylPlans.FromProductOptions(productOptions);
            if (optionPlan == null)
            {
                Logger.LogWarning("The Pterodactyl plan in the product options of package {Package} is not valid.",
                    package.Name);
            }

            // A null here makes callers refuse with NoCapacity even if a package_plans setting
            // would have matched.
            return optionPlan;
        }

        var serverSetting = server.Settings.Get(PackagePlansSetting);
        // Any value for the key on the connection, readable or not, stops the search; the global
        // setting is used only when the connection has none.
        if (serverSetting != null)
        {
            var serverPlans = PterodactylPlans.Parse(serverSetting);
            if (!serverPlans.IsReadable)
            {
                Logger.LogWarning("The Pterodactyl package_plans setting of server {ServerId} is not a JSON object.",
                    server.ServerId);
            }

            // Lookup is by package name, so renaming a package detaches it from its plan entry.
            return serverPlans.Find(package.Name);
        }

        // Reached only when neither product options nor the connection describe plans.
        var globalPlans = PterodactylPlans.Parse(GetConfig(PackagePlansSetting));
        if (!globalPlans.IsReadable)
        {
            Logger.LogWarning(
                "Server {ServerId} has no Pterodactyl package_plans setting, and the global one is empty or is not a JSON object.",
                server.ServerId);
        }

        return globalPlans.Find(package.Name);
    }

    private IPterodactylApi? ApiFor(PanelServerConnection server)
    {
        // A null endpoint makes every caller refuse or fail without sending a request; the log
        // names HTTPS, a usable address and the key as the requirements.
        var endpoint = PterodactylEndpoint.TryCreate(server);
        if (endpoint == null)
        {
            Logger.LogWarning(
                "Pterodactyl server {ServerId} cannot be called: it needs HTTPS, a usable address and an Application API key.",
                server.ServerId);
            return null;
        }

        // Each call gets a new client stack over a transport client made for this connection, so
        // no state carries over between services or connections.
        return new PterodactylApiClient(new PterodactylChannel(_transport.CreateClient(server), endpoint,
            new PluginHttp(_timeProvider), Logger));
    }

    private async Task<PanelActionResult> SetSuspendedAsync(PanelServerConnection server, PanelService service,
        bool suspend, CancellationToken ct)
    {
        // Shared by suspend and unsuspend; only the flag passed to the operation differs.
        if (PterodactylServerRef.TryParse(service.ProvisioningRef) is not { } serverId)
        {
            return PanelActionResult.NotFound();
        }

        using var api = ApiFor(server);
        return api == null
            ? PanelActionResult.Refused(PanelRefusalReason.ApiError)
            : await _suspension.RunAsync(api, serverId, service.ServiceId, suspend, ct);
    }
}
