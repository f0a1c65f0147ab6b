namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The panel refused the request and said what was wrong, field by field, in its own
/// terms.
/// </summary>
internal sealed record PterodactylRejection(IReadOnlyList<string> Fields)
{
    /// <summary>Whether the refusal is about a given field of the submitted values.</summary>
    public bool Touches(string field)
        => Fields.Any(f => f == field || f.StartsWith(field + ".", StringComparison.Ordinal));
}
