using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure;

/// <summary>
/// One Application API request, stated in the client's own vocabulary: an operation name, an HTTP
/// method and the path beneath the Application API root. Nothing in here is a URL or a status code.
/// </summary>
/// <remarks>
/// Immutable by construction — init-only properties. The text form carries neither path nor body.
/// </remarks>
internal sealed record PterodactylCall(string Operation, HttpMethod Method, string Path, JsonObject? Body)
{
    public override string ToString()
    {
        return $"PterodactylCall {{ Operation = {Operation}, Method = {Method} }}";
    }
}
