// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>
/// The base of a provisioning plug-in: its logger, and its global settings, which the host keeps
/// under the plug-in's id.
/// </summary>
public abstract class ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    protected ILogger Logger { get; } = logger;

    /// <summary>The plug-in's global setting for this key, or null when it is not set.</summary>
    protected string? GetConfig(string key) => configuration.GetSection(pluginId)[key];
}
