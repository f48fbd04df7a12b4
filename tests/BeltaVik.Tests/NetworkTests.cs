/*
 * Exercises Core's network classes against the stub network: the server's online check, address
 * echo, sharing and withdrawing, the ticket refusal, the reach check under its three choices and
 * the speed check; then router discovery, port mapping over UPnP, NAT-PMP and PCP, cleanup of
 * recorded mappings, STUN, mail, DNS and route tracing. Opens connects to the public IPv4 address
 * from inside, so a working mapping shows as a connection that gets through and a removed one as a
 * refusal. Each instance gets its own temporary folder for Leftovers, deleted in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using BeltaVik.Core.Checks;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Tests;

/// <summary>
/// The jobs that go out on the network, through Core's own classes, against the stand-ins of stubs/:
/// run with <c>stubs/run dotnet test BeltaVik.slnx</c>. The addresses are stubs/run's.
/// </summary>
[Collection(Stubs.Name)]
public class NetworkTests : IDisposable
{
    private const string PublicV4 = "198.51.100.1";   // the router's WAN address: IPv4 leaves masqueraded
    private const string ClientV6 = "2001:db8:a::10"; // IPv6 is routed as it is
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Https = new();
    /// <summary>
    /// The second client has automatic redirects turned off, so a redirect reaches ServerProbe as a
    /// response instead of being followed.
    /// </summary>
    private static readonly ServerProbe Server = new(Https, new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }));

    /// <summary>
    /// A property, not a field: every use reads the machine's network again.
    /// </summary>
    private static LocalSnapshot Local => new SystemPlatform().ReadNetwork();

    /// <summary>
    /// Each call reads the local network and asks the gateway afresh.
    /// </summary>
    private static Task<RouterReport> Inspect() => Gateway.Inspect(new SystemPlatform(), Local.GatewayV4, None);

    /// <summary>Whether a connection to the public address gets through: a mapping reached from inside.</summary>
    private static async Task<bool> Opens(int port)
    {
        using var client = new TcpClient();
        // Any SocketException, such as a refused connection, counts as closed; other exceptions
        // reach the test.
        try { await client.ConnectAsync(IPAddress.Parse(PublicV4), port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Where a test's Leftovers keep their file.</summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "beltavik-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A recursive delete removes mappings.json and anything else Leftovers wrote there.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // ─── The server ──────────────────────────────────────────────────────────

    [StubsFact]
    public async Task Online_ServerAnswersOverHttpsAndPlainHttpUpgrades()
    {
        var report = await Server.Online(None);
        Assert.Equal(OnlineState.Online, report.State);
        // The server reports the same version as this build.
        Assert.Equal(BuildInfo.Version, report.Server?.Version);
    }

    [StubsFact]
    public async Task Echo_GivesTheAddressTheServerSeesPerFamily()
    {
        // false asks over IPv4 and sees the router's masqueraded WAN address; true asks over IPv6
        // and sees the client's own address.
        Assert.Equal(PublicV4, (await Server.Echo(false, None))?.Address);
        Assert.Equal(ClientV6, (await Server.Echo(true, None))?.Address);
    }

    [StubsFact]
    public async Task Share_IsWithdrawnOnlyWithItsToken()
    {
        // A minimal run: one online finding over the current local snapshot.
        var run = new RunReport { StartedAt = DateTimeOffset.UtcNow, Findings = [Verdicts.Online(new OnlineReport { State = OnlineState.Online }, Local)] };
        var shared = await Server.Share(SharePayload.From(run, "BeltaVik", "linux", "en").ToJson(), None);
        Assert.True(shared.IsValid, shared.Refusal?.Reason);
        // The wrong token is refused first, so the right one still finds the share to withdraw.
        Assert.False(await Server.Unshare(shared.Data!.Id, "not-the-token", None));
        Assert.True(await Server.Unshare(shared.Data.Id, shared.Data.Token, None));
    }

    [StubsFact]
    public async Task Knock_OnAnUnknownTicket_IsTheServersRefusal()
    {
        // The refusal arrives as a result carrying its reason and status code, not as an
        // exception.
        var result = await Server.Knock(false, "no-such-ticket", [80], None);
        Assert.Equal(("unknown-ticket", 404), (result.Refusal?.Reason, result.StatusCode));
    }

    [StubsFact]
    public async Task Reach_OpenPorts_MapsTheDoorsAndTheKnocksReachTheAnswerer()
    {
        // The router report comes from a live inspection so Reach can map through the gateway.
        var run = new RunReport { Local = Local, PublicV4 = PublicV4, PublicV6 = ClientV6, Router = await Inspect() };

        var report = await new Reach(Server, new Leftovers(folder)).Run(run, ReachChoice.OpenPorts, None);

        Assert.Equal(3, report.Mappings.Count(m => m.Done && m.Via == MapVia.Upnp));
        // IPv4 probes 80, 443 and the run's listen port in that order, each through its UPnP
        // mapping.
        Assert.Equal(new[] { 80, 443, report.ListenPort }, report.V4!.Ports.Select(p => p.Port));
        Assert.All(report.V4.Ports, p => Assert.Equal(ProbeOutcome.Reached, p.Outcome));
        Assert.Equal(ProbeOutcome.Reached, Assert.Single(report.V6!.Ports).Outcome);
        Assert.True(report.Hairpin);
        // Every mapping was removed from the router (a listener on the same port is no longer reached) and forgotten.
        using var listener = new TcpListener(IPAddress.Any, report.ListenPort);
        listener.Start();
        Assert.False(await Opens(report.ListenPort));
        // Each mapping is forgotten once removed, so the record file is gone.
        Assert.False(File.Exists(Path.Combine(folder, "mappings.json")));
    }

    [StubsFact]
    public async Task Reach_AsIs_FindsTheRoutersDoorsShutAndIpv6Open()
    {
        var run = new RunReport { Local = Local, PublicV4 = PublicV4, PublicV6 = ClientV6, Router = await Inspect() };

        var report = await new Reach(Server, new Leftovers(folder)).Run(run, ReachChoice.AsIs, None);

        Assert.Empty(report.Mappings);
        // With no mappings the router refuses every IPv4 port, while the single IPv6 port is still
        // reached.
        Assert.All(report.V4!.Ports, p => Assert.Equal(ProbeOutcome.Refused, p.Outcome));
        Assert.Equal(ProbeOutcome.Reached, Assert.Single(report.V6!.Ports).Outcome);
    }

    [StubsFact]
    public async Task Reach_Skip_AsksNothing()
    {
        // An empty router report is enough, since nothing is asked.
        var run = new RunReport { Local = Local, PublicV4 = PublicV4, PublicV6 = ClientV6, Router = new RouterReport() };

        var report = await new Reach(Server, new Leftovers(folder)).Run(run, ReachChoice.Skip, None);

        Assert.Equal((null, null, null, null, 0), (report.V4, report.V6, report.V4Refusal, report.V6Refusal, report.ListenPort));
    }

    [StubsFact]
    public async Task Speed_MovesBytesBothWays()
    {
        var report = await SpeedCheck.Run(Https, Local.Active.Kind, None);
        // Both directions must move data; the message prints both figures on failure.
        Assert.True(report.DownMbps > 0 && report.UpMbps > 0, $"down {report.DownMbps}, up {report.UpMbps}");
        Assert.False(report.Limited);
    }

    // ─── The router ──────────────────────────────────────────────────────────

    [StubsFact]
    public async Task Inspect_FindsTheGatewaysThreeDoorsAndItsWanAddress()
    {
        var report = await Inspect();
        Assert.Equal((Answer.Answered, Answer.Answered, Answer.Answered), (report.Upnp, report.NatPmp, report.Pcp));
        // All three protocols answer, and UPnP reports version 2.
        Assert.Equal(2, report.UpnpVersion);
        Assert.NotNull(report.Label);
        Assert.Equal(PublicV4, report.WanAddress);
    }

    [StubsTheory]
    [InlineData(MapVia.Upnp)]
    [InlineData(MapVia.NatPmp)]
    [InlineData(MapVia.Pcp)]
    public async Task Map_OpensThePortUntilRemoved(MapVia via)
    {
        var found = await Inspect();
        // For NAT-PMP and PCP the report keeps only the gateway and that one protocol, so
        // PortMapper has no other way out and the Via assert shows which protocol it used.
        var router = via switch
        {
            MapVia.Upnp => found,
            MapVia.NatPmp => new RouterReport { Gateway = found.Gateway, NatPmp = found.NatPmp },
            _ => new RouterReport { Gateway = found.Gateway, Pcp = found.Pcp },
        };
        // Port 0 lets the system choose a free internal port; 50080 is the external port asked
        // for.
        using var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();

        var attempt = await PortMapper.Map(router, Local.LocalV4, 50080, ((IPEndPoint)listener.LocalEndpoint).Port, None);

        Assert.Equal(via, attempt.Mapping?.Via);
        // Reached from inside while mapped, then refused once removed.
        Assert.True(await Opens(attempt.Mapping!.ExternalPort));
        await PortMapper.Remove(attempt.Mapping, None);
        Assert.False(await Opens(attempt.Mapping.ExternalPort));
    }

    [StubsFact]
    public async Task Leftovers_CleanRemovesARecordedMapping()
    {
        using var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        var attempt = await PortMapper.Map(await Inspect(), Local.LocalV4, 50081, ((IPEndPoint)listener.LocalEndpoint).Port, None);
        // Remember records the mapping in the folder; a fresh Leftovers over the same folder finds
        // it, removes it and counts one.
        new Leftovers(folder).Remember(attempt.Mapping!);
        Assert.True(await Opens(50081));

        Assert.Equal(1, await new Leftovers(folder).Clean(None));
        Assert.False(await Opens(50081));
    }

    // ─── STUN, mail, names, the path ─────────────────────────────────────────

    [StubsFact]
    public async Task Stun_Compare_BothServersSeeOneMapping()
    {
        // Both servers must see the same public address and port, which the comparison rates as
        // Easy.
        var report = await Stun.Compare((Endpoints.SecondStunHost, Endpoints.SecondStunPort), (Endpoints.StunHost, Endpoints.StunPort), Local, None);
        Assert.StartsWith(PublicV4 + ":", report.FirstMapped);
        Assert.Equal(report.FirstMapped, report.SecondMapped);
        Assert.Equal(NatBehaviour.Easy, report.Behaviour);
    }

    [StubsFact]
    public async Task Stun_Ports_TheNatKeepsTheLocalPorts()
    {
        // Sixteen local ports are mapped, and Kept means the NAT left them unchanged.
        var report = await Stun.Ports((Endpoints.StunHost, Endpoints.StunPort), 16, None);
        Assert.Equal(PublicV4, report.Address);
        Assert.Equal(16, report.Mapped.Count);
        Assert.Equal(PortPattern.Kept, report.Pattern);
    }

    [StubsFact]
    public async Task Mail_Port25GreetsAndEveryListIsAsked()
    {
        var report = await MailChecks.Run(PublicV4, None);
        // Port 25 answers with a greeting whose banner is recognised, and six block lists are
        // consulted.
        Assert.Equal((PortState.Open, "Gmail"), (report.Port25, report.Banner));
        Assert.Equal(6, report.Listings.Count);
    }

    [StubsFact]
    public async Task Dns_KnownNamesResolveAndOthersDoNot()
    {
        var report = await DnsChecks.Run(Local, None);
        // Signed answers validate, no hijacking shows, IPv6 names resolve, and the only resolver
        // is the router.
        Assert.Equal((true, false, true), (report.Validates, report.Hijacks, report.Ipv6Names));
        Assert.Equal(new[] { "192.0.2.1" }, report.Resolvers);
    }

    [StubsFact]
    public async Task Route_TraceGoesThroughTheRouterToTheServer()
    {
        var hops = await Route.Trace((await ServerProbe.ResolveV4(None))!, None);
        // Two hops, the router and then the server, the last one marked as the destination.
        Assert.Equal(new[] { "192.0.2.1", "203.0.113.10" }, hops.Select(h => h.Address));
        Assert.True(hops[^1].IsDestination);
    }
}
