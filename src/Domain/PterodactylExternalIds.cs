using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The external ID scheme this plugin stamps on the targets it creates.
/// </summary>
/// <remarks>
/// hostpanel-service- followed by the service ID for a server,
/// hostpanel-client- followed by the client reference for a user the plugin
/// created itself, both within the 191-character text limit.
/// </remarks>
internal static class PterodactylExternalIds
{
    public const string ServerPrefix = "hostpanel-service-";

    public const string UserPrefix = "hostpanel-client-";

    /// <summary>
    /// Service 42 becomes "hostpanel-service-42".
    /// </summary>
    public static string Server(int serviceId) =>
        ServerPrefix + serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The scheme for a user the plugin created itself.</summary>
    /// <returns>Null when the reference will not make a stable remote identity.</returns>
    public static string? User(string clientReference)
    {
        // The prefix is 17 characters, so the reference may be at most 174 (17 + 174 = 191). The
        // character set keeps the ID unchanged when it is escaped into a path. An empty reference
        // would leave only the bare prefix, shared by every client.
        if (string.IsNullOrEmpty(clientReference) ||
            UserPrefix.Length + clientReference.Length > PterodactylInputRules.MaxTextLength ||
            !clientReference.All(static c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            return null;
        }
        return UserPrefix + clientReference;
    }
}
