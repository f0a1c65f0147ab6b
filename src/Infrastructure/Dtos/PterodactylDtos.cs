/*
 * Records that System.Text.Json maps to and from the remote API's JSON. List replies wrap each
 * item as a type tag plus its attributes, with pagination meta beside them. Error replies list
 * codes, each with its source field and rule.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;

/// <summary>
/// T is the attributes record for one item type, shared by every element of Data.
/// </summary>
internal sealed record PterodactylListWire<T>(
    [property: JsonPropertyName("data")] IReadOnlyList<PterodactylObjectWire<T>> Data,
    [property: JsonPropertyName("meta")] PterodactylMetaWire Meta) where T : class;

internal sealed record PterodactylObjectWire<T>(
    [property: JsonPropertyName("object")] string Object,
    [property: JsonPropertyName("attributes")] T Attributes) where T : class;

internal sealed record PterodactylMetaWire(
    [property: JsonPropertyName("pagination")] PterodactylPaginationWire Pagination);

/// <summary>
/// The counts are nullable, so a missing key reads as null rather than zero.
/// </summary>
internal sealed record PterodactylPaginationWire(
    [property: JsonPropertyName("total")] int? Total,
    [property: JsonPropertyName("current_page")] int? CurrentPage = null,
    [property: JsonPropertyName("total_pages")] int? TotalPages = null);

internal sealed record PterodactylErrorsWire(
    [property: JsonPropertyName("errors")] IReadOnlyList<PterodactylErrorWire> Errors);

/// <summary>
/// Code and Meta may be null when an error entry omits them.
/// </summary>
internal sealed record PterodactylErrorWire(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("meta")] PterodactylErrorMetaWire? Meta);

internal sealed record PterodactylErrorMetaWire(
    [property: JsonPropertyName("source_field")] string? SourceField,
    [property: JsonPropertyName("rule")] string? Rule);
