namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The outcome of a panel operation where one of the things that can happen is the panel
/// refusing with an explanation: either the value, or the rejection.
/// </summary>
internal sealed class PterodactylResult<T>
    where T : class
{
    /// <summary>
    /// Only Ok and Refuse construct a result, so exactly one of Value and Rejection is set.
    /// </summary>
    private PterodactylResult(T? value, PterodactylRejection? rejection)
    {
        Value = value;
        Rejection = rejection;
    }

    public T? Value { get; }

    public PterodactylRejection? Rejection { get; }

    public static PterodactylResult<T> Ok(T value) => new(value, null);

    public static PterodactylResult<T> Refuse(PterodactylRejection rejection) => new(null, rejection);
}
