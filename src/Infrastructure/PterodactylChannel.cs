using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Dtos;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure;

/// <summary>
///     Carries one Application API call over the shared HTTP client and turns the answer into
///     values the rest of the plugin can trust, or a precise failure.
/// </summary>
internal sealed class PterodactylChannel : IDisposable
{
    /// <summary>How long the panel may take to answer its headers.</summary>
    public static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long the panel may take to finish its body once the headers are in.</summary>
    public static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The largest answer a call may carry.</summary>
    public const int MaxResponseBytes = 4 * 1024 * 1024;

    private const string JsonMediaType = "application/json";

    private readonly PterodactylEndpoint _endpoint;
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly PluginHttp _pluginHttp;

    /// <summary>
    /// The channel takes ownership of the client: disposing the channel disposes it.
    /// </summary>
    public PterodactylChannel(HttpClient http, PterodactylEndpoint endpoint, PluginHttp pluginHttp, ILogger logger)
    {
        _http = http;
        _endpoint = endpoint;
        _pluginHttp = pluginHttp;
        _logger = logger;
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    /// <summary>Sends one call, checks the route was honoured, and returns the answer.</summary>
    public async Task<PterodactylReply> SendAsync(PterodactylCall call, CancellationToken ct)
    {
        using HttpRequestMessage message = BuildRequest(call);
        // Stays null when the call fails before any headers arrive, and the failure then carries
        // no status.
        int? status = null;
        try
        {
            using HttpResponseMessage response = await _pluginHttp.SendAsync(_http, message, HeadersTimeout, ct);
            // Recorded before the host check so that a failure from here on can still report the
            // status the panel gave.
            status = (int)response.StatusCode;
            // The final host is checked before the status or body is trusted, so an answer
            // redirected elsewhere never reaches the status mapping.
            PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
            // Only 401, 403 and 5xx throw here; every other status, including a validation
            // refusal, comes back as a reply so the caller can read its body. The exception thrown
            // is not a PluginHttpException, so the catch below lets it through untouched.
            ThrowForStatus(call, response.StatusCode);

            // The body is read only once the status is acceptable, and is capped at 4 × 1024 ×
            // 1024 = 4,194,304 bytes.
            byte[] bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, BodyTimeout, ct);
            // Non-null here because it was set as soon as the headers arrived.
            return new PterodactylReply(status.Value, Encoding.UTF8.GetString(bytes));
        }
        catch (PluginHttpException failure)
        {
            throw Failure(call.Operation, status, failure.Fault);
        }
    }

    /// <summary>Throws the failure a non-success status stands for, or returns for a success.</summary>
    private void ThrowForStatus(PterodactylCall call, System.Net.HttpStatusCode statusCode)
    {
        int status = (int)statusCode;
        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _logger.LogWarning("Pterodactyl {Operation} was not authenticated (HTTP {Status}).", call.Operation,
                status);
            throw new PterodactylApiException(call.Operation, Domain.Enums.PterodactylFailureKind.CredentialsRejected,
                status,
                "the panel did not accept the saved Application API key");
        }

        if (statusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogWarning("Pterodactyl {Operation} was forbidden (HTTP {Status}).", call.Operation, status);
            throw new PterodactylApiException(call.Operation, Domain.Enums.PterodactylFailureKind.AccessDenied, status,
                "the Application API key lacks the permission for this call");
        }

        if (status >= 500)
        {
            _logger.LogWarning("Pterodactyl {Operation} answered a server error (HTTP {Status}).", call.Operation,
                status);
            throw new PterodactylApiException(call.Operation, Domain.Enums.PterodactylFailureKind.UnexpectedStatus,
                status, "the panel answered a server error");
        }
    }

    private HttpRequestMessage BuildRequest(PterodactylCall call)
    {
        var message = new HttpRequestMessage(call.Method, _endpoint.Address(call.Path))
        {
            Headers = { Authorization = _endpoint.Authorization() }
        };
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (call.Body is not null)
        {
            message.Content = new StringContent(call.Body.ToJsonString(), Encoding.UTF8, JsonMediaType);
        }

        return message;
    }

    private PterodactylApiException Failure(string operation, int? status, PluginHttpFault fault)
    {
        _logger.LogWarning("Pterodactyl {Operation} could not get a usable answer ({Fault}).", operation, fault);
        // A fault outside the four mapped here throws instead of being reported as a panel
        // failure.
        return fault switch
        {
            PluginHttpFault.ResponseTooLarge => new PterodactylApiException(operation,
                Domain.Enums.PterodactylFailureKind.ResponseTooLarge, status, "the answer is too large"),
            PluginHttpFault.UnexpectedHost => new PterodactylApiException(operation,
                Domain.Enums.PterodactylFailureKind.UnexpectedHost, status,
                "the answer did not come from the panel's address"),
            PluginHttpFault.Transport => new PterodactylApiException(operation,
                Domain.Enums.PterodactylFailureKind.TransportFailed, status, "the connection to the panel failed"),
            PluginHttpFault.Timeout => new PterodactylApiException(operation,
                Domain.Enums.PterodactylFailureKind.TimedOut, status, "the panel did not answer in time"),
            _ => throw new ArgumentOutOfRangeException(nameof(fault), fault, "Unknown plugin HTTP fault.")
        };
    }
}

/// <summary>An answer from the panel, already cut down to the SDK's bound.</summary>
internal sealed record PterodactylReply(int Status, string Body)
{
    /// <summary>Shows the status but not the body.</summary>
    public override string ToString() => $"PterodactylReply {{ Status = {Status} }}";
}

/// <summary>
///     Turns a panel answer into the values the rest of the plugin reasons over, and throws when an
///     answer is not the shape the panel says it is.
/// </summary>
internal static class PterodactylReplyReader
{
    /// <summary>What a server object is called.</summary>
    public const string ServerObject = "server";

    /// <summary>What a user object is called.</summary>
    public const string UserObject = "user";

    /// <summary>What an egg object is called.</summary>
    public const string EggObject = "egg";

    /// <summary>The code the panel gives a field that was not valid.</summary>
    public const string ValidationCode = "ValidationException";

    /// <summary>Reads one server out of an answer that carries one.</summary>
    public static Domain.PterodactylServer Server(string operation, PterodactylReply reply)
    {
        PterodactylObjectWire<PterodactylServerWire>? wire = Parse<PterodactylObjectWire<PterodactylServerWire>>(operation, reply);
        return ToServer(operation, reply, wire);
    }

    /// <summary>Reads one user out of an answer that carries one.</summary>
    public static Domain.PterodactylUser User(string operation, PterodactylReply reply)
    {
        PterodactylObjectWire<PterodactylUserWire>? wire = Parse<PterodactylObjectWire<PterodactylUserWire>>(operation, reply);
        // An answer whose object name is not "user" is treated the same as a missing body.
        PterodactylUserWire? attributes = wire is not null && wire.Object == UserObject ? wire.Attributes : null;
        return attributes is { Id: not null }
            ? new Domain.PterodactylUser(attributes.Id.Value, attributes.RootAdmin ?? false)
            : throw Malformed(operation, reply);
    }

    /// <summary>Reads one page of users, keeping the ones whose email matches exactly.</summary>
    public static Domain.PterodactylUserPage UserPage(string operation, PterodactylReply reply, string email)
    {
        PterodactylListWire<PterodactylUserWire>? wire = Parse<PterodactylListWire<PterodactylUserWire>>(operation, reply);
        if (wire?.Data is null)
        {
            throw Malformed(operation, reply);
        }

        var matches = new List<Domain.PterodactylUser>();
        foreach (PterodactylObjectWire<PterodactylUserWire> entry in wire.Data)
        {
            PterodactylUserWire? attributes = entry.Attributes;
            // The email is compared ordinally without regard to case. Entries without an id are
            // skipped rather than failing the page.
            if (attributes is { Id: not null } && string.Equals(attributes.Email, email, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(new Domain.PterodactylUser(attributes.Id.Value, attributes.RootAdmin ?? false));
            }
        }

        // A missing pagination block counts as one page, and a reported 0 is raised to 1, so a
        // caller's paging loop always has at least one page.
        int totalPages = wire.Meta?.Pagination?.TotalPages ?? 1;
        return new Domain.PterodactylUserPage(matches, Math.Max(totalPages, 1));
    }

    /// <summary>The panel's total count of the servers a list answer covers.</summary>
    public static int? Total(string operation, PterodactylReply reply)
    {
        PterodactylListWire<PterodactylServerWire>? wire = Parse<PterodactylListWire<PterodactylServerWire>>(operation, reply);
        // The data array must be present even though only the total is read. A missing total comes
        // back as null rather than as a failure.
        return wire?.Data is null ? throw Malformed(operation, reply) : wire.Meta?.Pagination?.Total;
    }

    /// <summary>Reads an egg's default image and startup command, with a default for every fixed variable.</summary>
    public static Domain.PterodactylEgg Egg(string operation, PterodactylReply reply)
    {
        PterodactylObjectWire<PterodactylEggWire>? wire = Parse<PterodactylObjectWire<PterodactylEggWire>>(operation, reply);
        PterodactylEggWire? attributes = wire is not null && wire.Object == EggObject ? wire.Attributes : null;
        // The variables arrive only when the call asked for that relationship, so an egg fetched
        // without it is treated as malformed.
        IReadOnlyList<PterodactylObjectWire<PterodactylEggVariableWire>>? variables = attributes?.Relationships?.Variables?.Data;
        if (attributes is null || variables is null)
        {
            throw Malformed(operation, reply);
        }

        var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (PterodactylObjectWire<PterodactylEggVariableWire> entry in variables)
        {
            string? name = entry.Attributes?.EnvVariable;
            // Names the input rules refuse are dropped. When a name repeats, the later entry
            // overwrites the earlier, and a null default becomes an empty string.
            if (name is not null && Domain.PterodactylInputRules.IsVariableName(name))
            {
                defaults[name] = entry.Attributes!.DefaultValue ?? string.Empty;
            }
        }

        // A missing image or startup command becomes an empty string rather than a failure.
        return new Domain.PterodactylEgg(attributes.DockerImage ?? string.Empty, attributes.Startup ?? string.Empty,
            defaults);
    }

    /// <summary>Reads the fields the panel refused when validating a call.</summary>
    public static Domain.PterodactylRejection Rejection(string operation, PterodactylReply reply)
    {
        PterodactylErrorsWire? wire = Parse<PterodactylErrorsWire>(operation, reply);
        // Only validation entries that name a source field count. Repeats are removed, keeping
        // first-seen order, and the list may be empty when no entry qualifies.
        return wire?.Errors is null
            ? throw Malformed(operation, reply)
            : new Domain.PterodactylRejection(wire.Errors.Where(e => e.Code == ValidationCode && !string.IsNullOrEmpty(e.Meta?.SourceField)).Select(e => e.Meta?.SourceField ?? string.Empty).Distinct(StringComparer.Ordinal).ToList());
    }

    private static Domain.PterodactylServer ToServer(string operation, PterodactylReply reply,
        PterodactylObjectWire<PterodactylServerWire>? wire)
    {
        PterodactylServerWire? attributes = wire is not null && wire.Object == ServerObject ? wire.Attributes : null;
        // The id, allocation and egg are required. The external id and status may be absent.
        if (attributes is not { Id: not null, Allocation: not null, Egg: not null })
        {
            throw Malformed(operation, reply);
        }

        return new Domain.PterodactylServer(attributes.Id.Value, attributes.ExternalId,
            Domain.PterodactylServerStates.Parse(attributes.Status), attributes.Allocation.Value,
            attributes.Egg.Value);
    }

    private static T? Parse<T>(string operation, PterodactylReply reply) where T : class
    {
        try
        {
            // A body of JSON null deserialises to null, and every caller then reports it as
            // malformed.
            return JsonSerializer.Deserialize<T>(reply.Body);
        }
        catch (JsonException)
        {
            // Parse errors are reported as a malformed answer carrying the reply's status, not as
            // a raw JsonException.
            throw Malformed(operation, reply);
        }
    }

    private static Domain.Exceptions.PterodactylApiException Malformed(string operation, PterodactylReply reply) =>
        new(operation, Domain.Enums.PterodactylFailureKind.MalformedAnswer, reply.Status,
            "the answer is not the panel's JSON");
}
