/*
 * Converts the probe outcomes of one run into `Finding` records, one static method per check, each
 * a pure function of its arguments with no shared state. Every method starts a `Finding` with its
 * `CheckId`, picks an `Outcome` and a summary resource key, then attaches labelled facts through
 * `With`, `WithKey` or `Facts.Add`. `NatOf` is the common classifier behind `Addresses` and `Nat`,
 * and `Nat` returns the kind it chose so a caller can hand it to `Behaviour`. `Provider` also
 * reads the run's own NAT and mail results to mark where the filed provider data disagrees with
 * what this line showed. The private helpers turn hyphenated data values into key suffixes with
 * `Pascal` and shape names for display.
 */
using System.Globalization;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
/// The verdicts ADR 009 and 013 describe. Each one is a pure function of its probe outcome, so it can be
/// tested against a synthetic one in milliseconds and without a network connection.
///
/// A verdict is either <strong>good</strong>, <strong>caution</strong> or <strong>bad</strong>, and says whether
/// anyone should act. Everything that can only be reported stays
/// <see cref="Outcome.Info"/> or <see cref="Outcome.Unknown"/>, because a tool that could be wrong about a fact
/// must not be allowed to be alarming about it.
///
/// <para>
/// The summaries are resource keys with their arguments carried alongside rather than rendered here. The
/// report model must stay free of Avalonia and of localised strings, so that the same assembly serves the
/// desktop, the browser view and the snapshot tests. See ADR 045.
/// </para>
/// </summary>
public static class Verdicts
{
    // ─── Layer 0 — transport ─────────────────────────────────────────────────

    /// <summary>Everything past Layer 0 needs the internet; saying which kind of <em>not</em> connected is the point.</summary>
    public static Finding Online(OnlineReport report, LocalSnapshot local)
    {
        var finding = new Finding { Id = CheckId.Online };
        // Only `Online` is `Good`. Both redirect states, `Rewritten` and `Captive`, are `Caution`
        // and record the portal they led to as `FactRedirectedTo`.
        switch (report.State)
        {
            case OnlineState.Online: finding.Outcome = Outcome.Good; finding.Summary = "OnlineGood"; break;
            case OnlineState.Rewritten: finding.Outcome = Outcome.Caution; finding.Summary = "OnlineRewritten"; finding.With("FactRedirectedTo", report.Portal); break;
            case OnlineState.Captive: finding.Outcome = Outcome.Caution; finding.Summary = "OnlineCaptive"; finding.With("FactRedirectedTo", report.Portal); break;
            case OnlineState.NoNames:
                // A connection with no name service can reach by IP, which nothing an ordinary visit uses can.
                finding.Outcome = Outcome.Bad;
                // The summary separates "no active link at all" from "a link that cannot resolve
                // names". This lets the same `Bad` outcome be read differently.
                finding.Summary = local.Active is null ? "OnlineNoNetwork" : "OnlineNoNames";
                break;
            // Every other state, offline included, is `Bad`. The summary again depends on whether
            // the snapshot has an active link.
            default:
                finding.Outcome = Outcome.Bad;
                finding.Summary = local.Active is null ? "OnlineNoNetwork" : "OnlineOffline";
                break;
        }
        return finding;
    }

    public static Finding Connection(LocalSnapshot local, CellularReport? cellular, KnowledgeBase knowledge)
    {
        var link = local.Active;
        // Without an active link there is nothing to describe, so the result is a bare `Bad`
        // finding with no facts.
        if (link is null) return new Finding { Id = CheckId.Connection, Outcome = Outcome.Bad, Summary = "ConnectionNone" };

        // The connection itself is never rated. It is always `Info`, and only the summary key
        // varies with the link kind; any kind not listed falls to `ConnectionOther`.
        var finding = new Finding { Id = CheckId.Connection, Outcome = Outcome.Info,
            Summary = link.Kind switch { LinkKind.Wifi => "ConnectionWifi", LinkKind.Cable => "ConnectionCable", LinkKind.Mobile => "ConnectionMobile", _ => "ConnectionOther" } };
        finding.With("FactAdapter", link.Name);
        // The link speed is shown only when positive. A zero or negative value means it was not
        // reported, so the fact is left out.
        if (link.SpeedMbps > 0) finding.WithKey("FactLinkSpeed", "ValueMbps", link.SpeedMbps.ToString(CultureInfo.InvariantCulture));
        finding.With("FactLocalAddress", local.LocalV4);
        var v6 = local.GlobalV6;
        // Each global IPv6 address goes on its own line of a single fact.
        if (v6.Count > 0) finding.With("FactLocalIpv6", string.Join("\n", v6));
        // The snapshot's IPv4 gateway is preferred. When it has none, the first gateway listed on
        // the link is used.
        finding.With("FactGateway", local.GatewayV4 ?? link.Gateways.FirstOrDefault());
        // At most the first three resolvers are listed, comma-separated.
        if (local.Dns.Count > 0) finding.With("FactDns", string.Join(", ", local.Dns.Take(3)));

        if (cellular is not null)
        {
            // The code is the network itself and cannot be argued with, so it is what names the operator when
            // the operating system has nothing to say. The name the register gives it is a guess made from
            // one, so a name the operating system did give wins over it and the code stays beside it.
            var name = string.IsNullOrWhiteSpace(cellular.Operator)
                ? knowledge.CarrierFor(cellular.NetworkCode) ?? cellular.Carrier
                : cellular.Operator.Trim();
            // A network code of five or more characters is split after its third character, so
            // "12345" reads "123 45". A shorter code yields no code at all.
            var code = cellular.NetworkCode is { Length: >= 5 } c ? c[..3] + " " + c[3..] : null;
            // Both name and code give "Name (123 45)". Only one of them gives that one alone.
            finding.With("FactOperator", code is null ? name : name is null ? code : $"{name} ({code})");
            finding.With("FactRadio", cellular.Radio);
            // Roaming is reported only when the report knows it. A null `Roaming` adds nothing.
            if (cellular.Roaming is { } r) finding.WithKey("FactRoaming", r ? "ValueYes" : "ValueNo");
        }
        return finding;
    }

    // ─── Layer 1 — addresses ─────────────────────────────────────────────────

    /// <param name="v4">The address the shortest probe saw it arrive from, or <c>null</c>.</param>
    /// <param name="v6">The address the web saw it arrive from over IPv6, or <c>null</c>.</param>
    public static Finding Addresses(string? v4, string? v6, LocalSnapshot local, RouterReport? router)
    {
        // The outcome depends only on which families were seen. Both is `Good`, either one alone
        // is `Caution`, and neither is `Unknown`.
        var finding = new Finding { Id = CheckId.Addresses };
        (finding.Outcome, finding.Summary) = (v4, v6) switch
        {
            (not null, not null) => (Outcome.Good, "AddressesBoth"),
            (not null, null) => (Outcome.Caution, "AddressesV4Only"),
            (null, not null) => (Outcome.Caution, "AddressesV6Only"),
            _ => (Outcome.Unknown, "AddressesNone"),
        };
        // The public IPv4 comes with who holds it. `NatOf` classifies the line, and `Holder` maps
        // that to on this device, shared with the provider's customers, or shared at home.
        if (v4 is not null)
        {
            finding.With("FactPublicV4", v4);
            finding.WithKey("FactWhoHasIt", Holder(NatOf(local, router, v4)));
        }
        if (v6 is not null)
        {
            finding.With("FactPublicV6", v6);
            // A v6 address with no v4 behind it is usually a tethered link (which is also IPv6-only), so
            // saying which device that matters for is part of the answer.
            var heldLocally = local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v6)) == true;
            // `heldLocally` is true only when the active link itself carries the IPv6 address the
            // web saw. Otherwise the address belongs to some other device on the way out.
            finding.WithKey("FactWhoHasIpv6", heldLocally ? "ValueOnThisDevice" : "ValueIpv6NotThisDevice");
        }
        return finding;
    }

    // ─── Layer 2 — provider ──────────────────────────────────────────────────

    public static Finding Provider(
        KnowledgeBase knowledge,
        AsnEntry? v4,
        AsnEntry? v6,
        RegistryBlock? blockV4,
        RegistryBlock? blockV6,
        bool anyAddress,
        bool mobile,
        RunReport? run = null)
    {
        // Three guards run in order, each ending with `Unknown`: no public address at all, no AS
        // table to look it up in, and no AS entry for either family.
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
        // The IPv4 entry names the provider whenever there is one, and IPv6 is used only as a
        // fallback.
        var entry = v4 ?? v6;
        if (entry is null)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ProviderNotFound";
            return finding;
        }

        // `profile` holds the filed data for the AS number. `seen` holds what earlier checks
        // observed for it, kept separately for mobile.
        var profile = knowledge.ProviderFor(entry.Number);
        var seen = knowledge.ObservedFor(entry.Number, mobile);
        // On a phone the carrier’s own figures come out of a chart built from addresses people on that network
        // were seen holding, so a figure filed there would simply restate itself back.
        var reference = mobile && seen is not null ? null : profile;
        // The provider is always `Info`. `ProviderUnlisted` applies when neither source knows the
        // number, and `ProviderListedMobile` applies on a mobile line with no observations yet.
        finding.Outcome = Outcome.Info;
        finding.Summary = profile is null && seen is null ? "ProviderUnlisted"
            : mobile && seen is null ? "ProviderListedMobile" : "ProviderListed";
        // The single argument is the profile's name, otherwise the entry's own name, otherwise
        // "AS" with its number.
        finding.Args = [profile?.Name ?? Display(entry)];
        finding.With("FactNetwork", Describe(entry));
        // A separate IPv6 network is shown only when both families resolved and their AS numbers
        // differ.
        if (v6 is not null && v4 is not null && v6.Number != v4.Number)
            finding.With("FactNetworkIpv6", Describe(v6));
        // The block fact follows the same family as the entry chosen above: IPv4 when there is
        // one, otherwise IPv6.
        Block(finding, "FactBlock", v4 is not null ? blockV4 : blockV6);
        // A second block line for IPv6 appears only when its name or status differs from the IPv4
        // block, so an identical block is not printed twice.
        if (v4 is not null && blockV6 is not null && (blockV6.Name != blockV4?.Name || blockV6.Status != blockV4?.Status))
            Block(finding, "FactBlockIpv6", blockV6);
        // Each upstream reads "Name (ASn)". Where no name is known it falls back to "ASn (ASn)".
        var upstreams = knowledge.NetworkFor(entry.Number)?.Upstreams ?? [];
        if (upstreams.Count > 0) finding.With("FactUpstreams",
            string.Join("\n", upstreams.Select(u => $"{knowledge.NameOf(u) ?? "AS" + u} (AS{u})")));
        // Without filed or observed data there are no addressing facts to add, so the finding ends
        // here.
        if (reference is null && seen is null) return finding;

        // One addressing fact per family, from the profile where it has one and otherwise from what was seen.
        var v4Kind = AddFact(finding, "FactProviderIpv4", "ProviderIpv4", reference?.Ipv4, seen?.Ipv4, seen?.To);
        // “This line” is added where what the tests found the line to be contradicts the tier filed for it:
        // a shared tier on a line that holds its own address, or a public tier on a line that shares one.
        var holder = Holder(run?.Nat ?? NatKind.Unknown);
        // These two flags split the run's measured NAT into a shared address and an address of its
        // own. `Unknown` and `NoIpv4` belong to neither, so they never trigger the note below.
        var shared = run?.Nat is NatKind.Shared or NatKind.Translated;
        var own = run?.Nat is NatKind.Direct or NatKind.HomeRouter or NatKind.DoubleNat;
        // For example, a profile tier of "shared-ports" (returned as "SharedPorts") on a run
        // measured as `HomeRouter` adds `FactThisLine` with "ValueSharedAtHome".
        if ((v4Kind is "Shared" or "SharedPorts") && own
            || (v4Kind is "PublicDynamic" or "Public") && shared)
            finding.WithKey("FactThisLine", holder);
        // The public-address option exists only in filed data, so no observed value or month is
        // passed.
        AddFact(finding, "FactProviderPublic", "ProviderPublic", reference?.PublicAddress, null, null);
        AddFact(finding, "FactProviderIpv6", "ProviderIpv6", reference?.Ipv6, seen?.Ipv6, seen?.To);
        // The returned tier key for port 25 is compared below with what the mail probe actually
        // measured on this run.
        var port25 = AddFact(finding, "FactProviderPort25", "ProviderPort25", reference?.Port25, seen?.Port25, seen?.To);
        if (run is not null)
        {
            // A port measured open where the data says blocked or closed is noted, with the
            // server's banner. A port measured blocked where the data says open is noted too. Any
            // other combination adds nothing.
            if (run.Mail?.Port25 == PortState.Open && port25 is "Blocked" or "BlockedOnRequest" or "Closed")
                finding.WithKey("FactThisLine", "ValuePort25Open", run.Mail.Banner ?? "");
            else if (run.Mail?.Port25 == PortState.Blocked && port25 == "Open")
                finding.WithKey("FactThisLine", "ValuePort25Blocked");
        }
        // The provider sheet is added as a linked fact, and only from the reference profile.
        if (reference?.Sheet is not null)
            finding.Facts.Add(new Fact { Label = "FactProviderSheet", Key = "ValueOpenSheet",
                Link = reference.Sheet });
        return finding;
    }

    // ─── Layer 3 — gateway ───────────────────────────────────────────────────

    public static Finding Router(RouterReport? router, LocalSnapshot local)
    {
        // Without a router report or a gateway, the router is `Info`. Past that guard, any mapping
        // made is `Good`, answers without a mapping are `RouterRefuses`, and no answers at all are
        // `RouterSilent`, both `Caution`.
        var finding = new Finding { Id = CheckId.Router };
        if (router is null || router.Gateway is null)
        {
            finding.Outcome = Outcome.Info;
            finding.Summary = local.Active?.Kind == LinkKind.Mobile ? "RouterMobile" : "RouterNone";
            return finding;
        }
        (finding.Outcome, finding.Summary) = (router.AnyMapping, router.AnyAnswer) switch
        {
            (true, _) => (Outcome.Good, "RouterOpens"),
            (false, true) => (Outcome.Caution, "RouterRefuses"),
            _ => (Outcome.Caution, "RouterSilent"),
        };
        // `Join` keeps the make from being printed twice when the product label already starts
        // with it.
        finding.With("FactRouter", Join(router.Make, router.Label));
        finding.With("FactGateway", router.Gateway);
        // The second UPnP argument is the error code when the router refused. In every other state
        // it is the version number.
        finding.WithKey("FactUpnp", AnswerKey(router.Upnp),
            router.Upnp == Answer.Refused ? router.UpnpError.ToString(CultureInfo.InvariantCulture) : router.UpnpVersion.ToString(CultureInfo.InvariantCulture));
        // The NAT-PMP and PCP result codes are passed whatever the answer was.
        finding.WithKey("FactNatPmp", AnswerKey(router.NatPmp), router.NatPmpResult.ToString(CultureInfo.InvariantCulture));
        finding.WithKey("FactPcp", AnswerKey(router.Pcp), router.PcpResult.ToString(CultureInfo.InvariantCulture));
        finding.With("FactRouterWan", router.WanAddress);
        return finding;
    }

    // ─── Layer 4 — NAT ───────────────────────────────────────────────────────

    /// <summary>
    /// Whether this device is behind a translation, and where. The line of Layer 4 that says whether
    /// opening ports is worth anything at all: nothing the router or the operator says can overrule it,
    /// because a forwarding rule on a device that is not the one that holds the address does nothing.
    /// </summary>
    public static (Finding Finding, NatKind Kind) Nat(LocalSnapshot local, RouterReport? router, string? v4, string? v6, List<Hop> hops)
    {
        // The kind decides the outcome. `Direct` and `HomeRouter` are `Good`, `DoubleNat` is
        // `Caution`, `Shared` and `Translated` are `Bad`, `NoIpv4` is `Info`, and anything else is
        // `Unknown`.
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
        // What was consulted, so the verdict can be checked rather than taken on trust: the hops before the
        // first public one, and whether any of them lies in a translation's shared range.
        var route = Route.BeforeInternet(hops);
        // The route reads each hop's address, or "*" for a silent one, ending with the first
        // public hop or "…". For example: "A → * → B". With no hops the fact is omitted.
        if (hops.Count > 0)
            finding.With("FactRoute", string.Join(" → ", route.Select(h => h.Address ?? "*")
                .Append(hops.FirstOrDefault(h => h.Kind == AddressKind.Public)?.Address ?? "…")));
        // The shared-range hint is given only when the classification itself failed, as a clue for
        // the reader.
        if (kind == NatKind.Unknown && route.Any(h => h.Kind == AddressKind.Shared))
            finding.WithKey("FactHint", "HintSharedHop");
        // Held under a v4 address it shares with others, the line out over IPv6 is still there and asks
        // nothing (RFC 6144). It is what turns a Bad or Unknown verdict into Caution below.
        var v6WayOut = v6 is not null
            && local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v6)) == true;
        // The IPv6 fact is added only when an IPv6 address was seen, and says whether the device
        // holds it directly.
        if (v6 is not null)
            finding.WithKey("FactIpv6", v6WayOut ? "ValueIpv6Direct" : "ValueIpv6Translated");
        // For example, `Shared` is `Bad`, but when the active link holds the IPv6 address it
        // becomes `Caution` with `FactWayOut`. `NoIpv4` is excluded because its `Info` outcome is
        // never `Bad` or `Unknown` anyway.
        if (v6WayOut && finding.Outcome is Outcome.Bad or Outcome.Unknown && kind is not NatKind.NoIpv4)
        {
            finding.Outcome = Outcome.Caution;
            finding.WithKey("FactWayOut", "ValueIpv6Way");
        }
        return (finding, kind);
    }

    /// <summary>What a shared line calls whoever holds it, so a served page and a decision name it the same (ADR 025).</summary>
    private static string Holder(NatKind kind) => kind switch
    {
        NatKind.Direct => "ValueOnThisDevice",
        NatKind.Shared or NatKind.Translated => "ValueSharedProvider",
        _ => "ValueSharedAtHome",
    };

    /// <summary>Where this device is relative to its address's owner, in the vocabulary the decisions speak (ADR 049).</summary>
    public static NatKind NatOf(LocalSnapshot local, RouterReport? router, string? v4)
    {
        // The checks run from most to least certain. No IPv4 at all comes first, then the public
        // address sitting on this device's own link.
        if (v4 is null) return NatKind.NoIpv4;
        if (local.Active?.Addresses.Any(a => Net.Addresses.SameAddress(a, v4)) == true) return NatKind.Direct;

        // A tethered handset’s address is drawn from private or shared space, so the first hop is the
        // sharing point and there may be no second one at all. It is still a translator shared with others
        // (ADR 025); calling it plainly a home router would record a sharing that a change of towers makes
        // into nothing.
        var localV4 = Net.Addresses.Parse(local.LocalV4);
        // This tethered case needs all three conditions: no router found, a private or shared
        // local address, and a mobile link.
        if (router?.Gateway is null && localV4 is not null
            && Net.Addresses.Classify(localV4) is AddressKind.Private or AddressKind.Shared
            && local.Active?.Kind == LinkKind.Mobile)
            return NatKind.Shared;

        // From here on, the router's WAN address is what the public address is compared with.
        var wan = Net.Addresses.Parse(router?.WanAddress);
        // The same device with nothing between it and the internet: it holds a carrier-grade address, the
        // answer is a shared one, and there is no gateway to report because the phone has none.
        if (wan is null && localV4 is not null && Net.Addresses.Classify(localV4) == AddressKind.Shared)
            return NatKind.Shared;
        // Without a WAN address from the router, and outside the shared-address case just above,
        // nothing more can be told.
        if (wan is null) return NatKind.Unknown;
        // A WAN address equal to the public one means the home router itself holds the address.
        if (Net.Addresses.SameAddress(router!.WanAddress, v4)) return NatKind.HomeRouter;

        // A WAN address that differs from the public one is classified by its range. Shared space
        // means a provider's translator, private space means another router in between, and a
        // different public address means some translation beyond the router.
        return Net.Addresses.Classify(wan) switch
        {
            AddressKind.Shared => NatKind.Shared,
            AddressKind.Private => NatKind.DoubleNat,
            AddressKind.Public => NatKind.Translated,
            _ => NatKind.Unknown,
        };
    }

    // ─── Layer 5 — behaviour ─────────────────────────────────────────────────

    /// <summary>
    /// What kind of NAT this is, and how mappings are handed out. Actionable in one direction and
    /// one only: Endpoint-Independent is what games, calls, P2P and hole punching need.
    /// </summary>
    public static Finding Behaviour(StunReport stun, NatKind nat, bool ownNetwork)
    {
        // `ownNetwork` is tested first, so a run from inside the tool's own network is `Unknown`
        // whatever behaviour STUN reported.
        var finding = new Finding { Id = CheckId.Behaviour };
        (finding.Outcome, finding.Summary) = stun.Behaviour switch
        {
            _ when ownNetwork => (Outcome.Unknown, "ReachOwnNetwork"),
            NatBehaviour.None => (Outcome.Good, "BehaviourNone"),
            NatBehaviour.Easy => (Outcome.Good, "BehaviourEasy"),
            NatBehaviour.Hard => (Outcome.Caution, "BehaviourHard"),
            _ => (Outcome.Unknown, "BehaviourUnknown"),
        };
        // Each STUN fact reads "server → mapped address". It is null, and so presumably not shown,
        // when that server gave no mapping.
        finding.With("FactStunFirst", stun.FirstMapped is null ? null : $"{stun.FirstServer} → {stun.FirstMapped}");
        finding.With("FactStunSecond", stun.SecondMapped is null ? null : $"{stun.SecondServer} → {stun.SecondMapped}");
        // A local port of zero or less is treated as not known.
        finding.With("FactLocalPort", stun.LocalPort > 0 ? stun.LocalPort.ToString(CultureInfo.InvariantCulture) : null);

        var ports = stun.Ports;
        // Without port measurements, only the mapping facts above are reported.
        if (ports is null) return finding;

        if (ports.Pattern != PortPattern.Unknown)
        {
            // For example, a block size of 1024 gives 64512 / 1024 = 63 sharers, shown as "up to
            // 63". Blocks under 64 give no count. The count is also given only when the line was
            // classified as `Shared`.
            var lo = ports.Low.ToString(CultureInfo.InvariantCulture);
            var hi = ports.High.ToString(CultureInfo.InvariantCulture);
            finding.WithKey("FactPortSlice", ports.Pattern switch
            {
                PortPattern.Kept => "ValuePortsKept",
                PortPattern.InOrder => "ValuePortsInOrder",
                PortPattern.Block => "ValuePortsBlock",
                _ => "ValuePortsScattered",
            }, lo, hi);

            // The block size a translation hands out turns the slice seen above into a number of customers
            // sharing it: 65 536 less the well-known ports, divided by the block.
            if (nat == NatKind.Shared && ports.BlockSize >= 64)
                finding.WithKey("FactSharers", "ValueUpTo", (64512 / ports.BlockSize).ToString(CultureInfo.InvariantCulture));
        }
        // Hairpinning is reported only when measured. A null value adds nothing.
        if (ports.Hairpin is { } hairpin) finding.WithKey("FactHairpinExit", hairpin ? "ValueYes" : "ValueNo");

        // The lifetime measurement has not finished yet.
        if (!ports.LifetimeDone)
            finding.WithKey("FactMappingLife", "ValueMeasuring");
        // Kept at least this long and lost before that: the lifetime lies between the two.
        else if (ports.KeptAtLeast > 0 && ports.LostBefore > ports.KeptAtLeast)
            finding.WithKey("FactMappingLife", "ValueBetweenSeconds",
                ports.KeptAtLeast.ToString(CultureInfo.InvariantCulture),
                ports.LostBefore.ToString(CultureInfo.InvariantCulture));
        else if (ports.KeptAtLeast > 0)
            finding.WithKey("FactMappingLife", "ValueAtLeastSeconds",
                ports.KeptAtLeast.ToString(CultureInfo.InvariantCulture));
        else if (ports.LostBefore > 0)
            finding.WithKey("FactMappingLife", "ValueUnderSeconds",
                ports.LostBefore.ToString(CultureInfo.InvariantCulture));

        // A mapping lost within half a minute is too short-lived to be called good.
        if (ports.LifetimeDone && ports.LostBefore is > 0 and <= 30 && finding.Outcome == Outcome.Good)
            finding.Outcome = Outcome.Caution;
        // By here, a `Good` verdict whose mapping was lost within 30 seconds has been lowered to
        // `Caution`. For example, kept 20 seconds and lost before 25 reads "between 20 and 25" and
        // cautions. A still-running measurement never lowers the verdict.
        return finding;
    }

    // ─── Layer 6 — reachability ──────────────────────────────────────────────

    public static Finding Reach(ReachReport? reach, RunReport run)
    {
        var finding = new Finding { Id = CheckId.Reach };
        if (reach is null || reach.Choice == ReachChoice.Skip)
        {
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "ReachSkipped";
            return finding;
        }

        // Said once: the first refusal, whichever family gave it, is the one the summary reports.
        var refusal = reach.V4Refusal ?? reach.V6Refusal;
        // When neither family produced probe results, the refusal alone decides the summary, and
        // the outcome stays `Unknown`.
        var anyOutcome = reach.V4 is not null || reach.V6 is not null;
        if (!anyOutcome)
        {
            // For example, `RetryAfterSeconds` of 90 becomes ceil(1.5) = 2 minutes. A value of 0
            // is raised to 1 minute, so the user is never told to wait zero minutes.
            finding.Outcome = Outcome.Unknown;
            finding.Summary = refusal switch
            {
                "own-network" => "ReachOwnNetwork",
                "too-many" => "ReachTooMany",
                "no-listener" => "ReachNoListener",
                _ => "ReachUnavailable",
            };
            if (refusal == "too-many")
                finding.Args = [Math.Max(1, (int)Math.Ceiling(reach.RetryAfterSeconds / 60.0)).ToString(CultureInfo.InvariantCulture)];
            return finding;
        }

        // A family counts as reachable when at least one of its ports was found listening.
        var v4Listening = reach.V4?.Ports.Any(p => p.Outcome == ProbeOutcome.Reached) == true;
        var v6Listening = reach.V6?.Ports.Any(p => p.Outcome == ProbeOutcome.Reached) == true;
        // The verdict is chosen in this order. IPv4 listening is `Good` whatever IPv6 did, and
        // IPv6 alone is `Caution`. With neither, a failed attempt after mappings were made is
        // `Bad`, leaving the line as it is is `Bad`, and anything else is `Caution`.
        var anyMapping = reach.Mappings.Any(m => m.Done);
        (finding.Outcome, finding.Summary) = (v4Listening, v6Listening) switch
        {
            (true, true) => (Outcome.Good, "ReachBoth"),
            (true, false) => (Outcome.Good, "ReachV4"),
            (false, true) => (Outcome.Caution, "ReachV6Only"),
            _ when reach.Choice == ReachChoice.OpenPorts && anyMapping => (Outcome.Bad, "ReachBlockedAfterMapping"),
            _ when reach.Choice == ReachChoice.AsIs => (Outcome.Bad, "ReachNoMapping"),
            _ => (Outcome.Caution, "ReachNothingAsIs"),
        };

        // Every mapping attempt is listed, the failed ones included, with its external port, the
        // method used and its error code.
        foreach (var mapping in reach.Mappings)
            finding.WithKey("FactMapping", mapping.Done ? "ValueMapped" : "ValueNotMapped",
                mapping.ExternalPort.ToString(CultureInfo.InvariantCulture), $"{mapping.Via}", mapping.Error.ToString(CultureInfo.InvariantCulture));
        // The value key is "Probe" plus the outcome's enum name, for example "ProbeReached".
        foreach (var port in reach.V4?.Ports ?? [])
            finding.WithKey("FactReachV4", $"Probe{port.Outcome}", port.Port.ToString(CultureInfo.InvariantCulture));
        foreach (var port in reach.V6?.Ports ?? [])
            finding.WithKey("FactReachV6", $"Probe{port.Outcome}", port.Port.ToString(CultureInfo.InvariantCulture));
        // What a family's own refusal stopped before (ADR 039): only when its probe had to be skipped.
        if (reach.V4 is null && reach.V4Refusal is { } v4r)
            finding.WithKey("FactReachV4", "Refusal" + Pascal(v4r));
        // `Pascal` turns a hyphenated refusal into a key, so "own-network" becomes
        // "RefusalOwnNetwork".
        if (reach.V6 is null && reach.V6Refusal is { } v6r)
            finding.WithKey("FactReachV6", "Refusal" + Pascal(v6r));
        if (reach.Hairpin is { } h) finding.WithKey("FactHairpin", h ? "ValueHairpinYes" : "ValueHairpinNo");
        // The way back is taken from the IPv4 result when there is one, otherwise from IPv6. Each
        // hop shows its name, else its address, else "*".
        var route = reach.V4?.Route ?? reach.V6?.Route ?? [];
        if (route.Count > 0) finding.With("FactRouteBack", string.Join(" → ", route.Select(h => h.Name is { Length: > 0 } name ? name : h.Address is { Length: > 0 } address ? address : "*")));
        // Something answered the probe on a web port without the tool having asked for any mapping: the line
        // has its own interception.
        if (reach.V4?.Ports.Any(p => p.Outcome == ProbeOutcome.OpenNotYou && p.Port is 80 or 443) == true && anyMapping is false)
            finding.WithKey("FactHint", "HintSomethingAnswers");
        return finding;
    }

    // ─── Layer 7 — mail ──────────────────────────────────────────────────────

    public static Finding Mail(MailReport? mail, bool hasV4)
    {
        // The mail verdict needs a public IPv4 address. Without one the check ends at
        // `MailNoIpv4`.
        var finding = new Finding { Id = CheckId.Mail };
        if (!hasV4)
        {
            // None of the lists indexes IPv6 at all, so the question does not arise rather than being answered "no".
            finding.Outcome = Outcome.Unknown;
            finding.Summary = "MailNoIpv4";
            return finding;
        }
        // No report at all is the switch's last case below, with nothing to list.
        if (mail is null) { (finding.Outcome, finding.Summary) = (Outcome.Unknown, "MailUnknown"); return finding; }
        // Listings on residential or wide lists are kept out of `listed`, so only a listing of
        // this address itself makes the verdict `Bad`.
        var listed = mail.Listings.Where(l => l.State == ListingState.Listed && !l.Residential && !l.Wide).ToList();
        // The first matching case wins. A blocked port 25 outranks any listing, and a direct
        // listing outranks a residential one. Name problems are checked before network-wide
        // listings, and only an open port with none of these is `Good`.
        var network = mail.Listings.Where(l => l.State == ListingState.Listed && l.Wide).ToList();
        (finding.Outcome, finding.Summary) = mail switch
        {
            { Port25: PortState.Blocked } => (Outcome.Bad, "MailBlocked"),
            _ when listed.Count > 0 => (Outcome.Bad, "MailListed"),
            _ when mail.Listings.Any(l => l.State == ListingState.Listed && l.Residential) => (Outcome.Caution, "MailResidential"),
            { ReverseName: null } => (Outcome.Caution, "MailNoName"),
            { ReverseLooksDynamic: true } => (Outcome.Caution, "MailDynamicName"),
            _ when network.Count > 0 => (Outcome.Caution, "MailNetworkListed"),
            { Port25: PortState.Open } => (Outcome.Good, "MailClean"),
            _ => (Outcome.Unknown, "MailUnknown"),
        };
        // The argument names the lists involved, comma-separated, only for the two summaries that
        // need them.
        if (finding.Summary == "MailListed") finding.Args = [string.Join(", ", listed.Select(l => l.List))];
        else if (finding.Summary == "MailNetworkListed") finding.Args = [string.Join(", ", network.Select(l => l.List))];
        // The banner argument is always present, and empty when none was received.
        finding.WithKey("FactPort25", mail.Port25 switch { PortState.Open => "ValuePort25Open", PortState.Blocked => "ValuePort25Blocked", _ => "ValueCantTell" }, mail.Banner ?? "");
        // The reverse-name details are added only when a name exists. Otherwise a single "no
        // reverse" fact stands in for all three.
        if (mail.ReverseName is null) finding.WithKey("FactReverseName", "ValueNoReverse");
        else
        {
            finding.With("FactReverseName", mail.ReverseName);
            finding.WithKey("FactReverseLooks", mail.ReverseLooksDynamic ? "ValueLooksHome" : "ValueLooksServer");
            finding.WithKey("FactReverseConfirmed", mail.ReverseConfirmed ? "ValueYes" : "ValueNo");
        }
        // Every queried list appears, whatever its state. A missing code is passed as an empty
        // argument so the sentence keeps both of its slots.
        foreach (var listing in mail.Listings)
        {
            // Two parameters in the translation: the list and the code, passed where the sentence places
            // them, in either language's word order.
            finding.Facts.Add(new Fact { Label = "FactList", Key = listing.State switch
            {
                ListingState.Clean => "ValueNotListed",
                ListingState.Listed when listing.Residential => "ValueListedHome",
                ListingState.Listed when listing.Wide => "ValueListedNetwork",
                ListingState.Listed => "ValueListed",
                _ => "ValueCantTellResolver",
            }, Args = [listing.List, listing.Code ?? ""] });
        }
        return finding;
    }

    // ─── Layer 8 — resolver ──────────────────────────────────────────────────

    public static Finding Dns(DnsReport? dns)
    {
        // The order matters. Hijacking is `Bad` first, `Good` needs `Hijacks` to be false and not
        // merely unknown, and no validation is `Caution`. Any other combination, for example
        // validating with hijacking unknown, is `Unknown`.
        var finding = new Finding { Id = CheckId.Dns };
        (finding.Outcome, finding.Summary) = dns switch
        {
            { Hijacks: true } => (Outcome.Bad, "DnsHijack"),
            { Hijacks: false, Validates: true } => (Outcome.Good, "DnsGood"),
            { Validates: false } => (Outcome.Caution, "DnsNoValidation"),
            _ => (Outcome.Unknown, "DnsUnknown"),
        };
        if (dns is null) return finding;
        // At most three resolvers are listed. The three flag facts follow only for the flags the
        // report knows.
        if (dns.Resolvers.Count > 0) finding.With("FactDns", string.Join(", ", dns.Resolvers.Take(3)));
        if (dns.Validates is { } v) finding.WithKey("FactDnssec", v ? "ValueDnssecYes" : "ValueDnssecNo");
        if (dns.Hijacks is { } hj) finding.WithKey("FactMissingNames", hj ? "ValueHijacked" : "ValueAnsweredMissing");
        if (dns.Ipv6Names is { } six) finding.WithKey("FactIpv6Names", six ? "ValueYes" : "ValueNo");
        return finding;
    }

    // ─── Layer 9 — speed ─────────────────────────────────────────────────────

    public static Finding Speed(SpeedReport speed)
    {
        var finding = new Finding { Id = CheckId.Speed };
        // `Limited` is checked before the download figure, so a limited run is `SpeedLimited` even
        // when it did measure something.
        switch (speed)
        {
            case { Limited: true }:
                finding.Outcome = Outcome.Unknown; finding.Summary = "SpeedLimited";
                break;
            // A download of zero or less means the measurement failed, and no figures are shown.
            case { DownMbps: <= 0 }:
                finding.Outcome = Outcome.Unknown; finding.Summary = "SpeedFailed";
                break;
            default:
                // Info, not a coloured call: whether a speed is enough is the user's to say rather than the
                // tool's, and a good provider on a congested hour would otherwise read as weak. The round
                // trip gets no verdict at all.
                finding.Outcome = Outcome.Info; finding.Summary = "SpeedResult";
                // Download and upload go out as one-decimal strings, both as summary arguments and
                // as facts.
                finding.Args = [speed.DownMbps.ToOneDecimal(), speed.UpMbps.ToOneDecimal()];
                finding.WithKey("FactDownload", "ValueMbpsDecimal", speed.DownMbps.ToOneDecimal());
                finding.WithKey("FactUpload", "ValueMbpsDecimal", speed.UpMbps.ToOneDecimal());
                // Integer division by 1048576 gives whole mebibytes, rounded down. For example, 15
                // 000 000 bytes shows as 14.
                finding.WithKey("FactSample", "ValueSample", (speed.DownBytes / 1048576).ToString(CultureInfo.InvariantCulture), (speed.UpBytes / 1048576).ToString(CultureInfo.InvariantCulture));
                // A round trip of zero or less is omitted rather than shown as zero.
                if (speed.RoundTripMs > 0) finding.WithKey("FactRoundTrip", "ValueMilliseconds", speed.RoundTripMs.ToString(CultureInfo.InvariantCulture));
                break;
        }
        return finding;
    }

    // ─── Layer 10 — device ───────────────────────────────────────────────────

    public static Finding Device(DeviceReport device)
    {
        var finding = new Finding { Id = CheckId.Device };
        // A device counts as small with fewer than 2 cores, under 1800 MB of memory, or a free
        // disk between 0 and 20 GB. A zero disk figure is treated as unknown.
        var small = device is { Cores: < 2 } or { MemoryMb: < 1800 }
            || (device.FreeDiskGb is > 0 and < 20);
        (finding.Outcome, finding.Summary) = device switch
        {
            { Kind: DeviceKind.Phone } => (Outcome.Caution, "DevicePhone"),
            _ when small => (Outcome.Caution, "DeviceSmall"),
            { OnBattery: true } => (Outcome.Info, "DeviceLaptop"),
            _ => (Outcome.Good, "DeviceGood"),
        };
        // A phone is `Caution` before the size test is even applied. Battery power only makes the
        // device `Info`.
        finding.With("FactSystem", device.System);
        finding.WithKey("FactCores", "ValueCount", device.Cores.ToString(CultureInfo.InvariantCulture));
        // Memory is converted from MB to GB to one decimal, so 8192 MB shows as 8.0 GB.
        finding.WithKey("FactMemory", "ValueGb", Math.Round(device.MemoryMb / 1024.0, 1).ToOneDecimal());
        // The free-disk fact appears only when a positive figure was measured, the same rule the
        // size test uses.
        if (device.FreeDiskGb > 0) finding.WithKey("FactDisk", "ValueGbFree", device.FreeDiskGb.ToString(CultureInfo.InvariantCulture));
        // The battery fact appears only when the power source is known.
        if (device.OnBattery is { } b) finding.WithKey("FactBattery", b ? "ValueYes" : "ValueNo");
        return finding;
    }

    // ─── History ─────────────────────────────────────────────────────────────

    public static Finding History(History.HistorySummary summary)
    {
        // Info, deliberately: how much memory the tool has says nothing about this network and must never
        // colour a card the way a finding does.
        var finding = new Finding { Id = CheckId.History, Outcome = Outcome.Info };
        // The start date is formatted with the invariant culture in year-month-day order, so it
        // reads the same in any locale.
        var since = summary.Since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // With one stored run or fewer there is nothing to compare, so only `HistoryFirst` is
        // given, with no arguments.
        if (summary.Checks <= 1)
        {
            finding.Summary = "HistoryFirst";
            return finding;
        }
        // Any recorded change turns the summary from stable to changed. The outcome stays `Info`
        // either way.
        finding.Summary = summary.Changes == 0 ? "HistoryStable" : "HistoryChanged";
        // The argument order is check count, start date, change count. The translated sentence
        // depends on this order.
        finding.Args = [summary.Checks.ToString(CultureInfo.InvariantCulture), since, summary.Changes.ToString(CultureInfo.InvariantCulture)];
        finding.WithKey("FactChecks", "ValueCount", summary.Checks.ToString(CultureInfo.InvariantCulture));
        // The start date goes in the fact's `Date` field rather than as a translated value.
        finding.Facts.Add(new Fact { Label = "FactSince", Date = since });
        // How many distinct public addresses those runs were seen holding (ADR 053).
        finding.WithKey("FactAddressesSeen", "ValueCount", summary.AddressesSeen.ToString(CultureInfo.InvariantCulture));
        return finding;
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    /// <summary>Appends an addressing fact from whichever tier the data displays under and returns its tier key.</summary>
    private static string? AddFact(Finding finding, string label, string prefix, ProviderFact? fact, ObservedFact? seen, string? month)
    {
        // Filed profile data takes precedence. For example, prefix "ProviderIpv4" with value
        // "shared-ports" gives the key "ProviderIpv4SharedPorts", and "SharedPorts" is returned
        // for `Provider` to compare.
        if (fact?.Value is not null)
        {
            finding.Facts.Add(new Fact { Label = label, Key = prefix + Pascal(fact.Value), Amount = fact.Price,
                Currency = fact.Currency, Link = fact.Source,
                Basis = fact.Basis is null ? null : "Basis" + Pascal(fact.Basis), Date = fact.Date });
            return Pascal(fact.Value);
        }
        // Observed data is used only when the profile has no value. It carries "BasisChecks", how
        // many checks agreed out of how many, and the month. With neither source, nothing is added
        // and null is returned.
        if (seen?.Value is null) return null;
        finding.Facts.Add(new Fact { Label = label, Key = prefix + Pascal(seen.Value), Basis = "BasisChecks",
            Agree = seen.Agree, Of = seen.Of, Date = month });
        return Pascal(seen.Value);
    }

    /// <summary>
    /// Any answer other than answered or refused is reported as silent.
    /// </summary>
    private static string AnswerKey(Answer answer) => answer switch
    {
        Answer.Answered => "ValueAnswered",
        Answer.Refused => "ValueRefused",
        _ => "ValueSilent",
    };

    /// <summary>The name in the data, or the bare number where that is all there is (IN-007, AP.8.6: the convention).</summary>
    private static string Display(AsnEntry entry) =>
        string.IsNullOrWhiteSpace(entry.Name) ? $"AS{entry.Number}" : entry.Name;

    /// <summary>The convention's “ObjectName (ASN)” form (IN-038 test 11, AP.8.6).</summary>
    private static string Describe(AsnEntry entry) => $"{Display(entry)} (AS{entry.Number})";

    /// <summary>
    /// A block with a holder name is shown as that name, with its country when there is one.
    /// Otherwise it is described by its registry status.
    /// </summary>
    private static void Block(Finding finding, string label, RegistryBlock? block)
    {
        if (block is null) return;
        if (!string.IsNullOrEmpty(block.Name))
        {
            // The holder named beside its country (IN-038 test 11, AP.8.2: object name then country).
            finding.With(label, string.IsNullOrEmpty(block.Country) ? block.Name : $"{block.Name} ({block.Country})");
            return;
        }
        // A missing country is passed as an empty argument so the sentence still has its slot.
        var key = block.Status switch
        {
            BlockStatus.Allocated => "ValueBlockAllocated",
            BlockStatus.Assigned => "ValueBlockAssigned",
            BlockStatus.Reallocated => "ValueBlockReallocated",
            BlockStatus.Reassigned => "ValueBlockReassigned",
            _ => null,
        };
        // A status the catalogue has no sentence for says nothing, since its name would be a piece of
        // protocol vocabulary (ADR 016).
        if (key is not null) finding.WithKey(label, key, block.Country ?? "");
    }

    /// <summary>
    /// Manufacturer and product as they read together, without the second saying the first twice: some drivers
    /// already open their own name with it (“AVM FRITZ!Box”), and joining blindly would print it as
    /// “AVM AVM FRITZ!Box 4690” rather than catch that.
    /// </summary>
    private static string Join(string make, string label)
    {
        // When either part is blank, the other is returned alone.
        if (string.IsNullOrWhiteSpace(make)) return label;
        if (string.IsNullOrWhiteSpace(label)) return make;
        // Only the make's first word is looked for, anywhere in the label and ignoring case. For
        // example, make "Foo Corp" with label "FOO Box 1" returns just "FOO Box 1".
        if (label.Contains(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase)) return label;
        return $"{make} {label}";
    }

    /// <summary>
    /// Each hyphen-separated piece gets its first character upper-cased and keeps the rest
    /// unchanged, so "too-many" becomes "TooMany". Empty pieces from doubled hyphens add nothing.
    /// </summary>
    private static string Pascal(string value) =>
        string.Concat(value.Split('-').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
}
