namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// What an email lookup found: one user, none, or more than one.
/// </summary>
/// <remarks>
/// "Not found" and "ambiguous" are different answers (no match versus more
/// than one), which is why this is not a single nullable user.
/// </remarks>
internal sealed record PterodactylEmailMatch(PterodactylUser? User, bool IsAmbiguous)
{
    public static PterodactylEmailMatch None { get; } = new(null, IsAmbiguous: false);

    public static PterodactylEmailMatch Ambiguous { get; } = new(null, IsAmbiguous: true);

    /// <summary>
    /// ThrowIfNull keeps One from producing a value that looks like None. A missing user must be
    /// reported through None or Ambiguous.
    /// </summary>
    public static PterodactylEmailMatch One(PterodactylUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return new PterodactylEmailMatch(user, IsAmbiguous: false);
    }
}
