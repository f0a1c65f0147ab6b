// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

public sealed record PanelActionResult(PanelActionOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelActionOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelActionOutcome.AlreadyDone);

    public static PanelActionResult NotFound() => new(PanelActionOutcome.NotFound);

    public static PanelActionResult NotSupported() => new(PanelActionOutcome.NotSupported);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelActionOutcome.Refused, reason);
}

/// <summary>A create either hands the host the reference it keeps on the service, or a refusal.</summary>
public sealed record PanelCreateResult(string? ProvisioningRef, PanelRefusalReason? Reason)
{
    public static PanelCreateResult Created(string provisioningRef) => new(provisioningRef, null);

    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(null, reason);
}

public sealed record PanelConnectionTestResult(bool IsConnected, string? Version, int? AccountCount,
    PanelConnectionOutcome? Outcome)
{
    public static PanelConnectionTestResult Connected(string? version, int? accountCount) =>
        new(true, version, accountCount, null);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(false, null, null, outcome);
}

public sealed record PanelSsoResult(bool IsSupported)
{
    public static PanelSsoResult NotSupported() => new(false);
}

public sealed record PanelUsageResult(bool IsSupported)
{
    public static PanelUsageResult NotSupported() => new(false);
}

public sealed record PanelAccountListResult(bool IsSupported)
{
    public static PanelAccountListResult NotSupported() => new(false);
}

public sealed record PanelAccountNamesCheck(bool UsernameAvailable, bool EmailAvailable);
