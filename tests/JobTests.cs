/*
 * Checks each host job end to end: PanelTest's helpers run the provider against the
 * PterodactylPanel program. Create and Act pass options as space-separated key=value text, like
 * the example's flags, and Server and Panel read the panel's state back. Every test expects its
 * first server to be id 1, so each one starts from a panel with no servers.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Tests;

/// <summary>One test a job, each run through the provider against the stand-in panel.</summary>
public sealed class JobTests : PanelTest
{
    [Fact]
    public async Task Create_makes_one_server_from_the_plan_and_the_egg_for_a_new_panel_user()
    {
        var created = await Create(7, "large", "c1", "new@example.com");

        // The provisioning reference is the panel's server id, and the external id is built from
        // the service id: service 7 gives hostpanel-service-7.
        Assert.Equal(PanelCreateResult.Created("1"), created);
        var server = await Server(1);
        Assert.Equal("hostpanel-service-7", (string?)server["external_id"]);
        Assert.Equal(4096, (int)server["limits"]!["memory"]!);
        Assert.Equal("ghcr.io/pterodactyl/yolks:java_21", (string?)server["container"]!["image"]);
        Assert.Equal("server.jar", (string?)server["container"]!["environment"]!["SERVER_JARFILE"]);
        Assert.Equal("1.21.4", (string?)server["container"]!["environment"]!["MINECRAFT_VERSION"]);
        // The owner is the user whose external id is built from client c1.
        Assert.Equal((int)(await Panel("users/external/hostpanel-client-c1"))["attributes"]!["id"]!, (int)server["user"]!);
        // A retry after a lost answer gets the same server, not a second one.
        Assert.Equal(created, await Create(7, "large", "c1", "new@example.com"));
        // The retry must have found the server by its external id rather than posting again, so
        // the panel still holds exactly one.
        Assert.Equal(1, (int)(await Panel("servers"))["meta"]!["pagination"]!["total"]!);
    }

    [Fact]
    public async Task Suspend_suspends_the_server_once()
    {
        await Create(7, "small", "c1", "new@example.com");

        Assert.Equal(PanelActionResult.Done(), await Act("suspend", "service=7 ref=1"));
        Assert.Equal("suspended", (string?)(await Server(1))["status"]);
        // A second suspend finds the server already suspended and reports AlreadyDone instead of
        // failing.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Act("suspend", "service=7 ref=1"));
    }

    [Fact]
    public async Task Unsuspend_releases_a_suspended_server_only()
    {
        await Create(7, "small", "c1", "new@example.com");

        // Unsuspending a running server is AlreadyDone. After a suspend it is Done, and the status
        // returns to null.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Act("unsuspend", "service=7 ref=1"));
        await Act("suspend", "service=7 ref=1");
        Assert.Equal(PanelActionResult.Done(), await Act("unsuspend", "service=7 ref=1"));
        Assert.Null((string?)(await Server(1))["status"]);
    }

    [Fact]
    public async Task Terminate_deletes_the_server_and_succeeds_again_when_it_is_gone()
    {
        await Create(7, "small", "c1", "new@example.com");

        Assert.Equal(PanelActionResult.Done(), await Act("terminate", "service=7 ref=1"));
        Assert.Equal(0, (int)(await Panel("servers"))["meta"]!["pagination"]!["total"]!);
        // Once the server is gone, terminate reports AlreadyDone with or without a reference.
        // Reinstall reports NotFound for the same cases.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Act("terminate", "service=7 ref=1"));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Act("terminate", "service=7"));
    }

    [Fact]
    public async Task Change_package_updates_the_build_on_the_same_egg_and_refuses_what_cannot_fit()
    {
        await Create(7, "small", "c1", "new@example.com");

        // Moving from small to large raises memory to 4096. Every refusal after that must leave
        // this build in place, as the last assertion checks.
        Assert.Equal(PanelActionResult.Done(), await Act("change-package", "service=7 ref=1 package=large"));
        Assert.Equal(4096, (int)(await Server(1))["limits"]!["memory"]!);
        var noCapacity = PanelActionResult.Refused(PanelRefusalReason.NoCapacity);
        Assert.Equal(noCapacity, await Act("change-package", "service=7 ref=1 package=proxy"));
        // The panel refuses limits.memory, a plan field.
        Assert.Equal(noCapacity, await Act("change-package", "service=7 ref=1 package=huge"));
        // A package with no plan is also refused as NoCapacity rather than raised as an error.
        Assert.Equal(noCapacity, await Act("change-package", "service=7 ref=1 package=unknown"));
        Assert.Equal(4096, (int)(await Server(1))["limits"]!["memory"]!);
    }

    [Fact]
    public async Task Reinstall_reinstalls_the_services_server()
    {
        await Create(7, "small", "c1", "new@example.com");

        // The PterodactylPanel program leaves the status untouched on reinstall, so it stays null.
        Assert.Equal(PanelActionResult.Done(), await Act("reinstall", "service=7 ref=1"));
        Assert.Null((string?)(await Server(1))["status"]);
        Assert.Equal(PanelActionResult.NotFound(), await Act("reinstall", "service=7 ref=2"));
        Assert.Equal(PanelActionResult.NotFound(), await Act("reinstall", "service=7"));
    }

    [Fact]
    public async Task Test_connection_counts_the_servers_or_says_what_is_wrong_with_the_key()
    {
        await Create(7, "small", "c1", "new@example.com");

        // Connected reports no version and the server count, which is one after the create.
        Assert.Equal(PanelConnectionTestResult.Connected(null, 1), await Run<PanelConnectionTestResult>("test-connection"));
        // The panel answers 401 to any key but its own. A blank key gives MissingCredentials, and
        // a key without the ptla_ prefix gives InvalidEndpoint.
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed),
            await Run<PanelConnectionTestResult>("test-connection", "key=ptla_rejected"));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.MissingCredentials),
            await Run<PanelConnectionTestResult>("test-connection", "key= "));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidEndpoint),
            await Run<PanelConnectionTestResult>("test-connection", "key=unprefixed"));
    }

    [Fact]
    public async Task Check_account_names_applies_the_panels_username_rules()
    {
        // ab is refused as a username while Ana.Lopez is accepted. With no username both flags are
        // true, and the email flag is true in every case.
        Assert.Equal(new PanelAccountNamesCheck(true, true), await Run<PanelAccountNamesCheck>("check-names", "username=Ana.Lopez"));
        Assert.Equal(new PanelAccountNamesCheck(false, true), await Run<PanelAccountNamesCheck>("check-names", "username=ab"));
        Assert.Equal(new PanelAccountNamesCheck(true, true), await Run<PanelAccountNamesCheck>("check-names"));
    }

    [Fact]
    public async Task Password_sso_usage_and_account_listing_are_not_supported()
    {
        Assert.Equal(PanelActionResult.NotSupported(), await Act("change-password", "service=7 ref=1 password=pw"));
        Assert.False((await Run<PanelSsoResult>("sso", "service=7 ref=1")).IsSupported);
        Assert.False((await Run<PanelUsageResult>("usage", "service=7 ref=1")).IsSupported);
        Assert.False((await Run<PanelAccountListResult>("list-accounts")).IsSupported);
    }
}
