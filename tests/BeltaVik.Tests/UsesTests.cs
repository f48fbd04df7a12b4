/*
 * Covers Uses.Decide, which turns a finished RunReport into one UseFinding per UseId, and
 * SharePayload, the run in the shape the server reads. Run builds a baseline: a home router,
 * public IPv4 unless NoIpv4, open port 25 with a plain reverse name, and three earlier checks.
 * Each test then changes one part of it. Is compares verdict, reason key and advice key in a
 * single assertion. Findings come in UseId order, so tests pick them by position; index 1 is
 * UseId.RemoteAccess, which the phone test relies on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Shared;

namespace BeltaVik.Tests;

/// <summary>Uses.Decide over a finished run, and the run as it is shared.</summary>
public class UsesTests
{
    /// <summary>
    /// PublicV6 stays null unless given. A null port25 leaves Mail null, so the mail use has no
    /// report to judge.
    /// </summary>
    static RunReport Run(NatKind nat, string? v6 = null, PortState? port25 = PortState.Open, string? reverse = "mail.example.net") => new()
    {
        Nat = nat,
        PublicV4 = nat == NatKind.NoIpv4 ? null : "192.0.2.10",
        PublicV6 = v6,
        // The device holds 2001:db8::10 itself; any other IPv6 the server saw belongs to something further out.
        Local = VerdictTests.Link(LinkKind.Cable, "192.168.1.20", "2001:db8::10"),
        History = new HistorySummary { Checks = 3 },
        NetworkV4 = new AsnEntry { Number = 64500, Name = "EXAMPLE-AS" },
        Mail = port25 is { } p ? new MailReport { Port25 = p, ReverseName = reverse } : null,
    };

    /// <summary>
    /// Advice may be null, and that is compared too.
    /// </summary>
    static void Is(UseFinding use, UseVerdict verdict, string reason, string? advice) =>
        Assert.Equal((verdict, reason, advice), (use.Verdict, use.Reason, use.Advice));

    [Fact]
    public void HomeRouter_EverythingPossible()
    {
        var uses = Uses.Decide(Run(NatKind.HomeRouter));
        // The list holds every UseId exactly once, in the enum's declared order.
        Assert.Equal(Enum.GetValues<UseId>(), uses.Select(u => u.Id));
        foreach (var use in uses.Take(5)) Is(use, UseVerdict.Possible, "UseReasonRouterHolds", "UseAdviceForward");
        Is(uses[5], UseVerdict.Possible, "UseReasonMailClean", null);
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(3, 1)]
    public void Fediverse_NeedsAnAddressThatStays(int checks, int changes)
    {
        // The baseline of three checks with no change is possible; one check alone, or any address
        // change, turns use 4 into a workaround while use 0 stays possible.
        var run = Run(NatKind.HomeRouter);
        run.History = new HistorySummary { Checks = checks, Changes = changes };
        var uses = Uses.Decide(run);
        Is(uses[0], UseVerdict.Possible, "UseReasonRouterHolds", "UseAdviceForward");
        Is(uses[4], UseVerdict.Workaround, "UseReasonAddressMayChange", "UseAdviceDynamicName");
    }

    [Fact]
    public void SharedAddress_WithIpv6OnTheDevice()
    {
        // The IPv6 given equals the device's own address, which lets the uses that need no IPv4
        // visitors go direct. The workarounds carry the provider's name in Args.
        var run = Run(NatKind.Shared, "2001:db8::10");
        run.Provider = new ProviderProfile { Name = "Example ISP" };
        var uses = Uses.Decide(run);
        // Website and game server must still reach IPv4-only visitors; the others can go over IPv6.
        Is(uses[0], UseVerdict.Workaround, "UseReasonOnlyIpv6", "UseAdviceOwnAddress");
        Assert.Equal(["Example ISP"], uses[0].Args);
        Is(uses[1], UseVerdict.Possible, "UseReasonIpv6Direct", "UseAdviceIpv6Firewall");
        Is(uses[2], UseVerdict.Possible, "UseReasonIpv6Direct", "UseAdviceIpv6Firewall");
        Is(uses[3], UseVerdict.Workaround, "UseReasonOnlyIpv6", "UseAdviceOwnAddress");
        Is(uses[4], UseVerdict.Workaround, "UseReasonOnlyIpv6", "UseAdviceOwnAddress");
        Is(uses[5], UseVerdict.Workaround, "UseReasonBlocked", "UseAdviceRelayBoth");
    }

    [Theory]
    [InlineData(NatKind.Shared, null, UseVerdict.Workaround, "UseReasonShared", "UseAdviceOwnAddress")]
    [InlineData(NatKind.DoubleNat, null, UseVerdict.Workaround, "UseReasonDouble", "UseAdviceBridge")]
    [InlineData(NatKind.NoIpv4, null, UseVerdict.Workaround, "UseReasonNoIpv4", "UseAdviceTunnel")]
    [InlineData(NatKind.Unknown, null, UseVerdict.Workaround, "UseReasonBlocked", "UseAdviceTunnel")]
    [InlineData(NatKind.Unknown, "2001:db8::99", UseVerdict.CannotTell, "UseReasonUnknown", null)]
    public void NoWayIn_NamesTheCause(NatKind nat, string? v6, UseVerdict verdict, string reason, string? advice)
    {
        // Only use 1 is checked. Under an unknown NAT, an IPv6 the device does not hold gives
        // CannotTell, while no IPv6 at all gives a workaround. Args name the network's AS only for
        // a workaround.
        var uses = Uses.Decide(Run(nat, v6));
        Is(uses[1], verdict, reason, advice);
        Assert.Equal(verdict == UseVerdict.Workaround ? new List<string> { "EXAMPLE-AS" } : [], uses[1].Args);
    }

    [Theory]
    [InlineData(NatKind.Shared, ReachChoice.AsIs, ProbeOutcome.Reached, false, null, UseVerdict.Possible, "UseReasonReachedV4", UseVerdict.Possible, "UseReasonReachedV4")]
    [InlineData(NatKind.HomeRouter, ReachChoice.OpenPorts, ProbeOutcome.TimedOut, true, null, UseVerdict.Workaround, "UseReasonBlocked", UseVerdict.Workaround, "UseReasonBlocked")]
    [InlineData(NatKind.HomeRouter, ReachChoice.AsIs, ProbeOutcome.TimedOut, false, null, UseVerdict.Possible, "UseReasonRouterHolds", UseVerdict.Possible, "UseReasonRouterHolds")]
    [InlineData(NatKind.Shared, ReachChoice.AsIs, ProbeOutcome.TimedOut, false, ProbeOutcome.Reached, UseVerdict.Workaround, "UseReasonOnlyIpv6", UseVerdict.Possible, "UseReasonReachedV6")]
    public void MeasuredReach_OutranksTheGuess(NatKind nat, ReachChoice choice, ProbeOutcome v4, bool mapped, ProbeOutcome? v6,
        UseVerdict website, string websiteReason, UseVerdict remote, string remoteReason)
    {
        // Every row probes port 443. A reached IPv4 probe wins even behind a shared address. A
        // timeout after a mapping counts as blocked. A timeout with the as-is choice and no
        // mapping leaves the router guess standing. A reached IPv6 probe makes use 1 possible
        // while use 0 stays a workaround.
        var run = Run(nat, v6 is null ? null : "2001:db8::99");
        run.Reach = new ReachReport { Choice = choice, V4 = VerdictTests.Probe((443, v4)), V6 = v6 is { } o ? VerdictTests.Probe((443, o)) : null,
            Mappings = mapped ? [new() { ExternalPort = 443, Mapping = new() { ExternalPort = 443 } }] : [] };
        var uses = Uses.Decide(run);
        Assert.Equal((website, websiteReason), (uses[0].Verdict, uses[0].Reason));
        Assert.Equal((remote, remoteReason), (uses[1].Verdict, uses[1].Reason));
    }

    [Fact]
    public void Phone_CannotHostAroundTheClock()
    {
        var run = Run(NatKind.HomeRouter);
        // On a phone only remote access stays possible; every other use asks for an always-on
        // device.
        run.Device = DeviceKind.Phone;
        var uses = Uses.Decide(run);
        Is(uses[1], UseVerdict.Possible, "UseReasonRouterHolds", "UseAdviceForward");
        foreach (var use in uses.Where(u => u.Id != UseId.RemoteAccess))
            Is(use, UseVerdict.Workaround, "UseReasonPhone", "UseAdviceAlwaysOn");
    }

    [Theory]
    [InlineData(null, "mail.example.net", UseVerdict.CannotTell, "UseReasonUnknown", null)]
    [InlineData(PortState.Blocked, "mail.example.net", UseVerdict.Workaround, "UseReasonPort25Blocked", "UseAdviceRelay")]
    [InlineData(PortState.Open, null, UseVerdict.Workaround, "UseReasonNoReverse", "UseAdviceRelay")]
    [InlineData(PortState.Open, "192-0-2-10.dsl.example.net", UseVerdict.Workaround, "UseReasonDynamicReverse", "UseAdviceRelay")]
    [InlineData(PortState.Unknown, "mail.example.net", UseVerdict.CannotTell, "UseReasonUnknown", null)]
    public void Mail(PortState? port25, string? reverse, UseVerdict verdict, string reason, string? advice)
    {
        var run = Run(NatKind.HomeRouter, port25: port25, reverse: reverse);
        // ReverseLooksDynamic is set only when a reverse name exists, as the mail check does, so
        // the address-shaped name gets its own reason.
        if (run.Mail is { ReverseName: { } name } mail)
            mail.ReverseLooksDynamic = MailChecks.LooksDynamic(name, System.Net.IPAddress.Parse("192.0.2.10"));
        Is(Uses.Decide(run)[5], verdict, reason, advice);
    }

    [Fact]
    public void SharePayload_WritesEnumNamesAsTheServerReadsThem()
    {
        var run = new RunReport { StartedAt = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero) };
        // Mail is added before Online, yet the payload lists Online first, so From does not keep
        // the order the findings were added in.
        run.Findings.Add(Verdicts.Mail(new MailReport { Port25 = PortState.Blocked }, true));
        run.Findings.Add(Verdicts.Online(new OnlineReport { State = OnlineState.Online }, VerdictTests.Link(LinkKind.Wifi, "192.168.1.20")));

        // Version, platform and language are passed through exactly as given.
        var json = SharePayload.From(run, "0.15.0", "Linux", "en").ToJson();

        var root = JsonDocument.Parse(json).RootElement;
        Assert.Equal(("0.15.0", "Linux", "en"), (root.GetProperty("app").GetString(), root.GetProperty("platform").GetString(), root.GetProperty("language").GetString()));
        Assert.Equal(run.StartedAt, root.GetProperty("checkedAt").GetDateTimeOffset());
        var findings = root.GetProperty("findings");
        // Enum values are written as their names and property names in camel case.
        Assert.Equal(("Online", "Good", "OnlineGood"), (findings[0].GetProperty("id").GetString(), findings[0].GetProperty("outcome").GetString(), findings[0].GetProperty("summary").GetString()));
        Assert.Equal(("Mail", "Bad"), (findings[1].GetProperty("id").GetString(), findings[1].GetProperty("outcome").GetString()));
        var fact = findings[1].GetProperty("facts")[0];
        Assert.Equal(("FactPort25", "ValuePort25Blocked"), (fact.GetProperty("label").GetString(), fact.GetProperty("key").GetString()));
        Assert.False(fact.TryGetProperty("text", out _)); // nulls are left out

        // Web defaults plus string enums read the JSON back as the server does. The second mail
        // fact is the missing reverse name, since this report set none.
        var server = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var back = JsonSerializer.Deserialize<SharePayload>(json, server)!;
        Assert.Equal(new[] { CheckId.Online, CheckId.Mail }, back.Findings.Select(f => f.Id));
        Assert.Equal(("MailBlocked", "ValueNoReverse"), (back.Findings[1].Summary, back.Findings[1].Facts[1].Key));
    }
}
