using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// Text admitted before it is serialised or handed to the panel.
/// </summary>
/// <remarks>
/// Sendable text is not blank, has no control characters and stays within a
/// length limit: 191 by default, MaxStartupLength for a startup command.
/// </remarks>
internal static partial class PterodactylInputRules
{
    public const int MaxTextLength = 191;

    public const int MaxStartupLength = 4096;

    /// <summary>
    /// IsNullOrWhiteSpace runs first, so Length and Any never see null. A true result lets callers
    /// use the value without a null check.
    /// </summary>
    public static bool IsSendable(
        [NotNullWhen(true)] string? value,
        int maxLength = MaxTextLength) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maxLength &&
        !value.Any(char.IsControl);

    /// <summary>
    /// The panel's username charset, tested on the lowercased value.
    /// </summary>
    public static bool IsUsername([NotNullWhen(true)] string? username) =>
        username is not null &&
        username.Length <= MaxTextLength &&
        UsernamePattern().IsMatch(username.ToLowerInvariant());

    /// <summary>
    /// A bare address only; "Name &lt;addr&gt;" is rejected.
    /// </summary>
    public static bool IsEmail([NotNullWhen(true)] string? email)
    {
        return IsSendable(email, MaxTextLength) &&
            MailAddress.TryCreate(email, out MailAddress? address) &&
            string.Equals(address.Address, email, StringComparison.Ordinal) &&
            string.IsNullOrEmpty(address.DisplayName);
    }

    /// <summary>
    /// A variable name of letters, digits and underscores, 1 to 191 long.
    /// </summary>
    public static bool IsVariableName(string? name) => name is not null && VariablePattern().IsMatch(name);

    /// <summary>
    /// The middle class needs at least one character, so a username is at least 3 long and starts
    /// and ends with a letter or digit. "ab" fails.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.-]+[a-z0-9]\z", RegexOptions.CultureInvariant)]
    private static partial Regex UsernamePattern();

    /// <summary>
    /// \z is used instead of $, so a trailing newline does not match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]{1,191}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VariablePattern();
}
