/*
 * Turns each panel operation into one PterodactylCall sent through the channel, then judges the
 * reply's status before handing it to PterodactylReplyReader for decoding. Every method keeps the
 * same order: send, map the statuses it treats as soft outcomes (404 to null or false, 422 to a
 * refused result), then call Expect with its one success status, which throws on anything else.
 * Request bodies are built here as JsonObject trees, and LimitsBody and FeatureLimitsBody are
 * shared by server creation and build updates. Disposing the client disposes the channel it was
 * given.
 */
using System.Text.Json.Nodes;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure;

/// <summary>
/// One method per Application API call the plugin makes on a service's lifecycle. It builds no
/// HttpRequestMessage or URL; that lives behind the channel. It does hold the success contract of
/// each call, because which statuses a call accepts is part of that call.
/// </summary>
internal sealed class PterodactylApiClient : IPterodactylApi
{
    /// <summary>
    /// Status codes compared against replies; each method accepts exactly one success code, and
    /// only the methods that test for 404 or 422 treat them as anything but failure.
    /// </summary>
    private const int Ok = 200;
    private const int Created = 201;
    private const int NoContent = 204;
    private const int NotFound = 404;
    private const int Unprocessable = 422;

    /// <summary>
    /// Page ceiling for FindUserByEmailAsync; a reply reporting more pages than this aborts the
    /// lookup before any further request is sent.
    /// </summary>
    private const int MaxUserPages = 50;

    private readonly PterodactylChannel _channel;

    public PterodactylApiClient(PterodactylChannel channel)
    {
        _channel = channel;
    }

    /// <summary>
    /// The channel's lifetime ends with this client, so it should not be handed to anything that
    /// outlives it.
    /// </summary>
    public void Dispose()
    {
        _channel.Dispose();
    }

    public Task<PterodactylServer?> FindServerByExternalIdAsync(string externalId, CancellationToken ct)
    {
        // Goes through ReadServerAsync, so a 404 yields null and only a 200 is decoded.
        return ReadServerAsync("find-server-by-external-id", PterodactylPaths.ServerByExternalId(externalId), ct);
    }

    public Task<PterodactylServer?> FindServerAsync(int serverId, CancellationToken ct)
    {
        return ReadServerAsync("find-server", PterodactylPaths.Server(serverId, null), ct);
    }

    public async Task<int?> CountServersAsync(CancellationToken ct)
    {
        const string operation = "count-servers";

        // A page size of one keeps the reply small; only the total it reports is read.
        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Get, "servers?per_page=1", null), ct);

        // No 404 case here: any status other than 200 throws.
        Expect(operation, reply, Ok);

        // The nullable count comes straight from PterodactylReplyReader.Total.
        return PterodactylReplyReader.Total(operation, reply);
    }

    public async Task<PterodactylUser?> FindUserByExternalIdAsync(string externalId, CancellationToken ct)
    {
        const string operation = "find-user-by-external-id";

        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Get, PterodactylPaths.UserByExternalId(externalId), null), ct);

        // A 404 means no user holds that external id, which is an answer rather than a failure.
        if (reply.Status is NotFound)
        {
            return null;
        }

        Expect(operation, reply, Ok);

        return PterodactylReplyReader.User(operation, reply);
    }

    /// <summary>
    /// Reads every page, because the exact match is answered from the whole list.
    /// </summary>
    public async Task<PterodactylEmailMatch> FindUserByEmailAsync(string email, CancellationToken ct)
    {
        const string operation = "find-user-by-email";

        List<PterodactylUser> matches = new();

        // Starting at 1 guarantees the first page is fetched; after that the bound comes from what
        // each reply reports.
        int totalPages = 1;

        for (int page = 1; page <= totalPages; page++)
        {
            PterodactylReply reply = await _channel.SendAsync(
                new PterodactylCall(operation, HttpMethod.Get, PterodactylPaths.UsersByEmail(email, page), null), ct);

            Expect(operation, reply, Ok);

            PterodactylUserPage decoded = PterodactylReplyReader.UserPage(operation, reply, email);

            if (decoded.TotalPages > MaxUserPages)
            {
                // A user list this long is not walked; the lookup fails instead.
                throw new PterodactylApiException(operation, PterodactylFailureKind.UnexpectedStatus, reply.Status,
                    "the user list is longer than the plugin reads");
            }

            // Reassigned on every page, so the latest reply sets the bound: page 1 reporting 3
            // then page 2 reporting 2 ends the loop after page 2.
            totalPages = decoded.TotalPages;

            matches.AddRange(decoded.Matches);
        }

        // Counts distinct ids, not entries, so the same user seen on two pages is still one match
        // and matches[0] is that user; two different ids give Ambiguous.
        return matches.Select(m => m.Id).Distinct().Count() switch
        {
            0 => PterodactylEmailMatch.None,
            1 => PterodactylEmailMatch.One(matches[0]),
            _ => PterodactylEmailMatch.Ambiguous
        };
    }

    public async Task<PterodactylResult<PterodactylUser>> CreateUserAsync(PterodactylNewUser user, CancellationToken ct)
    {
        JsonObject body = new()
        {
            ["email"] = user.Email,
            ["username"] = user.Username,
            ["first_name"] = user.FirstName,
            ["last_name"] = user.LastName,
            ["password"] = user.Password
        };

        // The key is added only when an external id exists, so the body omits it rather than
        // sending null.
        if (user.ExternalId is not null)
        {
            body["external_id"] = user.ExternalId;
        }

        const string operation = "create-user";

        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Post, "users", body), ct);

        // A 422 is checked before Expect and becomes a refused result carrying the reader's
        // rejection instead of an exception.
        if (reply.Status is Unprocessable)
        {
            return PterodactylResult<PterodactylUser>.Refuse(PterodactylReplyReader.Rejection(operation, reply));
        }

        // Creation succeeds only with 201; a 200 here still throws.
        Expect(operation, reply, Created);

        return PterodactylResult<PterodactylUser>.Ok(PterodactylReplyReader.User(operation, reply));
    }

    public async Task<PterodactylEgg?> FindEggAsync(int nestId, int eggId, CancellationToken ct)
    {
        const string operation = "find-egg";

        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Get, PterodactylPaths.Egg(nestId, eggId), null), ct);

        if (reply.Status is NotFound)
        {
            return null;
        }

        Expect(operation, reply, Ok);

        return PterodactylReplyReader.Egg(operation, reply);
    }

    public async Task<PterodactylResult<PterodactylServer>> CreateServerAsync(PterodactylNewServer server, CancellationToken ct)
    {
        // Environment entries are copied one by one; setting through the indexer means a repeated
        // key keeps the last value.
        JsonObject environment = new();

        foreach (KeyValuePair<string, string> entry in server.Environment)
        {
            environment[entry.Key] = entry.Value;
        }

        // The deploy block names a single location, asks for no dedicated IP and sends an empty
        // port range.
        JsonObject body = new()
        {
            ["external_id"] = server.ExternalId,
            ["name"] = server.Name,
            ["user"] = server.OwnerId,
            ["egg"] = server.EggId,
            ["docker_image"] = server.DockerImage,
            ["startup"] = server.Startup,
            ["environment"] = environment,
            ["limits"] = LimitsBody(server.Limits),
            ["feature_limits"] = FeatureLimitsBody(server.Limits),
            ["deploy"] = new JsonObject
            {
                ["locations"] = new JsonArray { server.LocationId },
                ["dedicated_ip"] = false,
                ["port_range"] = new JsonArray()
            }
        };

        const string operation = "create-server";

        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Post, "servers", body), ct);

        if (reply.Status is Unprocessable)
        {
            return PterodactylResult<PterodactylServer>.Refuse(PterodactylReplyReader.Rejection(operation, reply));
        }

        Expect(operation, reply, Created);

        return PterodactylResult<PterodactylServer>.Ok(PterodactylReplyReader.Server(operation, reply));
    }

    /// <summary>
    /// A build change is accepted only with the 200 of an update.
    /// </summary>
    public async Task<PterodactylResult<PterodactylServer>> UpdateBuildAsync(int serverId, int allocationId, PterodactylLimits limits, CancellationToken ct)
    {
        // Only the allocation and the two limit blocks are sent; the body is built from the same
        // helpers as server creation, so both calls send identical limit fields.
        JsonObject body = new()
        {
            ["allocation"] = allocationId,
            ["limits"] = LimitsBody(limits),
            ["feature_limits"] = FeatureLimitsBody(limits)
        };

        const string operation = "update-build";

        PterodactylReply reply = await _channel.SendAsync(
            new PterodactylCall(operation, HttpMethod.Patch, PterodactylPaths.Server(serverId, "build"), body), ct);

        // Same 422 handling as creation: a refusal is returned, not thrown.
        if (reply.Status is Unprocessable)
        {
            return PterodactylResult<PterodactylServer>.Refuse(PterodactylReplyReader.Rejection(operation, reply));
        }

        // A 204 or any other success code fails here; only a 200 with a server body counts.
        Expect(operation, reply, Ok);

        return PterodactylResult<PterodactylServer>.Ok(PterodactylReplyReader.Server(operation, reply));
    }

    /// <summary>
    /// The four lifecycle actions share ActAsync, differing only in operation name, method and path
    /// suffix.
    /// </summary>
    public Task<bool> SuspendAsync(int serverId, CancellationToken ct)
    {
        return ActAsync("suspend-server", HttpMethod.Post, PterodactylPaths.Server(serverId, "suspend"), ct);
    }

    public Task<bool> UnsuspendAsync(int serverId, CancellationToken ct)
    {
        return ActAsync("unsuspend-server", HttpMethod.Post, PterodactylPaths.Server(serverId, "unsuspend"), ct);
    }

    public Task<bool> ReinstallAsync(int serverId, CancellationToken ct)
    {
        return ActAsync("reinstall-server", HttpMethod.Post, PterodactylPaths.Server(serverId, "reinstall"), ct);
    }

    public Task<bool> DeleteServerAsync(int serverId, CancellationToken ct)
    {
        return ActAsync("delete-server", HttpMethod.Delete, PterodactylPaths.Server(serverId, null), ct);
    }

    /// <summary>
    /// Shared by creation and build update so both send the same limit fields from
    /// PterodactylLimits.
    /// </summary>
    private static JsonObject LimitsBody(PterodactylLimits limits)
    {
        return new JsonObject
        {
            ["memory"] = limits.MemoryMib,
            ["swap"] = limits.SwapMib,
            ["disk"] = limits.DiskMib,
            ["io"] = limits.IoWeight,
            ["cpu"] = limits.CpuPercent,
            ["threads"] = null
        };
    }

    private static JsonObject FeatureLimitsBody(PterodactylLimits limits)
    {
        return new JsonObject
        {
            ["databases"] = limits.Databases,
            ["allocations"] = limits.Allocations,
            ["backups"] = limits.Backups
        };
    }

    /// <summary>
    /// Requires an exact match: for example a 200 when 201 is expected throws
    /// PterodactylApiException with UnexpectedStatus and the received status.
    /// </summary>
    private static void Expect(string operation, PterodactylReply reply, int expected)
    {
        if (reply.Status != expected)
        {
            throw new PterodactylApiException(operation, PterodactylFailureKind.UnexpectedStatus, reply.Status,
                "the panel answered a status the call does not document");
        }
    }

    /// <summary>
    /// Backs both server lookups; a 404 returns null, a 200 is decoded and every other status
    /// throws.
    /// </summary>
    private async Task<PterodactylServer?> ReadServerAsync(string operation, string path, CancellationToken ct)
    {
        PterodactylReply reply = await _channel.SendAsync(new PterodactylCall(operation, HttpMethod.Get, path, null), ct);

        if (reply.Status is NotFound)
        {
            return null;
        }

        Expect(operation, reply, Ok);

        return PterodactylReplyReader.Server(operation, reply);
    }

    /// <returns>
    /// False when the panel does not hold the object; true once the 204 has been accepted.
    /// </returns>
    private async Task<bool> ActAsync(string operation, HttpMethod method, string path, CancellationToken ct)
    {
        // Action calls carry no body; the outcome is read from the status alone.
        PterodactylReply reply = await _channel.SendAsync(new PterodactylCall(operation, method, path, null), ct);

        if (reply.Status is NotFound)
        {
            return false;
        }

        Expect(operation, reply, NoContent);

        return true;
    }
}
