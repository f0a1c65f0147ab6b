// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The jobs the host calls on a provisioning panel plug-in.</summary>
public interface IProvisioningPanelPlugin
{
    Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct);

    Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct);
}

/// <summary>A panel that can reinstall an account's server.</summary>
public interface IProvisioningPanelReinstallPlugin : IProvisioningPanelPlugin
{
    Task<PanelActionResult> ReinstallAccountAsync(PanelAccountContext context, CancellationToken ct);
}

/// <summary>A panel with rules of its own for account names.</summary>
public interface IProvisioningPanelAccountRulesPlugin
{
    Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct);
}
