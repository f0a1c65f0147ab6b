// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>One panel server that the host holds: where it is, its key, and its own settings.</summary>
public sealed class PanelServerConnection
{
    public int ServerId { get; init; }

    public string HostName { get; init; } = string.Empty;

    /// <summary>Null when the default port of the plug-in applies.</summary>
    public int? Port { get; init; }

    public bool UseSsl { get; init; }

    public string ApiToken { get; init; } = string.Empty;

    public PanelServerSettings Settings { get; init; } = new(new Dictionary<string, string?>());
}

/// <summary>The settings an operator gave one panel server.</summary>
public sealed class PanelServerSettings(IReadOnlyDictionary<string, string?> values)
{
    /// <summary>The setting's value, or null when it is not set.</summary>
    public string? Get(string key) => values.GetValueOrDefault(key);
}

public static class PanelServerAddress
{
    /// <summary>The panel's root: https when the server uses SSL, on its port or the default one.</summary>
    /// <exception cref="ArgumentException">The host name or the port cannot make an address.</exception>
    public static Uri BaseUri(PanelServerConnection server, int defaultPort)
    {
        int port = server.Port ?? defaultPort;
        if (Uri.CheckHostName(server.HostName) == UriHostNameType.Unknown || port is < 1 or > 65535)
        {
            throw new ArgumentException("The panel server has no usable address.", nameof(server));
        }

        return new UriBuilder(server.UseSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, server.HostName, port).Uri;
    }
}

/// <summary>A client's service; ProvisioningRef is what the plug-in handed back when it created it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

public sealed record PanelPackage(string Name);

/// <summary>The client that owns a service; Reference is the host's own id for the client.</summary>
public sealed record PanelClient(string Reference, string? Email, string Name);

public sealed record PanelCreateAccountContext(PanelService Service, PanelServerConnection Server, PanelPackage Package,
    IReadOnlyDictionary<string, string> ProductOptions, PanelClient Client, string Username, string Password);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package,
    IReadOnlyDictionary<string, string> ProductOptions);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string Password);

public sealed record PanelSsoContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelListAccountsContext(PanelServerConnection Server);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelAccountNamesContext(string? Username);
