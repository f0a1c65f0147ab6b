using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;

// -----------------------------------------------------------------------------
// The panel's JSON, admitted at its boundary.
//
// These records are where a Pterodactyl response body is turned into typed
// data.
//
// Naming. Each property carries its snake_case JSON name through a
// JsonPropertyName attribute.
//
// Constructors. Every property is a primary constructor parameter. A field the
// body omits stays null.
//
// Sensitivity. A server wire leaves out the panel's identifier, description
// and container fields, so ToString prints none of them.
// -----------------------------------------------------------------------------

/// <summary>
/// `id`, `external_id`, `status`, `allocation` and `egg` on a server.
/// </summary>
/// <remarks>
/// `status` may be null or name a state the panel is still working on.
/// </remarks>
internal sealed record PterodactylServerWire(
    [property: JsonPropertyName("id")]          int? Id,
    [property: JsonPropertyName("external_id")] string? ExternalId,
    [property: JsonPropertyName("status")]      string? Status,
    [property: JsonPropertyName("allocation")]  int? Allocation,
    [property: JsonPropertyName("egg")]         int? Egg);

/// <summary>
/// The three members of /users the lookups read.
/// </summary>
/// <remarks>
/// Only email is needed to pick a user out of an email search: the panel
/// already filtered by it.
/// </remarks>
internal sealed record PterodactylUserWire(
    [property: JsonPropertyName("id")]         int? Id,
    [property: JsonPropertyName("email")]      string? Email,
    [property: JsonPropertyName("root_admin")] bool? RootAdmin);
