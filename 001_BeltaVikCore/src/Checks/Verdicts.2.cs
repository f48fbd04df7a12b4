/*
 * Turns measurement records (online state, local snapshot, router and STUN reports, reach, mail,
 * DNS, speed, device and history summaries) into one Finding per check. Each public method builds
 * a fresh Finding, picks an Outcome and a Summary key in a fixed order of cases, and then appends
 * labelled facts through With, WithKey or Facts.Add, using string keys rather than display text.
 * No state is shared between calls. NatOf is the common step: Addresses uses it to say who holds
 * the public IPv4 address, and Nat returns its kind so callers can hand it on to Behaviour and to
 * Provider through the run report.
 */
using System.Globalization;
using System.Net;

using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
/// Turns the library's records into verdicts a person can act on. The library measures; this
/// names the finding. Nothing here sends a packet.
/// </summary>
public static class Verdicts
{
    /// <summary>
    /// Only Online, Rewritten and Captive get their own cases; every other state, NoNames included,
    /// falls to the Bad branch.
    /// </summary>
    public static Finding Online(OnlineReport report, LocalSnapshot local)
    {
        var finding = new Finding { Id = CheckId.Online };

        switch (report.State)
        {
            case OnlineState.Online:
                finding.Outcome = Outcome.Good;
                finding.Summary = "OnlineGood";
                break;

            case OnlineState.Rewritten:
                finding.Outcome = Outcome.Caution;
                finding.Summary = "OnlineRewritten";
                finding.With("FactRedirectedTo", report.Portal);
                break;

            case OnlineState.Captive:
                finding.Outcome = Outcome.Caution;
                finding.Summary = "OnlineCaptive";
                finding.With("FactRedirectedTo", report.Portal);
                break;

            default:
                finding.Outcome = Outcome.Bad;
                // Whether the device has an active link decides between "no network at all" and
                // "network but no internet".
                finding.Summary = local.Active is null ? "OnlineNoNetwork" : "OnlineOffline";
                // NoNames replaces the summary only when a link is active; with no active link the
                // summary stays OnlineNoNetwork even for NoNames.
                if (report.State == OnlineState.NoNames && local.Active is not null)
                    finding.Summary = "OnlineNoNames";
                break;
        }

        return finding;
    }

    /// <summary>
    /// Describes the active link, and also the mobile operator when a cellular report is supplied.
    /// </summary>
    public static Finding Connection(LocalSnapshot local, CellularReport? cellular, KnowledgeBase knowledge)
    {
        var a = local.Active;

        // With no active link there is nothing to describe, so the finding is Bad and carries no
        // facts.
        if (a is null)
        {
            return new Finding { Id = CheckId.Connection, Outcome = Outcome.Bad, Summary = "ConnectionNone" };
        }

        var finding = new Finding { Id = CheckId.Connection, Outcome = Outcome.Info };
        finding.Summary = a.Kind switch
        {
            LinkKind.Wifi => "ConnectionWifi",
            LinkKind.Cable => "ConnectionCable",
            LinkKind.Mobile => "ConnectionMobile",
            _ => "ConnectionOther",
        };

        finding.With("FactAdapter", a.Name);

        // A speed of zero or less is treated as unknown and leaves no row.
        if (a.SpeedMbps > 0)
            finding.WithKey("FactLinkSpeed", "ValueMbps", a.SpeedMbps.ToString(CultureInfo.InvariantCulture));

        finding.With("FactLocalAddress", local.LocalV4);

        var v6 = local.GlobalV6;
        // Every global IPv6 address is listed, one per line.
        if (v6.Count > 0)
            finding.With("FactLocalIpv6", string.Join("\n", v6));

        // The gateway from the snapshot wins; otherwise the adapter's first gateway is used, which
        // is null if it has none.
        finding.With("FactGateway", local.GatewayV4 ?? a.Gateways.FirstOrDefault());

        // At most three DNS servers are shown, comma-separated.
        if (local.Dns.Count > 0)
            finding.With("FactDns", string.Join(", ", local.Dns.Take(3)));

        // Without a cellular report, the operator, radio and roaming rows are never added.
        if (cellular is null)
            return finding;

        // A non-blank Operator is trimmed and used as it is; otherwise the knowledge base is asked
        // for the network code, and cellular.Carrier is the last fallback.
        var carrier = string.IsNullOrWhiteSpace(cellular.Operator)
            ? knowledge.CarrierFor(cellular.NetworkCode) ?? cellular.Carrier
            : cellular.Operator.Trim();

        // A network code of five or more characters is split after its third character, e.g.
        // "12345" becomes "123 45"; shorter or null codes give no split form.
        var plmn = cellular.NetworkCode is { Length: >= 5 } code
            ? code[..3] + " " + code[3..]
            : null;

        // Both known gives "Carrier (123 45)", one known gives that one alone, and neither gives
        // null.
        finding.With("FactOperator", plmn is null ? carrier : carrier is null ? plmn : $"{carrier} ({plmn})");
        finding.With("FactRadio", cellular.Radio);

        // Roaming is reported only when the report knows it; null leaves the row out.
        if (cellular.Roaming is not null)
            finding.WithKey("FactRoaming", cellular.Roaming.Value ? "ValueYes" : "ValueNo");

        return finding;
    }

    /// <summary>
    /// v4/v6 are the public addresses seen from outside; null where none was found.
    /// </summary>
    public static Finding Addresses(string? v4, string? v6, LocalSnapshot local, RouterReport? router)
    {
        // The outcome depends only on which public addresses were found: both is Good, one is
        // Caution, and none is Unknown.
        var finding = new Finding { Id = CheckId.Addresses };
        (finding.Outcome, finding.Summary) = (v4, v6) switch
        {
            (not null, not null) => (Outcome.Good, "AddressesBoth"),
            (not null, null) => (Outcome.Caution, "AddressesV4Only"),
            (null, not null) => (Outcome.Caution, "AddressesV6Only"),
            _ => (Outcome.Unknown, "AddressesNone"),
        };

        if (v4 is not null)
        {
            finding.With("FactPublicV4", v4);
            // NatOf never returns NoIpv4 here because v4 is non-null, so Holder gives "on this
            // device" for Direct, "provider" for Shared or Translated, and "at home" otherwise,
            // Unknown included.
            finding.WithKey("FactWhoHasIt", Holder(NatOf(local, router, v4)));
        }

        if (v6 is not null)
        {
            finding.With("FactPublicV6", v6);

            // The IPv6 address counts as on this device only if the active adapter itself carries
            // it; with no active link the result is false.
            var onDevice = local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v6)) == true;
            finding.WithKey("FactWhoHasIpv6", onDevice ? "ValueOnThisDevice" : "ValueIpv6NotThisDevice");
        }

        return finding;
    }

    /// <summary>
    /// Rows from here are read from the registry and the app's own records, not measured on
    /// this line.
    /// </summary>
    public static Finding Provider(KnowledgeBase knowledge, AsnEntry? v4, AsnEntry? v6, RegistryBlock? blockV4, RegistryBlock? blockV6, bool anyAddress, bool mobile, RunReport? run = null)
    {
        // Three early exits run in order: no public address, no ASN table loaded, and no ASN entry
        // for either address. Each one yields Unknown with no facts.
        var finding = new Finding { Id = CheckId.Provider };

        if (!anyAddress)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ProviderNoAddress";
            return finding;
        }

        if (!knowledge.HasAsnTable)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ProviderNoMap";
            return finding;
        }

        // The IPv4 entry is preferred, and the IPv6 entry is used only when there is no IPv4 one.
        var entry = v4 ?? v6;

        if (entry is null)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ProviderNotFound";
            return finding;
        }

        ProviderProfile? profile = knowledge.ProviderFor(entry.Number);
        // Observed data is looked up per ASN and per mobile or fixed line.
        ObservedNetwork? observed = knowledge.ObservedFor(entry.Number, mobile);

        // On a mobile line with observed data, registered profile facts are set aside so that
        // AddFact shows the observed values; in every other case the profile, which may be null,
        // supplies them.
        ProviderProfile? from = mobile && observed is not null ? null : profile;

        finding.Outcome = Outcome.Info;
        // Neither profile nor observed data gives Unlisted; a mobile line without observed data
        // gives ListedMobile; anything else gives Listed.
        finding.Summary = profile is null && observed is null
            ? "ProviderUnlisted"
            : mobile && observed is null
                ? "ProviderListedMobile"
                : "ProviderListed";

        // The summary argument is the profile's name when there is one, otherwise the registry
        // name or the bare AS number.
        finding.Args = [profile?.Name ?? Display(entry)];
        finding.With("FactNetwork", Describe(entry));

        // A separate IPv6 network row appears only when both entries exist and their AS numbers
        // differ.
        if (v6 is not null && v4 is not null && v6.Number != v4.Number)
            finding.With("FactNetworkIpv6", Describe(v6));

        // The block this device's address falls in; the IPv4 one when there is one.
        RegistryBlock? block = v4 is not null ? blockV4 : blockV6;
        finding.With("FactBlock", Describe(block));

        // The IPv6 block gets its own row only beside an IPv4 address and only when its name
        // differs from the IPv4 block's; without IPv4 it is already shown as FactBlock.
        if (v4 is not null && blockV6 is not null && blockV6.Name != blockV4?.Name)
            finding.With("FactBlockIpv6", Describe(blockV6));

        // Upstreams come from the network record, one per line. An unnamed one reads "AS64500
        // (AS64500)".
        var upstreams = knowledge.NetworkFor(entry.Number)?.Upstreams ?? [];
        if (upstreams.Count > 0)
        {
            finding.With(
                "FactUpstreams",
                string.Join(
                    "\n",
                    upstreams.Select(u => $"{knowledge.NameOf(u) ?? "AS" + u} (AS{u})")));
        }

        // With nothing on file for this provider, the provider rows are skipped.
        if (from is null && observed is null)
            return finding;

        // AddFact returns the chosen value in PascalCase, such as "Shared" or "SharedPorts", which
        // is what the comparisons below test against.
        var offer = AddFact(finding, "FactProviderIpv4", "ProviderIpv4", from?.Ipv4, observed?.Ipv4, observed?.To);

        // When the provider's stated IPv4 offer disagrees with the NAT kind this run measured,
        // such as a shared offer while the router holds its own address, a row adds what this line
        // actually showed.
        if (offer is "Shared" or "SharedPorts" && run?.Nat is NatKind.Direct or NatKind.HomeRouter or NatKind.DoubleNat)
            finding.WithKey("FactThisLine", Holder(run.Nat));
        else if (offer is "PublicDynamic" or "Public" && run?.Nat is NatKind.Shared or NatKind.Translated)
            finding.WithKey("FactThisLine", Holder(run.Nat));

        // Only the registry carries a public-address fact, so no observed value is passed.
        AddFact(finding, "FactProviderPublic", "ProviderPublic", from?.PublicAddress, null, null);
        AddFact(finding, "FactProviderIpv6", "ProviderIpv6", from?.Ipv6, observed?.Ipv6, observed?.To);
        var port25 = AddFact(finding, "FactProviderPort25", "ProviderPort25", from?.Port25, observed?.Port25, observed?.To);

        // The port 25 state measured by the mail check is set against the provider's record, and a
        // row is added only where the two contradict.
        if (run?.Mail?.Port25 == PortState.Open && port25 is "Blocked" or "BlockedOnRequest" or "Closed")
        {
            finding.WithKey("FactThisLine", "ValuePort25Open", run.Mail.Banner ?? "");
        }
        else if (run?.Mail?.Port25 == PortState.Blocked && port25 == "Open")
        {
            finding.WithKey("FactThisLine", "ValuePort25Blocked");
        }

        // The sheet appears as a link fact only when the registered profile names one.
        if (from?.Sheet is { } sheet)
            finding.Facts.Add(new Fact { Label = "FactProviderSheet", Key = "ValueOpenSheet", Link = sheet });

        return finding;
    }

    public static Finding Router(RouterReport? router, LocalSnapshot local)
    {
        var finding = new Finding { Id = CheckId.Router };

        // Without a gateway from the router report the finding is only informational. Otherwise
        // the router's answers are matched in order: any port mapping opened is Good, any answer
        // at all is Caution as refused, and silence is Caution as well.
        if (router?.Gateway is null)
        {
            finding.Outcome = Outcome.Info;
            finding.Summary = local.Active?.Kind == LinkKind.Mobile ? "RouterMobile" : "RouterNone";
            return finding;
        }

        (finding.Outcome, finding.Summary) = router switch
        {
            { AnyMapping: true } => (Outcome.Good, "RouterOpens"),
            { AnyAnswer: true } => (Outcome.Caution, "RouterRefuses"),
            _ => (Outcome.Caution, "RouterSilent"),
        };

        // Join avoids repeating the maker when the label already begins with or contains its first
        // word.
        finding.With("FactRouter", Join(router.Make, router.Label));
        finding.With("FactGateway", router.Gateway);
        // A refused UPnP shows its error code; otherwise the version is shown, even when the
        // router was silent.
        finding.WithKey("FactUpnp", AnswerKey(router.Upnp), router.Upnp == Answer.Refused ? router.UpnpError.ToString(CultureInfo.InvariantCulture) : router.UpnpVersion.ToString(CultureInfo.InvariantCulture));
        finding.WithKey("FactNatPmp", AnswerKey(router.NatPmp), router.NatPmpResult.ToString(CultureInfo.InvariantCulture));
        finding.WithKey("FactPcp", AnswerKey(router.Pcp), router.PcpResult.ToString(CultureInfo.InvariantCulture));
        finding.With("FactRouterWan", router.WanAddress);

        return finding;
    }

    /// <summary>
    /// The decisive comparison: the address the device sends with against the address the
    /// rest of the internet sees. The NAT kind is returned to the caller too — decisions
    /// further along need it without re-deriving it.
    /// </summary>
    public static (Finding Finding, NatKind Kind) Nat(LocalSnapshot local, RouterReport? router, string? v4, string? v6, List<Hop> hops)
    {
        // The NAT kind is worked out once by NatOf and returned with the finding so later checks
        // reuse it.
        var kind = NatOf(local, router, v4);
        var finding = new Finding { Id = CheckId.Nat };
        (finding.Outcome, finding.Summary) = kind switch
        {
            NatKind.Direct => (Outcome.Good, "NatDirect"),
            NatKind.HomeRouter => (Outcome.Good, "NatHomeRouter"),
            NatKind.DoubleNat => (Outcome.Caution, "NatDouble"),
            NatKind.Shared => (Outcome.Bad, "NatShared"),
            NatKind.Translated => (Outcome.Bad, "NatTranslated"),
            NatKind.NoIpv4 => (Outcome.Info, "NatNoIpv4"),
            _ => (Outcome.Unknown, "NatUnknown"),
        };

        finding.With("FactRouterWan", router?.WanAddress);
        finding.With("FactPublicV4", v4);

        // The route row lists the hops before the internet, with "*" for a hop without an address,
        // and ends with the first public hop, or "…" if none was seen.
        var beforeInternet = Route.BeforeInternet(hops);
        if (hops.Count > 0)
        {
            finding.With("FactRoute", string.Join(" → ", beforeInternet.Select(h => h.Address ?? "*").Append(hops.FirstOrDefault(h => h.Kind == AddressKind.Public)?.Address ?? "…")));
        }

        // When the kind could not be settled but a hop on the way out sits in the shared range, a
        // hint points at that hop.
        if (
            kind == NatKind.Unknown
            && beforeInternet.Any(h => h.Kind is AddressKind.Shared))
        {
            finding.WithKey("FactHint", "HintSharedHop");
        }

        // IPv6 counts as direct only when the active adapter carries the public IPv6 address
        // itself.
        var direct = v6 is not null && (local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v6)) ?? false);
        if (v6 != null)
            finding.WithKey("FactIpv6", direct ? "ValueIpv6Direct" : "ValueIpv6Translated");

        // A direct IPv6 path softens a Bad NAT verdict to Caution and adds a row naming IPv6 as
        // the way out; a Caution verdict stays Caution.
        if (direct && finding.Outcome is Outcome.Caution or Outcome.Bad && kind is not NatKind.NoIpv4)
        {
            finding.Outcome = Outcome.Caution;
            finding.WithKey("FactWayOut", "ValueIpv6Way");
        }

        return (finding, kind);
    }

    /// <summary>
    /// Maps a NAT kind to who holds the public IPv4 address; any kind not listed, Unknown included,
    /// falls to "shared at home".
    /// </summary>
    private static string Holder(NatKind nat) => nat switch
    {
        NatKind.Direct => "ValueOnThisDevice",
        NatKind.Shared or NatKind.Translated => "ValueSharedProvider",
        _ => "ValueSharedAtHome",
    };

    /// <summary>
    /// The checks run in a fixed order, and the first match decides: no IPv4, the address held on
    /// the device, a mobile line behind a private address, a shared local address with no router
    /// WAN, no WAN at all, and then the WAN address itself.
    /// </summary>
    public static NatKind NatOf(LocalSnapshot local, RouterReport? router, string? v4)
    {
        // Without a public IPv4 address there is nothing to compare.
        if (v4 is null)
            return NatKind.NoIpv4;

        // The public address is held by the device itself, so nothing translates it.
        if (local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v4)) is true)
            return NatKind.Direct;

        var address = Net.Addresses.Parse(local.LocalV4);

        // This applies only when the router report has no gateway and the device's own IPv4
        // address is private or shared; on a mobile link the provider must be translating.
        var localPrivate = router?.Gateway is null && address is not null && Net.Addresses.Classify(address) is AddressKind.Private or AddressKind.Shared;
        if (localPrivate && local.Active?.Kind == LinkKind.Mobile)
            return NatKind.Shared;

        var wan = Net.Addresses.Parse(router?.WanAddress);
        if (wan is null && address is not null && Net.Addresses.Classify(address) == AddressKind.Shared)
            // The router speaks no NAT gateway protocol, but the device's own address is
            // in the shared block -- the line itself is shared, and no public address of
            // the device's own would be.
            return NatKind.Shared;

        // Without a router WAN address the remaining cases cannot be told apart.
        if (wan is null)
            return NatKind.Unknown;

        // The null-forgiving operators hold because wan parsed from WanAddress, so both are
        // non-null here.
        if (Net.Addresses.SameAddress(router!.WanAddress!, v4))
            return NatKind.HomeRouter;

        // A WAN that differs from the public address is judged by its range: shared means the
        // provider translates, private means a second router at home, and a public WAN means
        // translation further upstream.
        return Net.Addresses.Classify(wan) switch
        {
            AddressKind.Shared => NatKind.Shared,
            AddressKind.Private => NatKind.DoubleNat,
            AddressKind.Public => NatKind.Translated,
            _ => NatKind.Unknown,
        };
    }

    /// <summary>
    /// STUN finds out what a NAT asks of other devices before anything else can be worked
    /// out. Some works for any destination (full cone, restricted cone), some does not —
    /// symmetric and port-restricted cone NAT want the IP and port of the peer itself
    /// before they will let the reply through, and for a home user that peer is far away
    /// more often than not.
    /// </summary>
    public static Finding Behaviour(StunReport stun, NatKind nat, bool ownNetwork)
    {
        // When the test ran inside its own network the STUN result is not judged at all, whatever
        // behaviour was seen.
        var finding = new Finding { Id = CheckId.Behaviour };
        (finding.Outcome, finding.Summary) = (ownNetwork, stun.Behaviour) switch
        {
            (true, _) => (Outcome.Unknown, "ReachOwnNetwork"),
            (_, NatBehaviour.None) => (Outcome.Good, "BehaviourNone"),
            (_, NatBehaviour.Easy) => (Outcome.Good, "BehaviourEasy"),
            (_, NatBehaviour.Hard) => (Outcome.Caution, "BehaviourHard"),
            _ => (Outcome.Unknown, "BehaviourUnknown"),
        };

        // Each STUN row reads "server → mapped address" and is built only when a mapping came
        // back.
        finding.With("FactStunFirst", stun.FirstMapped is null ? null : $"{stun.FirstServer} → {stun.FirstMapped}");
        finding.With("FactStunSecond", stun.SecondMapped is null ? null : $"{stun.SecondServer} → {stun.SecondMapped}");
        // A local port of zero is treated as unknown.
        finding.With("FactLocalPort", stun.LocalPort > 0 ? stun.LocalPort.ToString(CultureInfo.InvariantCulture) : null);

        var ports = stun.Ports;
        if (ports is null)
            return finding;

        // The port-slice row is written only when a pattern was recognised; any pattern that is
        // not Kept, InOrder or Block reads as scattered.
        if (ports.Pattern != PortPattern.Unknown)
        {
            var low = ports.Low.ToString(CultureInfo.InvariantCulture);
            var high = ports.High.ToString(CultureInfo.InvariantCulture);
            finding.WithKey(
                "FactPortSlice",
                ports.Pattern switch
                {
                    PortPattern.Kept => "ValuePortsKept",
                    PortPattern.InOrder => "ValuePortsInOrder",
                    PortPattern.Block => "ValuePortsBlock",
                    _ => "ValuePortsScattered",
                },
                low,
                high);

            // A shared line handing out port blocks of at least 64 gets an upper bound on how many
            // users share the address; a block size of 1024 gives 64512 / 1024 = 63.
            if (nat == NatKind.Shared && ports.BlockSize >= 64)
            {
                finding.WithKey("FactSharers", "ValueUpTo", (64512 / ports.BlockSize).ToString(CultureInfo.InvariantCulture));
            }
        }

        if (ports.Hairpin is not null)
            finding.WithKey("FactHairpinExit", ports.Hairpin.Value ? "ValueYes" : "ValueNo");

        // Lifetime reads as still measuring, then a range when both bounds exist and are ordered,
        // then only a lower or only an upper bound; with no bound at all there is no row.
        if (!ports.LifetimeDone)
        {
            finding.WithKey("FactMappingLife", "ValueMeasuring");
        }
        else if (ports.KeptAtLeast > 0 && ports.LostBefore > ports.KeptAtLeast)
        {
            finding.WithKey(
                "FactMappingLife",
                "ValueBetweenSeconds",
                ports.KeptAtLeast.ToString(CultureInfo.InvariantCulture),
                ports.LostBefore.ToString(CultureInfo.InvariantCulture));
        }
        else if (ports.KeptAtLeast > 0)
        {
            finding.WithKey("FactMappingLife", "ValueAtLeastSeconds", ports.KeptAtLeast.ToString(CultureInfo.InvariantCulture));
        }
        else if (ports.LostBefore > 0)
        {
            finding.WithKey("FactMappingLife", "ValueUnderSeconds", ports.LostBefore.ToString(CultureInfo.InvariantCulture));
        }

        // A mapping that dies under half a minute is under most push intervals and all
        // mail polling practice — said here rather than left to be discovered later as
        // "notifications stopped".
        if (ports.LifetimeDone && ports.LostBefore is > 0 and <= 30 && finding.Outcome == Outcome.Good)
            finding.Outcome = Outcome.Caution;

        return finding;
    }

    /// <summary>
    /// What actually happened when something on the internet tried to call in: each port
    /// found answering, each one found closed with the address measured from it, and which
    /// port an opened mapping gave the router. The only finding in the app a router's
    /// advertised ability cannot stand in for.
    /// </summary>
    public static Finding Reach(ReachReport reach, RunReport run)
    {
        // The null check must come first because every later step reads reach.
        var finding = new Finding { Id = CheckId.Reach };

        // A skipped reach test is Unknown, not a failure.
        if (reach is null || reach.Choice == ReachChoice.Skip)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ReachSkipped";
            return finding;
        }

        // The service itself gave an answer (rate-limited, network refused, no listener
        // — none of them a verdict on whether anyone can reach the device).
        var refusal = reach.V4Refusal ?? reach.V6Refusal;

        // Neither family returned probe results, so the summary comes from the service's refusal,
        // and an unrecognised or missing refusal reads as unavailable.
        if (reach.V4 is null && reach.V6 is null)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = refusal switch
            {
                "own-network" => "ReachOwnNetwork",
                "too-many" => "ReachTooMany",
                "no-listener" => "ReachNoListener",
                _ => "ReachUnavailable",
            };

            // The retry wait is shown in whole minutes, rounded up and never below one: 90 seconds
            // gives 2, and 0 seconds gives 1.
            if (refusal == "too-many")
                finding.Args = [Math.Max(1, (int)Math.Ceiling(reach.RetryAfterSeconds / 60d)).ToString(CultureInfo.InvariantCulture)];

            return finding;
        }

        var v4Answered = reach.V4?.Ports.Any(p => p.Outcome == ProbeOutcome.Answered) == true;
        var v6Answered = reach.V6?.Ports.Any(p => p.Outcome == ProbeOutcome.Answered) == true;

        // The outcome order below is: both families answered, then IPv4 alone, then IPv6 alone as
        // Caution. With nothing answering, a user who asked for ports to be opened gets Bad, split
        // by whether any mapping succeeded; otherwise nothing answering on the line as it is only
        // earns Caution.
        var mapped = reach.Mappings.Any(m => m.Done);

        (finding.Outcome, finding.Summary) = (v4Answered, v6Answered) switch
        {
            (true, true) => (Outcome.Good, "ReachBoth"),
            (true, false) => (Outcome.Good, "ReachV4"),
            (false, true) => (Outcome.Caution, "ReachV6Only"),
            _ when reach.Choice == ReachChoice.OpenPorts && mapped => (Outcome.Bad, "ReachBlockedAfterMapping"),
            _ when reach.Choice == ReachChoice.OpenPorts => (Outcome.Bad, "ReachNoMapping"),
            _ => (Outcome.Caution, "ReachNothingAsIs"),
        };

        // Each attempted mapping gets a row with its external port, the protocol used and the
        // error code, whether it succeeded or not.
        foreach (var mapping in reach.Mappings)
            finding.WithKey("FactMapping", mapping.Done ? "ValueMapped" : "ValueNotMapped", mapping.ExternalPort.ToString(CultureInfo.InvariantCulture), mapping.Via.ToString(), mapping.Error.ToString(CultureInfo.InvariantCulture));

        // The value key is built from the probe outcome's enum name, e.g. "ProbeAnswered".
        foreach (var port in reach.V4?.Ports ?? [])
            finding.WithKey("FactReachV4", $"Probe{port.Outcome}", port.Port.ToString(CultureInfo.InvariantCulture));

        foreach (var port in reach.V6?.Ports ?? [])
            finding.WithKey("FactReachV6", $"Probe{port.Outcome}", port.Port.ToString(CultureInfo.InvariantCulture));

        // A family with no results but a refusal gets a refusal row; "no-listener" becomes
        // "RefusalNoListener" through Pascal.
        if (reach.V4 is null && reach.V4Refusal is not null)
            finding.WithKey("FactReachV4", $"Refusal{Pascal(reach.V4Refusal)}");

        if (reach.V6 is null && reach.V6Refusal is not null)
            finding.WithKey("FactReachV6", $"Refusal{Pascal(reach.V6Refusal)}");

        if (reach.Hairpin is not null)
            finding.WithKey("FactHairpin", reach.Hairpin.Value ? "ValueHairpinYes" : "ValueHairpinNo");

        // The route back to the device is measured, never advertised — the router's UPnP
        // answers say nothing about it.
        var back = reach.V4?.Route ?? reach.V6?.Route ?? [];
        // Each hop shows its name, else its address, else "*".
        if (back.Count > 0)
        {
            finding.With("FactRouteBack", string.Join(" → ", back.Select(h => h.Name ?? h.Address ?? "*")));
        }

        // A refused connection on port 80 or 443 while no mapping was opened means some device did
        // answer that port, so a hint is added.
        if (reach.V4?.Ports.Any(p => p.Outcome == ProbeOutcome.Refused && p.Port is 80 or 443) == true
            && !mapped)
        {
            finding.WithKey("FactHint", "HintSomethingAnswers");
        }

        return finding;
    }

    public static Finding Mail(MailReport? mail, bool hasV4)
    {
        var finding = new Finding { Id = CheckId.Mail };

        // The IPv4 test runs first, so the mail check reads Unknown when there is no IPv4, even if
        // a mail report exists.
        if (!hasV4)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "MailNoIpv4";
            return finding;
        }

        if (mail is null)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "MailUnknown";
            return finding;
        }

        // Listed entries fall into three groups: specific lists, residential lists and
        // network-wide lists; an entry marked both residential and wide appears in the last two.
        var lists = mail.Listings.Where(l => l.State == ListingState.Listed && !l.Residential && !l.Wide).ToList();
        var residential = mail.Listings.Where(l => l.State == ListingState.Listed && l.Residential).ToList();
        // The ladder below takes the first match: a blocked port 25, a specific listing, a
        // residential listing, a network-wide listing, no reverse name, a reverse name that looks
        // dynamic, and then only an open port 25 counts as clean; anything left is Unknown.
        var wide = mail.Listings.Where(l => l.State == ListingState.Listed && l.Wide).ToList();

        (finding.Outcome, finding.Summary) =
            mail.Port25 == PortState.Blocked ? (Outcome.Bad, "MailBlocked")
            : lists.Count > 0 ? (Outcome.Bad, "MailListed")
            : residential.Count > 0 ? (Outcome.Caution, "MailResidential")
            : wide.Count > 0 ? (Outcome.Caution, "MailNetworkListed")
            : mail.ReverseName is null ? (Outcome.Caution, "MailNoName")
            : mail.ReverseLooksDynamic ? (Outcome.Caution, "MailDynamicName")
            : mail.Port25 == PortState.Open ? (Outcome.Good, "MailClean")
            : (Outcome.Unknown, "MailUnknown");

        // The summary names the specific lists when there are any, otherwise the network-wide
        // ones; residential listings add no argument.
        if (lists.Count > 0)
            finding.Args = [string.Join(", ", lists.Select(l => l.List))];
        else if (wide.Count > 0)
            finding.Args = [string.Join(", ", wide.Select(l => l.List))];

        // The banner argument is an empty string when no banner was read.
        finding.WithKey("FactPort25", mail.Port25 switch
        {
            PortState.Open => "ValuePort25Open",
            PortState.Blocked => "ValuePort25Blocked",
            _ => "ValueCantTell",
        }, mail.Banner ?? "");

        // The reverse-name look and its confirmation are shown only when a reverse name exists.
        if (mail.ReverseName is null)
        {
            finding.WithKey("FactReverseName", "ValueNoReverse");
        }
        else
        {
            finding.With("FactReverseName", mail.ReverseName);
            finding.WithKey("FactReverseLooks", mail.ReverseLooksDynamic ? "ValueLooksHome" : "ValueLooksServer");
            finding.WithKey("FactReverseConfirmed", mail.ReverseConfirmed ? "ValueYes" : "ValueNo");
        }

        // Every listing gets a row, not only listed ones. For a listed entry, residential takes
        // precedence over wide, and any state other than Listed or NotListed reads as the resolver
        // being unable to tell.
        foreach (var listing in mail.Listings)
        {
            finding.Facts.Add(new Fact
            {
                Label = "FactList",
                Key = listing.State switch
                {
                    ListingState.Listed when listing.Residential => "ValueListedHome",
                    ListingState.Listed when listing.Wide => "ValueListedNetwork",
                    ListingState.Listed => "ValueListed",
                    ListingState.NotListed => "ValueNotListed",
                    _ => "ValueCantTellResolver",
                },
                Args = [listing.List, listing.Code ?? ""],
            });
        }

        return finding;
    }

    public static Finding Dns(DnsReport? dns)
    {
        // A hijack is Bad even if validation works; failed validation is Caution; only a confirmed
        // absence of hijacking together with validation is Good; a null report or unknown parts
        // read as Unknown.
        var finding = new Finding { Id = CheckId.Dns };

        (finding.Outcome, finding.Summary) = dns switch
        {
            { Hijacks: true } => (Outcome.Bad, "DnsHijack"),
            { Validates: false } => (Outcome.Caution, "DnsNoValidation"),
            { Hijacks: false, Validates: true } => (Outcome.Good, "DnsGood"),
            _ => (Outcome.Unknown, "DnsUnknown"),
        };

        if (dns is null)
            return finding;

        // At most three resolvers are shown.
        if (dns.Resolvers.Count > 0) 
            finding.With("FactDns", string.Join(", ", dns.Resolvers.Take(3)));

        // Each of the following rows appears only when that part of the report is known rather
        // than null.
        if (dns.Validates is { } v) 
            finding.WithKey("FactDnssec", v ? "ValueDnssecYes" : "ValueDnssecNo");

        if (dns.Hijacks is { } hijacked) 
            finding.WithKey("FactMissingNames", hijacked ? "ValueHijacked" : "ValueAnsweredMissing");

        if (dns.Ipv6Names is { } v6)
            finding.WithKey("FactIpv6Names", v6 ? "ValueYes" : "ValueNo");

        return finding;
    }

    public static Finding Speed(SpeedReport speed)
    {
        var finding = new Finding { Id = CheckId.Speed };

        // A limited test returns before any number is reported.
        if (speed.Limited)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "SpeedLimited";
            return finding;
        }

        // A download of zero or less counts as a failed test; the upload is not checked, so a zero
        // upload still appears in the result.
        if (speed.DownMbps <= 0)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "SpeedFailed";
            return finding;
        }

        // No percentage-of-advertised and no good/bad judgement; this is just the number.
        finding.Outcome = Outcome.Info;
        finding.Summary = "SpeedResult";
        // The "0.#" format keeps at most one decimal place: 93.46 becomes "93.5", and 100 becomes
        // "100".
        finding.Args =
        [
            speed.DownMbps.ToString("0.#", CultureInfo.InvariantCulture),
            speed.UpMbps.ToString("0.#", CultureInfo.InvariantCulture),
        ];

        finding.WithKey("FactDownload", "ValueMbpsDecimal", speed.DownMbps.ToString("0.#", CultureInfo.InvariantCulture));
        finding.WithKey("FactUpload", "ValueMbpsDecimal", speed.UpMbps.ToString("0.#", CultureInfo.InvariantCulture));
        // The sample sizes are divided by 1024 * 1024 to give mebibytes.
        finding.WithKey(
            "FactSample",
            "ValueSample",
            (speed.DownBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture),
            (speed.UpBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture));

        // A round-trip time of zero is taken as not measured.
        if (speed.RoundTripMs > 0) 
            finding.WithKey("FactRoundTrip", "ValueMilliseconds", speed.RoundTripMs.ToString(CultureInfo.InvariantCulture));

        return finding;
    }

    public static Finding Device(DeviceReport device)
    {
        var finding = new Finding { Id = CheckId.Device };

        // A device is small with fewer than two cores, under 1800 MB of memory, or a known free
        // disk under 20 GB; zero free disk counts as unknown rather than full. In the switch below
        // a phone wins over small, small wins over battery, and anything else is Good.
        var small = device.Cores < 2 || device.MemoryMb < 1800 || device.FreeDiskGb is > 0 and < 20;

        (finding.Outcome, finding.Summary) = device switch
        {
            { Kind: DeviceKind.Phone } => (Outcome.Caution, "DevicePhone"),
            _ when small => (Outcome.Caution, "DeviceSmall"),
            { OnBattery: true } => (Outcome.Info, "DeviceLaptop"),
            _ => (Outcome.Good, "DeviceGood"),
        };

        finding.With("FactSystem", device.System);
        finding.WithKey("FactCores", "ValueCount", device.Cores.ToString(CultureInfo.InvariantCulture));
        // Memory is shown in GB with one decimal place: 8192 MB gives "8", and 1536 MB gives
        // "1.5".
        finding.WithKey("FactMemory", "ValueGb", Math.Round(device.MemoryMb / 1024.0, 1).ToString("0.#", CultureInfo.InvariantCulture));

        // Free disk is reported only when it is positive.
        if (device.FreeDiskGb > 0)
            finding.WithKey("FactDisk", "ValueGbFree", device.FreeDiskGb.ToString(CultureInfo.InvariantCulture));

        if (device.OnBattery is not null)
            finding.WithKey("FactBattery", device.OnBattery.Value ? "ValueYes" : "ValueNo");

        return finding;
    }

    public static Finding History(BeltaVik.Core.History.HistorySummary summary)
    {
        var finding = new Finding { Id = CheckId.History, Outcome = Outcome.Info };
        // The first date is formatted with the invariant culture so it reads the same in every
        // locale.
        var since = summary.Since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // With one check or fewer, the history has nothing to compare, so the finding returns
        // without counts or facts.
        if (summary.Checks <= 1)
        {
            finding.Summary = "HistoryFirst";
            return finding;
        }
        else
        {
            finding.Summary = summary.Changes == 0 ? "HistoryStable" : "HistoryChanged";
            finding.Args =
            [
                summary.Checks.ToString(CultureInfo.InvariantCulture),
                since,
                summary.Changes.ToString(CultureInfo.InvariantCulture),
            ];
        }

        finding.WithKey("FactChecks", "ValueCount", summary.Checks.ToString(CultureInfo.InvariantCulture));
        // The date goes in as a Date fact rather than as a value key.
        finding.Facts.Add(new Fact { Label = "FactSince", Date = since });
        finding.WithKey("FactAddressesSeen", "ValueCount", summary.AddressesSeen.ToString(CultureInfo.InvariantCulture));

        return finding;
    }

    /// <summary>
    /// Registered or measured, whichever this provider has on file for the fact in question —
    /// recorded ones stand when both are known, and a measured value is only ever shown when
    /// the registry has nothing. A registered figure carries no agreement count.
    /// </summary>
    private static string? AddFact(
        Finding finding,
        string label,
        string prefix,
        ProviderFact? fact,
        ObservedFact? seen,
        string? month)
    {
        // A registered value is always shown and the observed one ignored; the registered fact
        // carries its price, source, basis and date but no agreement count.
        if (fact?.Value is { } recorded)
        {
            finding.Facts.Add(
                new Fact
                {
                    Label = label,
                    Key = prefix + Pascal(recorded),
                    Amount = fact.Price,
                    Currency = fact.Currency,
                    Link = fact.Source,
                    Basis = fact.Basis is null ? null : "Basis" + Pascal(fact.Basis),
                    Date = fact.Date,
                });

            // The returned value is PascalCased so callers can compare it with names such as
            // "Shared" or "Blocked"; null means neither source had a value.
            return Pascal(recorded);
        }

        // A measured value is shown only when the registry has none.
        if (seen?.Value is not { } measured)
            return null;

        // A measured fact is tagged "BasisChecks" with how many checks agreed out of how many, and
        // the month it refers to goes in as its date.
        finding.Facts.Add(
            new Fact
            {
                Label = label,
                Key = prefix + Pascal(measured),
                Basis = "BasisChecks",
                Agree = seen.Agree,
                Of = seen.Of,
                Date = month,
            });

        return Pascal(measured);
    }
        
    /// <summary>
    /// Any answer other than Answered or Refused, including none, reads as silent.
    /// </summary>
    private static string AnswerKey(Answer answer) => answer switch
    {
        Answer.Answered => "ValueAnswered",
        Answer.Refused => "ValueRefused",
        _ => "ValueSilent",
    };

    /// <summary>
    /// Splits on hyphens and uppercases each piece's first letter, leaving the rest untouched:
    /// "blocked-on-request" becomes "BlockedOnRequest". Empty pieces from doubled hyphens add
    /// nothing.
    /// </summary>
    private static string Pascal(string value) => string.Concat(
        value.Split('-').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));

    /// <summary>
    /// The provider's own name when the registry knows one, otherwise honest about
    /// knowing only the number. A holder is named rather than abbreviated, and not
    /// uppercased on the way through.
    /// </summary>
    private static string Display(AsnEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.Name) ? entry.Name : $"AS{entry.Number}";

    /// <summary>
    /// Gives "Name (AS64500)", or "AS64500 (AS64500)" when the registry has no name.
    /// </summary>
    private static string Describe(AsnEntry entry) => $"{Display(entry)} (AS{entry.Number})";

    /// <summary>
    /// A network name is the registry's own label for a block of addresses, and a country
    /// is where the holder registered it — the country may be absent on any given record.
    /// </summary>
    private static string? Describe(RegistryBlock? block) => block is null
        ? null
        : string.IsNullOrEmpty(block.Country)
            ? block.Name
            : $"{block.Name} ({block.Country})";

    /// <summary>
    /// A blank make or label yields the other one. A label that already contains the first word of
    /// the make, compared case-insensitively, is used alone: the make "Acme Networks" with the
    /// label "acme X1" gives "acme X1". Otherwise the make and label are joined with a space.
    /// </summary>
    private static string? Join(string? make, string? label)
    {
        if (string.IsNullOrWhiteSpace(make))
            return label;

        if (string.IsNullOrWhiteSpace(label))
            return make;

        if (label.Contains(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            return label;

        return make + " " + label;
    }
}
