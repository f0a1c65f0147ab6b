using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// A server reference handed back through the service. Carried as text, so it is parsed
/// here and never trusted.
/// </summary>
internal static class PterodactylServerRef
{
    public static string Format(int serverId) => serverId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A positive database id, or <see langword="null"/> for anything else. Ten digits is the
    /// widest an <c>int.MaxValue</c> identifier needs, and the cap keeps longer input from
    /// reaching the parser.
    /// </summary>
    public static int? TryParse(string? reference)
    {
        // The digits-only check runs first, so signs and spaces never reach the parser. "0042"
        // passes and parses to 42.
        if (string.IsNullOrEmpty(reference) || reference.Length > MaxDigits || !reference.All(char.IsAsciiDigit))
        {
            return null;
        }

        // Ten digits can still overflow: "4294967295" fails here, and "0" is refused as not
        // positive.
        if (!int.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
        {
            return null;
        }

        return id;
    }

    private const int MaxDigits = 10;
}
