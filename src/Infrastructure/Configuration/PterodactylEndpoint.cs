using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;

/// <summary>
/// One Pterodactyl panel for one call: where it answers, and how to ask it.
/// </summary>
/// <remarks>
/// BaseAddress is the panel's root, built from
/// PanelServerAddress.BaseUri(server, DefaultPort). Every request lands at
/// /api/application/ followed by the relative path.
/// </remarks>
internal sealed class PterodactylEndpoint
{
    public const int DefaultPort = 443;

    /// <summary>
    /// The panel prefixes every Application API key with this.
    /// </summary>
    public const string ApplicationKeyPrefix = "ptla_";

    private const string BearerScheme = "Bearer";

    private readonly string _key;

    private PterodactylEndpoint(Uri baseAddress, string key)
    {
        BaseAddress = baseAddress;
        _key = key;
    }

    public Uri BaseAddress { get; }

    /// <summary>
    /// The endpoint for this server, or null when it cannot be reached safely.
    /// </summary>
    /// <remarks>
    /// Plaintext connections and overlong, unprefixed or whitespace keys are
    /// rejected instead of being trimmed: the value is a secret.
    /// </remarks>
    public static PterodactylEndpoint? TryCreate(PanelServerConnection server)
    {
        string key = server.ApiToken;
        // The checks run on the raw token, so a key with leading or trailing whitespace is refused
        // rather than trimmed. IsSendable also refuses control characters and keys over 191
        // characters.
        if (!server.UseSsl ||
            !PterodactylInputRules.IsSendable(key) ||
            !key.StartsWith(ApplicationKeyPrefix, StringComparison.Ordinal) ||
            key.Any(char.IsWhiteSpace))
        {
            return null;
        }
        try
        {
            return new PterodactylEndpoint(PanelServerAddress.BaseUri(server, DefaultPort), key);
        }
        catch (ArgumentException)
        {
            // An ArgumentException while building the base address also yields null, so callers
            // have a single rejection path.
            return null;
        }
    }

    /// <summary>
    /// The prefix starts with "/", so it replaces any path in BaseAddress. For example, "servers/7"
    /// resolves to the host's /api/application/servers/7.
    /// </summary>
    public Uri Address(string relative) => new(BaseAddress, "/api/application/" + relative);

    /// <summary>The Application API credential, sent as a bearer token.</summary>
    public AuthenticationHeaderValue Authorization() => new(BearerScheme, _key);

    /// <summary>
    /// The key is masked so that logging an endpoint does not print the secret.
    /// </summary>
    public override string ToString() => $"PterodactylEndpoint {{ BaseAddress = {BaseAddress}, Key = *** }}";
}
