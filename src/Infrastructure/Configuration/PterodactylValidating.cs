/*
 * Supplies compiled, culture-invariant regexes: lowercase usernames of at least three characters
 * that start and end alphanumeric, and identifiers of 1 to 191 word characters.
 */
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;

/// <summary>
/// Format checks on the settings.
/// </summary>
internal static partial class PterodactylValidating
{
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.-]+[a-z0-9]\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Username();
}

internal static partial class Naming
{
    [GeneratedRegex(@"^[A-Za-z0-9_]{1,191}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Identifier();
}
