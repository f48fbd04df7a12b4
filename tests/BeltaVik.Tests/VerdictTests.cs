/*
 * Covers each Verdicts method, which maps one check's report to a Finding: an Outcome, a summary
 * key, optional Args, and labelled Facts carrying a Key, Text, Args or Date. Inputs are built as
 * the checks would build them. Link makes a one-interface snapshot, and Get finds a fact by label,
 * giving null when the verdict left it out. Most tests are tables that vary one input against the
 * expected outcome and summary. A few run real pieces on the way: HistoryStore in a TempFolder,
 * Stun.Classify, MailChecks.LooksDynamic and DeviceCheck.Read over TestPlatform.
 */
using System.Net;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Tests;

/// <summary>Each check's verdict over the report CheckRunner (or, for Reach, the view model) hands it.</summary>
public class VerdictTests
{
    /// <summary>
    /// The snapshot has one interface, eth0, at 1000 Mbps, whose gateway and only resolver are
    /// 192.168.1.1. Tests pick its kind and addresses, and some replace Dns or insert interfaces.
    /// </summary>
    internal static LocalSnapshot Link(LinkKind kind, params string[] addresses) => new()
    {
        Interfaces = [new LocalInterface { Name = "eth0", Kind = kind, SpeedMbps = 1000, Addresses = [.. addresses], Gateways = ["192.168.1.1"] }],
        Dns = ["192.168.1.1"],
    };

    /// <summary>
    /// Only the first fact with the label is returned, and null lets a test assert that a fact is
    /// absent.
    /// </summary>
    internal static Fact? Get(Finding f, string label) => f.Facts.FirstOrDefault(x => x.Label == label);

    [Theory]
    [InlineData(OnlineState.Online, true, Outcome.Good, "OnlineGood")]
    [InlineData(OnlineState.Rewritten, true, Outcome.Caution, "OnlineRewritten")]
    [InlineData(OnlineState.Captive, true, Outcome.Caution, "OnlineCaptive")]
    [InlineData(OnlineState.NoNames, true, Outcome.Bad, "OnlineNoNames")]
    [InlineData(OnlineState.NoNames, false, Outcome.Bad, "OnlineNoNetwork")]
    [InlineData(OnlineState.Offline, true, Outcome.Bad, "OnlineOffline")]
    [InlineData(OnlineState.Offline, false, Outcome.Bad, "OnlineNoNetwork")]
    public void Online(OnlineState state, bool link, Outcome outcome, string summary)
    {
        // The redirect target is shown only for the Caution states. Without a link, NoNames and
        // Offline both become OnlineNoNetwork.
        var f = Verdicts.Online(new OnlineReport { State = state, Portal = "portal.example" },
            link ? Link(LinkKind.Wifi, "192.168.1.20") : new LocalSnapshot());
        Assert.Equal((CheckId.Online, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal(outcome == Outcome.Caution ? "portal.example" : null, Get(f, "FactRedirectedTo")?.Text);
    }

    [Fact]
    public void Connection_DescribesTheActiveLink()
    {
        var local = Link(LinkKind.Wifi, "192.168.1.20", "fe80::1");
        // The inserted interface comes first but has no gateway, and eth0 is still the one
        // described, so the adapter is not simply the first in the list. The summary follows
        // eth0's Wifi kind.
        local.Interfaces.Insert(0, new LocalInterface { Name = "docker0", Kind = LinkKind.Cable, Addresses = ["172.17.0.1"] });
        local.Dns = ["192.0.2.53", "198.51.100.53", "203.0.113.53", "192.0.2.54"];
        var f = Verdicts.Connection(local, null, new KnowledgeBase(new TestPlatform()));
        Assert.Equal((Outcome.Info, "ConnectionWifi"), (f.Outcome, f.Summary));
        Assert.Equal("eth0", Get(f, "FactAdapter")!.Text);
        Assert.Equal(["1000"], Get(f, "FactLinkSpeed")!.Args);
        Assert.Equal("192.168.1.20", Get(f, "FactLocalAddress")!.Text);
        Assert.Equal("192.168.1.1", Get(f, "FactGateway")!.Text);
        // Four resolvers are set, but the fact joins only the first three with comma and space.
        Assert.Equal("192.0.2.53, 198.51.100.53, 203.0.113.53", Get(f, "FactDns")!.Text);
        Assert.Null(Get(f, "FactOperator"));

        // An empty snapshot is Bad and carries no facts at all.
        var none = Verdicts.Connection(new LocalSnapshot(), null, new KnowledgeBase(new TestPlatform()));
        Assert.Equal((Outcome.Bad, "ConnectionNone", 0), (none.Outcome, none.Summary, none.Facts.Count));
    }

    [Theory]
    [InlineData(" Test Net ", "00101", "Test Net (001 01)")]
    [InlineData("Test Net", "001", "Test Net")]
    public void Connection_Mobile_NamesTheOperator(string op, string code, string shown)
    {
        // The operator name is trimmed. The five-digit code is shown split after three digits,
        // "001 01", while a three-digit code shows the name alone. Roaming false gives the ValueNo
        // key.
        var cellular = new CellularReport { Operator = op, NetworkCode = code, Radio = "LTE", Roaming = false };
        var f = Verdicts.Connection(Link(LinkKind.Mobile, "100.64.3.4"), cellular, new KnowledgeBase(new TestPlatform()));
        Assert.Equal("ConnectionMobile", f.Summary);
        Assert.Equal(shown, Get(f, "FactOperator")!.Text);
        Assert.Equal("LTE", Get(f, "FactRadio")!.Text);
        Assert.Equal("ValueNo", Get(f, "FactRoaming")!.Key);
    }

    [Theory]
    [InlineData("192.0.2.10", "2001:db8::10", Outcome.Good, "AddressesBoth")]
    [InlineData("192.0.2.10", null, Outcome.Caution, "AddressesV4Only")]
    [InlineData(null, "2001:db8::10", Outcome.Caution, "AddressesV6Only")]
    [InlineData(null, null, Outcome.Unknown, "AddressesNone")]
    public void Addresses(string? v4, string? v6, Outcome outcome, string summary)
    {
        // The snapshot holds 2001:db8::10, so every row with a public IPv6 says it sits on this
        // device. Both families are Good, one alone is Caution, and none is Unknown.
        var f = Verdicts.Addresses(v4, v6, Link(LinkKind.Cable, "192.168.1.20", "2001:db8::10"), null);
        Assert.Equal((CheckId.Addresses, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal(v4, Get(f, "FactPublicV4")?.Text);
        Assert.Equal(v6, Get(f, "FactPublicV6")?.Text);
        Assert.Equal(v6 is null ? null : "ValueOnThisDevice", Get(f, "FactWhoHasIpv6")?.Key);
    }

    [Theory]
    [InlineData("192.0.2.10", null, "ValueOnThisDevice")]
    [InlineData("192.168.1.20", "192.0.2.10", "ValueSharedAtHome")]
    [InlineData("192.168.1.20", "100.64.7.8", "ValueSharedProvider")]
    public void Addresses_SayWhoHoldsTheV4(string local, string? wan, string holder)
    {
        var router = new RouterReport { Gateway = "192.168.1.1", WanAddress = wan };
        var f = Verdicts.Addresses("192.0.2.10", "2001:db8::99", Link(LinkKind.Cable, local), router);
        Assert.Equal(holder, Get(f, "FactWhoHasIt")!.Key);
        Assert.Equal("ValueIpv6NotThisDevice", Get(f, "FactWhoHasIpv6")!.Key);
    }

    [Fact]
    public void Provider_WithoutAnyPublicAddress_IsUnknown()
    {
        // With no public address of either family there is nothing to look a provider up by.
        var f = Verdicts.Provider(new KnowledgeBase(new TestPlatform()), null, null, null, null, false, false);
        Assert.Equal((CheckId.Provider, Outcome.Unknown, "ProviderNoAddress"), (f.Id, f.Outcome, f.Summary));
    }

    [Theory]
    [InlineData(Answer.Answered, Answer.Silent, Outcome.Good, "RouterOpens", "ValueAnswered", "2")]
    [InlineData(Answer.Refused, Answer.Refused, Outcome.Caution, "RouterRefuses", "ValueRefused", "718")]
    [InlineData(Answer.Silent, Answer.Silent, Outcome.Caution, "RouterSilent", "ValueSilent", "2")]
    public void Router(Answer upnp, Answer pcp, Outcome outcome, string summary, string upnpKey, string upnpArg)
    {
        // The UPnP fact's single arg is UpnpVersion unless UPnP refused, when it is UpnpError
        // instead. UPnP answering is Good even with PCP silent, and refusal on both is Caution.
        var router = new RouterReport { Gateway = "192.168.1.1", Make = "Acme", Model = "ACME Box 7", Upnp = upnp, UpnpVersion = 2,
            UpnpError = 718, Pcp = pcp, PcpResult = 2, WanAddress = "192.0.2.10" };
        var f = Verdicts.Router(router, Link(LinkKind.Cable, "192.168.1.20"));
        Assert.Equal((CheckId.Router, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal("ACME Box 7", Get(f, "FactRouter")!.Text);
        Assert.Equal((upnpKey, upnpArg), (Get(f, "FactUpnp")!.Key, Get(f, "FactUpnp")!.Args.Single()));
        Assert.Equal(pcp == Answer.Refused ? "ValueRefused" : "ValueSilent", Get(f, "FactPcp")!.Key);
        Assert.Equal("192.0.2.10", Get(f, "FactRouterWan")!.Text);
    }

    [Theory]
    [InlineData(LinkKind.Cable, "RouterNone")]
    [InlineData(LinkKind.Mobile, "RouterMobile")]
    public void Router_WithoutGateway_IsInfo(LinkKind kind, string summary)
    {
        // Without a gateway there is no router to judge. Cable with no report says none, and a
        // mobile link with an empty report says mobile, both as Info.
        var f = Verdicts.Router(kind == LinkKind.Mobile ? new RouterReport() : null, Link(kind, "192.168.1.20"));
        Assert.Equal((Outcome.Info, summary), (f.Outcome, f.Summary));
    }

    [Theory]
    [InlineData(LinkKind.Cable, "192.0.2.10", null, "192.0.2.10", NatKind.Direct, Outcome.Good, "NatDirect")]
    [InlineData(LinkKind.Cable, "192.168.1.20", "192.0.2.10", "192.0.2.10", NatKind.HomeRouter, Outcome.Good, "NatHomeRouter")]
    [InlineData(LinkKind.Cable, "192.168.1.20", "10.0.0.2", "192.0.2.10", NatKind.DoubleNat, Outcome.Caution, "NatDouble")]
    [InlineData(LinkKind.Cable, "192.168.1.20", "100.64.7.8", "192.0.2.10", NatKind.Shared, Outcome.Bad, "NatShared")]
    [InlineData(LinkKind.Cable, "100.64.3.4", null, "192.0.2.10", NatKind.Shared, Outcome.Bad, "NatShared")]
    [InlineData(LinkKind.Mobile, "192.168.43.2", null, "192.0.2.10", NatKind.Shared, Outcome.Bad, "NatShared")]
    [InlineData(LinkKind.Cable, "192.168.1.20", null, "192.0.2.10", NatKind.Unknown, Outcome.Unknown, "NatUnknown")]
    [InlineData(LinkKind.Cable, "192.168.1.20", "192.0.2.10", null, NatKind.NoIpv4, Outcome.Info, "NatNoIpv4")]
    public void Nat(LinkKind link, string local, string? wan, string? v4, NatKind kind, Outcome outcome, string summary)
    {
        // A router that answered but gave no WAN address still has a gateway; a tethered phone has none.
        var router = link == LinkKind.Mobile ? new RouterReport() : new RouterReport { Gateway = "192.168.1.1", WanAddress = wan };
        var (f, k) = Verdicts.Nat(Link(link, local), router, v4, null, []);
        Assert.Equal((kind, CheckId.Nat, outcome, summary), (k, f.Id, f.Outcome, f.Summary));
        Assert.Equal(v4, Get(f, "FactPublicV4")?.Text);
    }

    [Fact]
    public void Nat_SharedWithIpv6OnTheDevice_IsCaution()
    {
        var router = new RouterReport { Gateway = "192.168.1.1", WanAddress = "100.64.7.8" };
        // Same shared WAN as the Bad row above, but with the public IPv6 on the device the outcome
        // drops to Caution and the facts point to IPv6 as the way out.
        var (f, kind) = Verdicts.Nat(Link(LinkKind.Cable, "192.168.1.20", "2001:db8::10"), router, "192.0.2.10", "2001:db8::10", []);
        Assert.Equal((NatKind.Shared, Outcome.Caution, "NatShared"), (kind, f.Outcome, f.Summary));
        Assert.Equal("ValueIpv6Direct", Get(f, "FactIpv6")!.Key);
        Assert.Equal("ValueIpv6Way", Get(f, "FactWayOut")!.Key);
    }

    [Fact]
    public void Nat_Unknown_ShowsTheRouteAndHintsAtASharedHop()
    {
        List<Hop> hops =
        [
            new() { Distance = 1, Address = "192.168.1.1", Kind = AddressKind.Private },
            new() { Distance = 2, Kind = AddressKind.Unspecified },
            new() { Distance = 3, Address = "100.64.0.1", Kind = AddressKind.Shared },
        ];
        // The route joins hop addresses with arrows, shows "*" for a hop without one and ends with
        // "…". A hop in the shared range adds the shared-hop hint while the kind stays Unknown.
        var (f, kind) = Verdicts.Nat(Link(LinkKind.Cable, "192.168.1.20"), new RouterReport { Gateway = "192.168.1.1" }, "192.0.2.10", null, hops);
        Assert.Equal(NatKind.Unknown, kind);
        Assert.Equal("192.168.1.1 → * → 100.64.0.1 → …", Get(f, "FactRoute")!.Text);
        Assert.Equal("HintSharedHop", Get(f, "FactHint")!.Key);
    }

    [Theory]
    [InlineData(NatBehaviour.None, false, Outcome.Good, "BehaviourNone")]
    [InlineData(NatBehaviour.Easy, false, Outcome.Good, "BehaviourEasy")]
    [InlineData(NatBehaviour.Hard, false, Outcome.Caution, "BehaviourHard")]
    [InlineData(NatBehaviour.Unknown, false, Outcome.Unknown, "BehaviourUnknown")]
    [InlineData(NatBehaviour.Easy, true, Outcome.Unknown, "ReachOwnNetwork")]
    public void Behaviour(NatBehaviour behaviour, bool own, Outcome outcome, string summary)
    {
        // Only a first server is given, so no second-server fact appears. An Easy NAT still reads
        // Unknown with the own-network flag set.
        var stun = new StunReport { Behaviour = behaviour, LocalPort = 50000, FirstServer = "stun.example:3478", FirstMapped = "192.0.2.10:50000" };
        var f = Verdicts.Behaviour(stun, NatKind.HomeRouter, own);
        Assert.Equal((CheckId.Behaviour, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal("stun.example:3478 → 192.0.2.10:50000", Get(f, "FactStunFirst")!.Text);
        Assert.Null(Get(f, "FactStunSecond"));
        Assert.Equal("50000", Get(f, "FactLocalPort")!.Text);
    }

    [Theory]
    [InlineData(false, 0, 0, "ValueMeasuring", Outcome.Good)]
    [InlineData(true, 30, 120, "ValueBetweenSeconds", Outcome.Good)]
    [InlineData(true, 120, 0, "ValueAtLeastSeconds", Outcome.Good)]
    [InlineData(true, 0, 30, "ValueUnderSeconds", Outcome.Caution)]
    public void Behaviour_PortsFromHistory_CountSharersAndLifetime(bool done, int kept, int lost, string life, Outcome outcome)
    {
        using var folder = new TempFolder();
        var history = new HistoryStore(folder.Path);
        history.Append(new HistoryEntry { Network = "64500/192.168.1.1", PublicV4 = "192.0.2.10", PortLow = 1024, PortHigh = 2047 });
        // As CheckRunner does: the ports seen now, widened by what history saw for this address.
        var ports = new PortReport { Locals = [.. Enumerable.Range(40000, 8)], Mapped = [.. Enumerable.Range(1100, 8)],
            LifetimeDone = done, KeptAtLeast = kept, LostBefore = lost };
        // The stored entry gives 1024 to 2047, and Classify uses that range to widen the eight
        // ports 1100 to 1107 seen now.
        var (low, high) = history.PortRange("192.0.2.10");
        Stun.Classify(ports, low, high);
        var f = Verdicts.Behaviour(new StunReport { Behaviour = NatBehaviour.Easy, Ports = ports }, NatKind.Shared, false);

        // Here the mapping lifetime alone decides the outcome. Still measuring, kept 30 but lost
        // by 120, and kept 120 are Good under their own keys; lost within 30 seconds is Caution.
        Assert.Equal(outcome, f.Outcome);
        Assert.Equal("ValuePortsInOrder", Get(f, "FactPortSlice")!.Key);
        Assert.Equal(["1100", "1107"], Get(f, "FactPortSlice")!.Args);
        Assert.Equal(["63"], Get(f, "FactSharers")!.Args); // a block of 1024: 64512 / 1024
        Assert.Equal(life, Get(f, "FactMappingLife")!.Key);
    }

    [Theory]
    [InlineData(new[] { 40000, 40001, 40002, 40003 }, new[] { 40000, 40001, 40002, 40003 }, PortPattern.Kept, 0, 0)]
    [InlineData(new[] { 50000, 50001, 50002, 50003 }, new[] { 1025, 1026, 1030, 1027 }, PortPattern.InOrder, 1024, 8)]
    [InlineData(new[] { 50000, 50001, 50002, 50003 }, new[] { 2048, 3000, 2500, 4000 }, PortPattern.Block, 2048, 2048)]
    [InlineData(new[] { 50000, 50001, 50002, 50003 }, new[] { 1024, 20000, 40000, 60000 }, PortPattern.Scattered, 0, 0)]
    [InlineData(new[] { 50000, 50001, 50002 }, new[] { 1024, 1025, 1026 }, PortPattern.Unknown, 0, 0)]
    public void Stun_Classify(int[] locals, int[] mapped, PortPattern pattern, int blockLow, int blockSize)
    {
        var ports = new PortReport { Locals = [.. locals], Mapped = [.. mapped] };
        // No history range is passed here. Mapped ports equal to the locals are kept; 1025 to 1030
        // over four probes is an in-order block of 8 from 1024; 2048 to 4000 is a block of 2048
        // from 2048; wide spread is scattered; three samples give Unknown. Low and High are then
        // the mapped minimum and maximum.
        Stun.Classify(ports);
        Assert.Equal((pattern, blockLow, blockSize), (ports.Pattern, ports.BlockLow, ports.BlockSize));
        if (pattern != PortPattern.Unknown) Assert.Equal((mapped.Min(), mapped.Max()), (ports.Low, ports.High));
    }

    internal static ViewProbe Probe(params (int Port, ProbeOutcome Outcome)[] ports) =>
        new() { Ports = [.. ports.Select(p => new ViewProbePort { Port = p.Port, Outcome = p.Outcome })] };

    [Theory]
    [InlineData("too-many", 90, "ReachTooMany", "2")]
    [InlineData("too-many", 0, "ReachTooMany", "1")]
    [InlineData("own-network", 0, "ReachOwnNetwork", null)]
    [InlineData("no-listener", 0, "ReachNoListener", null)]
    [InlineData("unreachable", 0, "ReachUnavailable", null)]
    public void Reach_RefusedBeforeAnyProbe_IsUnknown(string refusal, int retry, string summary, string? minutes)
    {
        // A refusal before any probe is Unknown with its own summary. Too-many carries the wait in
        // whole minutes, 90 seconds as 2 and 0 as 1; other refusals carry no args.
        var f = Verdicts.Reach(new ReachReport { Choice = ReachChoice.AsIs, V4Refusal = refusal, RetryAfterSeconds = retry }, new RunReport());
        Assert.Equal((CheckId.Reach, Outcome.Unknown, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal(minutes is null ? [] : new List<string> { minutes }, f.Args);
    }

    [Fact]
    public void Reach_Skipped_IsUnknown()
    {
        // A Skip choice and no report at all give the same summary.
        Assert.Equal("ReachSkipped", Verdicts.Reach(new ReachReport { Choice = ReachChoice.Skip }, new RunReport()).Summary);
        Assert.Equal("ReachSkipped", Verdicts.Reach(null, new RunReport()).Summary);
    }

    [Theory]
    [InlineData(ReachChoice.OpenPorts, true, false, true, Outcome.Good, "ReachV4")]
    [InlineData(ReachChoice.AsIs, true, true, false, Outcome.Good, "ReachBoth")]
    [InlineData(ReachChoice.AsIs, false, true, false, Outcome.Caution, "ReachV6Only")]
    [InlineData(ReachChoice.OpenPorts, false, false, true, Outcome.Bad, "ReachBlockedAfterMapping")]
    [InlineData(ReachChoice.AsIs, false, false, false, Outcome.Bad, "ReachNoMapping")]
    [InlineData(ReachChoice.OpenPorts, false, false, false, Outcome.Caution, "ReachNothingAsIs")]
    public void Reach_Measured(ReachChoice choice, bool v4, bool v6, bool mapped, Outcome outcome, string summary)
    {
        // Each row probes IPv4 on 443 and IPv6 on 50000, with one UPnP attempt that either got 443
        // or failed with an error number. Reached both ways is Good, IPv6 alone Caution, and a
        // mapping that did not open IPv4 is Bad. With no mapping, AsIs unreached is Bad but
        // OpenPorts unreached is Caution.
        var report = new ReachReport
        {
            Choice = choice,
            V4 = Probe((443, v4 ? ProbeOutcome.Reached : ProbeOutcome.TimedOut)),
            V6 = Probe((50000, v6 ? ProbeOutcome.Reached : ProbeOutcome.Refused)),
            Mappings = [new MappingAttempt { ExternalPort = 443, Via = MapVia.Upnp, Mapping = mapped ? new Mapping { ExternalPort = 443 } : null, Error = mapped ? 0 : 718 }],
        };
        var f = Verdicts.Reach(report, new RunReport());
        Assert.Equal((CheckId.Reach, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal((v4 ? "ProbeReached" : "ProbeTimedOut", "443"), (Get(f, "FactReachV4")!.Key, Get(f, "FactReachV4")!.Args[0]));
        Assert.Equal(v6 ? "ProbeReached" : "ProbeRefused", Get(f, "FactReachV6")!.Key);
        Assert.Equal(mapped ? "ValueMapped" : "ValueNotMapped", Get(f, "FactMapping")!.Key);
        // The mapping args are the external port, the via value's enum name, and the error number,
        // 0 once mapped.
        Assert.Equal(["443", "Upnp", mapped ? "0" : "718"], Get(f, "FactMapping")!.Args);
    }

    [Fact]
    public void Reach_ShowsTheRouteBackAndSomethingAnsweringUnasked()
    {
        var v4 = Probe((80, ProbeOutcome.OpenNotYou));
        // As the server sends them: a hop without a name, a named hop, a silent hop.
        v4.Route = [new ViewHop { Address = "192.0.2.1" }, new ViewHop { Address = "198.51.100.1", Name = "edge.example" }, new ViewHop()];
        var f = Verdicts.Reach(new ReachReport { Choice = ReachChoice.AsIs, V4 = v4, V6Refusal = "own-network", Hairpin = false }, new RunReport());
        Assert.Equal("192.0.2.1 → edge.example → *", Get(f, "FactRouteBack")!.Text);
        // An OpenNotYou outcome on any port gives the something-answers hint.
        Assert.Equal("HintSomethingAnswers", Get(f, "FactHint")!.Key);
        Assert.Equal("RefusalOwnNetwork", Get(f, "FactReachV6")!.Key);
        Assert.Equal("ValueHairpinNo", Get(f, "FactHairpin")!.Key);
    }

    [Theory]
    [InlineData(PortState.Blocked, false, "mail.example.net", Outcome.Bad, "MailBlocked")]
    [InlineData(PortState.Open, true, "mail.example.net", Outcome.Bad, "MailListed")]
    [InlineData(PortState.Open, false, null, Outcome.Caution, "MailNoName")]
    [InlineData(PortState.Open, false, "192-0-2-10.dsl.example.net", Outcome.Caution, "MailDynamicName")]
    [InlineData(PortState.Open, false, "mail.example.net", Outcome.Good, "MailClean")]
    [InlineData(PortState.Unknown, false, "mail.example.net", Outcome.Unknown, "MailUnknown")]
    public void Mail(PortState port25, bool listed, string? reverse, Outcome outcome, string summary)
    {
        // As MailChecks fills it.
        var mail = new MailReport
        {
            Port25 = port25, Banner = port25 == PortState.Open ? "Gmail" : null, ReverseName = reverse, ReverseConfirmed = true,
            ReverseLooksDynamic = reverse is not null && MailChecks.LooksDynamic(reverse, IPAddress.Parse("192.0.2.10")),
            Listings = [new Listing { List = "Spamhaus ZEN", State = listed ? ListingState.Listed : ListingState.Clean }, new Listing { List = "SpamCop" }],
        };
        // A blocked port 25 or a listing is Bad. A missing or address-shaped reverse name is
        // Caution. An open port with a plain name and no listing is Good, and an unknown port
        // state is Unknown.
        var f = Verdicts.Mail(mail, true);
        Assert.Equal((CheckId.Mail, outcome, summary), (f.Id, f.Outcome, f.Summary));
        // Args name only the lists that listed the address.
        Assert.Equal(listed ? new List<string> { "Spamhaus ZEN" } : [], f.Args);
        var p25 = Get(f, "FactPort25")!;
        Assert.Equal(port25 switch { PortState.Open => "ValuePort25Open", PortState.Blocked => "ValuePort25Blocked", _ => "ValueCantTell" }, p25.Key);
        // The port 25 fact always carries one arg: the banner, or an empty string when none was
        // read.
        Assert.Equal(mail.Banner ?? "", p25.Args.Single());
        Assert.Equal(reverse is null ? "ValueNoReverse" : null, Get(f, "FactReverseName")!.Key);
        // The second listing keeps its default state and still shows as not listed.
        Assert.Equal(new[] { listed ? "ValueListed" : "ValueNotListed", "ValueNotListed" },
            f.Facts.Where(x => x.Label == "FactList").Select(x => x.Key));
    }

    [Fact]
    public void Mail_WithoutIpv4OrReport_IsUnknown()
    {
        // Without IPv4 the summary says so even when a report exists; with no report at all the
        // finding has no facts.
        var f = Verdicts.Mail(new MailReport(), false);
        Assert.Equal((Outcome.Unknown, "MailNoIpv4"), (f.Outcome, f.Summary));
        f = Verdicts.Mail(null, true);
        Assert.Equal((Outcome.Unknown, "MailUnknown", 0), (f.Outcome, f.Summary, f.Facts.Count));
    }

    [Fact]
    public void Mail_AResidentialListCountsOnlyWhereItListsTheAddress()
    {
        var mail = new MailReport { Port25 = PortState.Open, ReverseName = "mail.example.net", ReverseConfirmed = true,
            Listings = [new Listing { List = "Home list", Residential = true, State = ListingState.Clean }] };
        var f = Verdicts.Mail(mail, true);
        Assert.Equal((Outcome.Good, "MailClean"), (f.Outcome, f.Summary));
        // A residential list that lists the address gives Caution rather than the Bad of an
        // ordinary listing; while it is clean it changes nothing.
        mail.Listings[0].State = ListingState.Listed;
        f = Verdicts.Mail(mail, true);
        Assert.Equal((Outcome.Caution, "MailResidential"), (f.Outcome, f.Summary));
    }

    [Theory]
    [InlineData("mx2.example.net", false)]
    [InlineData("static-192-0-2-10.example.net", false)]
    [InlineData("192-0-2-10.example.net", true)]
    [InlineData("10.2.0.192.example.net", true)]
    [InlineData("host10.pool.example.net", true)]
    [InlineData("www.example.net", false)]
    public void Mail_LooksDynamic(string name, bool dynamic) =>
        Assert.Equal(dynamic, MailChecks.LooksDynamic(name, IPAddress.Parse("192.0.2.10")));

    [Theory]
    [InlineData(null, true, Outcome.Bad, "DnsHijack")]
    [InlineData(true, false, Outcome.Good, "DnsGood")]
    [InlineData(false, false, Outcome.Caution, "DnsNoValidation")]
    [InlineData(false, null, Outcome.Caution, "DnsNoValidation")]
    [InlineData(true, null, Outcome.Unknown, "DnsUnknown")]
    [InlineData(null, null, Outcome.Unknown, "DnsUnknown")]
    public void Dns(bool? validates, bool? hijacks, Outcome outcome, string summary)
    {
        var local = Link(LinkKind.Cable, "192.168.1.20");
        local.Dns = ["192.0.2.53", "198.51.100.53", "203.0.113.53", "192.0.2.54"];
        // As DnsChecks.Run builds it: the resolvers of the snapshot.
        var f = Verdicts.Dns(new DnsReport { Resolvers = local.Dns, Validates = validates, Hijacks = hijacks, Ipv6Names = true });
        Assert.Equal((CheckId.Dns, outcome, summary), (f.Id, f.Outcome, f.Summary));
        Assert.Equal("192.0.2.53, 198.51.100.53, 203.0.113.53", Get(f, "FactDns")!.Text);
        // Each of these facts is left out while its value is unknown.
        Assert.Equal(validates switch { true => "ValueDnssecYes", false => "ValueDnssecNo", null => null }, Get(f, "FactDnssec")?.Key);
        Assert.Equal(hijacks switch { true => "ValueHijacked", false => "ValueAnsweredMissing", null => null }, Get(f, "FactMissingNames")?.Key);
        Assert.Equal("ValueYes", Get(f, "FactIpv6Names")!.Key);
    }

    [Fact]
    public void Dns_WithoutReport_IsUnknown()
    {
        // Without a report the finding is Unknown with no facts.
        var f = Verdicts.Dns(null);
        Assert.Equal((Outcome.Unknown, "DnsUnknown", 0), (f.Outcome, f.Summary, f.Facts.Count));
    }

    [Fact]
    public void Speed_ReportsFiguresAsInformation()
    {
        // Speeds go into Args at one decimal with a trailing zero dropped: 48.26 becomes 48.3 and
        // 9.04 becomes 9. The sample sizes show in whole MiB, 12 and 4.
        var f = Verdicts.Speed(new SpeedReport { DownMbps = 48.26, UpMbps = 9.04, DownBytes = 12 * 1024 * 1024, UpBytes = 4 * 1024 * 1024, RoundTripMs = 18 });
        Assert.Equal((CheckId.Speed, Outcome.Info, "SpeedResult"), (f.Id, f.Outcome, f.Summary));
        Assert.Equal(["48.3", "9"], f.Args);
        Assert.Equal(["12", "4"], Get(f, "FactSample")!.Args);
        Assert.Equal(["18"], Get(f, "FactRoundTrip")!.Args);
    }

    [Theory]
    [InlineData(true, 48.0, "SpeedLimited")]
    [InlineData(false, 0.0, "SpeedFailed")]
    public void Speed_WithoutAMeasurement_IsUnknown(bool limited, double down, string summary)
    {
        // A limited run is Unknown even with a download figure; a zero download reads as failed.
        // Neither case shows any facts.
        var f = Verdicts.Speed(new SpeedReport { Limited = limited, DownMbps = down, DownBytes = 2 * 1024 * 1024 });
        Assert.Equal((Outcome.Unknown, summary), (f.Outcome, f.Summary));
        Assert.Empty(f.Facts);
    }

    [Fact]
    public void Device_ReadFromThePlatform()
    {
        using var folder = new TempFolder();
        // 4L << 30 bytes is 4 GiB, shown as "4". The core count is the process's own
        // ProcessorCount, not a TestPlatform value.
        var device = DeviceCheck.Read(new TestPlatform { Kind = DeviceKind.Phone, Memory = 4L << 30, Battery = true }, folder.Path);
        var f = Verdicts.Device(device);
        Assert.Equal((CheckId.Device, Outcome.Caution, "DevicePhone"), (f.Id, f.Outcome, f.Summary));
        Assert.Equal(["4"], Get(f, "FactMemory")!.Args);
        Assert.Equal("ValueYes", Get(f, "FactBattery")!.Key);
        Assert.Equal([Environment.ProcessorCount.ToString()], Get(f, "FactCores")!.Args);
    }

    [Theory]
    [InlineData(8, 16384, 100, null, Outcome.Good, "DeviceGood")]
    [InlineData(1, 16384, 100, null, Outcome.Caution, "DeviceSmall")]
    [InlineData(8, 1024, 100, null, Outcome.Caution, "DeviceSmall")]
    [InlineData(8, 16384, 10, null, Outcome.Caution, "DeviceSmall")]
    [InlineData(8, 16384, 0, true, Outcome.Info, "DeviceLaptop")]
    public void Device(int cores, long memoryMb, long diskGb, bool? battery, Outcome outcome, string summary)
    {
        // One core, 1024 MB of memory or 10 GB of free disk each make the device small. On battery
        // the summary is laptop, as Info. The disk fact appears only for free space above zero.
        var f = Verdicts.Device(new DeviceReport { Cores = cores, MemoryMb = memoryMb, FreeDiskGb = diskGb, OnBattery = battery, System = "Linux" });
        Assert.Equal((outcome, summary), (f.Outcome, f.Summary));
        Assert.Equal(diskGb > 0 ? new List<string> { diskGb.ToString() } : null, Get(f, "FactDisk")?.Args);
    }

    [Fact]
    public void History_OverTheStore()
    {
        using var folder = new TempFolder();
        var store = new HistoryStore(folder.Path);
        var at = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // Entries fall one day apart after the start and belong to the same network unless one is
        // given.
        HistoryEntry Entry(int day, string v4, string network = "64500/192.168.1.1") =>
            new() { At = at.AddDays(day), Network = network, PublicV4 = v4 };

        var first = Verdicts.History(store.Append(Entry(0, "192.0.2.10")));
        Assert.Equal((CheckId.History, Outcome.Info, "HistoryFirst"), (first.Id, first.Outcome, first.Summary));
        Assert.Empty(first.Args);

        // This entry belongs to another network and is not counted: the next summary for the first
        // network gives 2 checks since the first entry's day and 0 changes.
        store.Append(Entry(1, "198.51.100.7", "64501/192.168.0.1"));
        var stable = Verdicts.History(store.Append(Entry(2, "192.0.2.10")));
        Assert.Equal("HistoryStable", stable.Summary);
        Assert.Equal(["2", "2026-03-01", "0"], stable.Args);

        // A new address on the same network counts as one change, giving 3 checks, 1 change and 2
        // addresses seen.
        var changed = Verdicts.History(store.Append(Entry(3, "192.0.2.11")));
        Assert.Equal("HistoryChanged", changed.Summary);
        Assert.Equal(["3", "2026-03-01", "1"], changed.Args);
        // FactSince carries its value as a Date rather than as Text.
        Assert.Equal("2026-03-01", Get(changed, "FactSince")!.Date);
        Assert.Equal(["2"], Get(changed, "FactAddressesSeen")!.Args);
    }
}
