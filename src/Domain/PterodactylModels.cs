using System.Text;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>A Pterodactyl resource quota: values are whole MiB, CPU is a percentage.</summary>
internal sealed record PterodactylLimits(
    long MemoryMib,
    long SwapMib,
    long DiskMib,
    int IoWeight,
    int CpuPercent,
    int Databases,
    int Backups,
    int Allocations)
{
    public const int MinIoWeight = 10;
    public const int MaxIoWeight = 1000;
    /// <summary>
    /// AreValid accepts -1 as the only negative swap value.
    /// </summary>
    public const long UnlimitedSwap = -1;

    public bool AreValid() =>
        MemoryMib >= 0 && SwapMib >= UnlimitedSwap && DiskMib >= 0 &&
        IoWeight >= MinIoWeight && IoWeight <= MaxIoWeight &&
        CpuPercent >= 0 && Databases >= 0 && Backups >= 0 && Allocations >= 0;
}

/// <summary>A complete server (application API) creation request.</summary>
internal sealed record PterodactylNewServer(
    string ExternalId,
    string Name,
    int OwnerId,
    int EggId,
    string DockerImage,
    string Startup,
    IReadOnlyDictionary<string, string> Environment,
    PterodactylLimits Limits,
    int LocationId);

/// <summary>A client (application API) creation request. Its text form hides the e-mail,
/// the names and the password.</summary>
internal sealed record PterodactylNewUser(
    string? ExternalId,
    string Email,
    string Username,
    string FirstName,
    string LastName,
    string Password)
{
    /// <summary>Derives a Pterodactyl user for an HostPanel client. FirstName/LastName are the
    /// split of the HostPanel name field; a part that cannot be sent falls back to the username
    /// for FirstName, and LastName falls back to FirstName.</summary>
    public static PterodactylNewUser For(
        string clientReference, string email, string username, string name, string password)
    {
        // Splitting on whitespace into at most two parts keeps the rest of the name together, so
        // "Ana Maria Lopez" gives "Ana" and "Maria Lopez". A null or blank name leaves no parts,
        // so the username is used.
        var parts = (name ?? string.Empty).Split(
            (char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var first = parts.Length > 0 && PterodactylInputRules.IsSendable(parts[0], PterodactylInputRules.MaxTextLength)
            ? parts[0] : username;
        // A one-word name such as "Ana" yields "Ana" for both FirstName and LastName.
        var last = parts.Length > 1 && PterodactylInputRules.IsSendable(parts[1], PterodactylInputRules.MaxTextLength)
            ? parts[1] : first;

        return new PterodactylNewUser(
            PterodactylExternalIds.User(clientReference), email, username, first, last, password);
    }

    /// <summary>
    /// A sealed record's ToString calls this method, so the e-mail, names and password never reach
    /// printed text.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ExternalId = ").Append(ExternalId)
            .Append(", Username = ").Append(Username)
            .Append(", Email = ***, FirstName = ***, LastName = ***, Password = ***");
        return true;
    }
}

/// <summary>Resolved provisioning targets for one product.</summary>
internal sealed record PterodactylPlan(
    int NestId,
    int EggId,
    int LocationId,
    PterodactylLimits Limits,
    string DockerImage,
    string Startup,
    IReadOnlyDictionary<string, string> Environment);
