/*
 * Covers the rules under the jobs: where a plan comes from, which plans and option sets
 * PterodactylPlans accepts, how references and endpoints are validated, how the owner is chosen,
 * and how faulty answers are raised or refused. Most tests use the PterodactylPanel program
 * through PanelTest's helpers. CannedPanel replaces it where an answer must be one that program
 * never gives, or where no request may be sent.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public sealed class RuleTests : PanelTest
{
    /// <summary>
    /// A complete plan given as product options: nest 1, egg 2 and location 1 with memory, disk and
    /// cpu, plus one environment variable under an env. key.
    /// </summary>
    private static readonly Dictionary<string, string> OptionPlan = new()
    {
        ["nest"] = "1", ["egg"] = "2", ["location"] = "1", ["memory"] = "512", ["disk"] = "1024", ["cpu"] = "50",
        ["env.SERVER_JARFILE"] = "velocity.jar",
    };

    [Fact]
    public async Task The_plan_comes_from_the_product_options_else_the_servers_setting_else_the_global_one()
    {
        // The option plan takes precedence over the package's plan, as egg 2 and velocity.jar
        // show.
        Assert.Equal(PanelCreateResult.Created("1"), await Create(1, "small", "c1", "a1@example.com", productOptions: OptionPlan));
        Assert.Equal(2, (int)(await Server(1))["egg"]!);
        Assert.Equal("velocity.jar", (string?)(await Server(1))["container"]!["environment"]!["SERVER_JARFILE"]);
        var noCapacity = PanelCreateResult.Refused(PanelRefusalReason.NoCapacity);
        // Options that describe a plan badly are not replaced by the settings' plan.
        Assert.Equal(noCapacity, await Create(2, "small", "c1", "a1@example.com", productOptions: new() { ["memory"] = "lots" }));
        // A dockerImage one character over MaxTextLength spoils the option plan in the same way as
        // memory=lots.
        Assert.Equal(noCapacity, await Create(2, "small", "c1", "a1@example.com",
            productOptions: new(OptionPlan) { ["dockerImage"] = new string('a', PterodactylPlans.MaxTextLength + 1) }));
        // A server with a setting of its own never falls back to the global one.
        Assert.Equal(noCapacity, await Create(2, "starter", "c1", "a1@example.com"));
        // Without the server's package_plans setting, the global catalogue supplies starter with
        // 768 of memory. The new server is id 2 because server 1 still exists.
        var globalOnly = Settings(new() { ["Server:Settings:package_plans"] = null });
        Assert.Equal(PanelCreateResult.Created("2"), await Create(2, "starter", "c1", "a1@example.com", settings: globalOnly));
        Assert.Equal(768, (int)(await Server(2))["limits"]!["memory"]!);
    }

    /// <summary>
    /// Each bad plan breaks one rule: a key repeated in another case, a missing nest, fractional
    /// memory, the unknown key io, backups above int.MaxValue (2147483647), a blank startup, or an
    /// environment name with a hyphen.
    /// </summary>
    [Theory]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1, "Memory": 1}""")]
    [InlineData("""{"egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1}""")]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1.5, "disk": 1, "cpu": 1}""")]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1, "io": 5}""")]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1, "backups": 3000000000}""")]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1, "startup": " "}""")]
    [InlineData("""{"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1, "environment": {"BAD-NAME": "x"}}""")]
    public void A_plan_that_cannot_be_trusted_is_left_out_of_the_catalogue(string plan)
    {
        var plans = PterodactylPlans.Parse($$$"""{"bad": {{{plan}}}, "good": {"nest": 1, "egg": 1, "location": 1, "memory": 1, "disk": 1, "cpu": 1}}""");

        // A bad entry removes only itself: the catalogue stays readable and the good plan is still
        // found.
        Assert.True(plans.IsReadable);
        Assert.Null(plans.Find("bad"));
        Assert.NotNull(plans.Find("good"));
    }

    [Fact]
    public void An_unreadable_catalogue_or_option_plan_gives_no_plan()
    {
        // Broken JSON and a JSON array are both unreadable catalogues. An option set with a
        // negative swap or an unknown key such as colour yields no plan.
        Assert.False(PterodactylPlans.Parse("{").IsReadable);
        Assert.False(PterodactylPlans.Parse("[]").IsReadable);
        Assert.NotNull(PterodactylPlans.FromProductOptions(OptionPlan));
        Assert.Null(PterodactylPlans.FromProductOptions(new Dictionary<string, string>(OptionPlan) { ["swap"] = "-1" }));
        Assert.Null(PterodactylPlans.FromProductOptions(new Dictionary<string, string>(OptionPlan) { ["colour"] = "red" }));
    }

    /// <summary>
    /// 0042 gives 42, since leading zeros are allowed. 0 and -1 are not positive, 4294967295 has
    /// ten digits but exceeds int.MaxValue, and 12345678901 has eleven digits.
    /// </summary>
    [Theory]
    [InlineData("0042", 42)]
    [InlineData("0", null)]
    [InlineData("-1", null)]
    [InlineData("4294967295", null)]
    [InlineData("12345678901", null)]
    public void A_server_reference_is_a_positive_id_of_at_most_ten_digits(string reference, int? id) =>
        Assert.Equal(id, PterodactylServerRef.TryParse(reference));

    [Theory]
    [InlineData("username=ab password=pw email=a@example.com")]
    [InlineData("username=analopez password= email=a@example.com")]
    [InlineData("username=analopez password=pw email=Ana<a@example.com>")]
    [InlineData("username=analopez password=pw")]
    public async Task Create_refuses_input_the_panel_could_never_take_before_any_request(string input)
    {
        // Any request throws, so each case passes only if the input is refused first: a
        // two-character username, an empty password, an email with a display name, or no email.
        var noPanel = new CannedPanel(_ => throw new InvalidOperationException("No request may be sent."));

        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.ApiError),
            await Run<PanelCreateResult>("create", "service=1 package=small client=c1 " + input, transport: noPanel));
    }

    /// <summary>
    /// Only the first row is usable. The others lack SSL, lack the ptla_ prefix, have a space in
    /// the key, or have a space in the host name.
    /// </summary>
    [Theory]
    [InlineData("localhost", true, "ptla_key", true)]
    [InlineData("localhost", false, "ptla_key", false)]
    [InlineData("localhost", true, "key", false)]
    [InlineData("localhost", true, "ptla_ key", false)]
    [InlineData("local host", true, "ptla_key", false)]
    public void An_endpoint_needs_https_an_application_key_and_a_usable_address(string host, bool ssl, string key,
        bool usable) =>
        Assert.Equal(usable, PterodactylEndpoint.TryCreate(
            new PanelServerConnection { HostName = host, UseSsl = ssl, ApiToken = key }) != null);

    [Fact]
    public async Task The_owner_is_found_by_the_clients_external_id_then_by_email_and_is_never_ambiguous_or_an_administrator()
    {
        // Client c1's email matches existing panel user 2, who becomes the owner.
        await Create(1, "small", "c1", "ana@example.com");
        Assert.Equal(2, (int)(await Server(1))["user"]!);
        // Client c9's user is created by the first create and found again by external id on the
        // second, even though the email changed.
        await Create(2, "small", "c9", "first@example.com", "firstuser");
        await Create(3, "small", "c9", "changed@example.com", "otheruser");
        Assert.Equal((int)(await Server(2))["user"]!, (int)(await Server(3))["user"]!);
        var conflict = PanelCreateResult.Refused(PanelRefusalReason.Conflict);
        Assert.Equal(conflict, await Create(4, "small", "c4", "shared@example.com"));
        Assert.Equal(conflict, await Create(4, "small", "c4", "admin@example.com"));
    }

    [Fact]
    public async Task A_server_of_another_service_is_left_alone()
    {
        await Create(7, "small", "c1", "new@example.com");

        // Server 1 carries service 7's external id, so every job for service 8 naming ref 1 is a
        // Conflict and changes nothing. Memory stays at the small plan's 1024.
        foreach (var job in new[] { "suspend", "unsuspend", "terminate", "reinstall", "change-package" })
        {
            Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Conflict), await Act(job, "service=8 ref=1 package=large"));
        }

        Assert.Equal(1024, (int)(await Server(1))["limits"]!["memory"]!);
    }

    [Fact]
    public async Task A_faulty_answer_is_raised_or_refused_by_what_it_means()
    {
        // A 502 is raised as UnexpectedStatus and a 200 with a non-JSON body as MalformedAnswer.
        // Test-connection instead reports a 403 as AuthenticationFailed.
        var failure = await Assert.ThrowsAsync<PterodactylApiException>(() =>
            Run<PanelActionResult>("suspend", "service=7 ref=1", transport: new CannedPanel(_ => (502, ""))));
        Assert.Equal(PterodactylFailureKind.UnexpectedStatus, failure.Kind);
        failure = await Assert.ThrowsAsync<PterodactylApiException>(() =>
            Run<PanelActionResult>("suspend", "service=7 ref=1", transport: new CannedPanel(_ => (200, "<html>"))));
        Assert.Equal(PterodactylFailureKind.MalformedAnswer, failure.Kind);
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed),
            await Run<PanelConnectionTestResult>("test-connection", transport: new CannedPanel(_ => (403, "{}"))));
        // A rejection of a field outside the plan is an API error, not a lack of capacity.
        var panel = new CannedPanel(request => request.Method == HttpMethod.Patch
            ? (422, """{"errors": [{"code": "ValidationException", "meta": {"source_field": "allocation"}}]}""")
            : (200, """{"object": "server", "attributes": {"id": 1, "external_id": "hostpanel-service-7", "allocation": 3, "egg": 1}}"""));
        // The GET answer gives service 7's server with allocation 3, so the job goes on to the
        // PATCH, whose 422 names allocation.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ApiError),
            await Run<PanelActionResult>("change-package", "service=7 ref=1 package=large", transport: panel));
    }

    /// <summary>A panel that answers as the test says, for faults the stand-in panel never makes.</summary>
    private sealed class CannedPanel(Func<HttpRequestMessage, (int Status, string Body)> answer)
        : HttpMessageHandler, IPanelTransport
    {
        /// <summary>
        /// One handler serves every client. With disposeHandler false, it stays usable after a job
        /// disposes its client.
        /// </summary>
        public HttpClient CreateClient(PanelServerConnection server) => new(this, disposeHandler: false);

        /// <summary>
        /// Answers each request from the test's function without touching the network.
        /// RequestMessage ties each response to its request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status)
            {
                Content = new StringContent(body),
                RequestMessage = request,
            });
        }
    }
}
