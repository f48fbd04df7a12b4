using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
/// One use read back off what the tests measured. An output, not a step: the same measurement
/// answers every use.
/// </summary>
public class UseFinding
{
	public UseId Id { get; set; }
	public UseVerdict Verdict { get; set; }

	/// <summary>The wording key: the reason a verdict is what it is.</summary>
	public string Reason { get; set; }

	/// <summary>Own words, such as the provider's name, that belong inside <see cref="Reason"/>.</summary>
	public List<string> Args { get; set; } = new();

	/// <summary>What fixes it, when something has to change.</summary>
	public string? Advice { get; set; }
}

/// <summary>
/// Works out what <i>this</i> path can host: what the measurement says the way in is, cut against
/// what each use needs.
/// </summary>
public static class Uses
{
	public static List<UseFinding> Decide(RunReport run)
	{
		var v4 = InboundV4(run);
		var v6 = InboundV6(run);

		// Memory narrows one answer: an address only seen unchanged over several checks counts as stable.
		var stable = run.History is { Checks: >= 2, Changes: 0 };
		// A phone does not stay awake, so what it could host it cannot host around the clock.
		var phone = run.Device == DeviceKind.Phone;
		var who = run.Provider?.Name ?? (run.NetworkV4 ?? run.NetworkV6)?.Name ?? "";

		var web = new[]
		{
			Reachable(UseId.Website, v4, v6, run.Nat, who, webNeedsV4: true),
			Reachable(UseId.RemoteAccess, v4, v6, run.Nat, who),
			Reachable(UseId.Files, v4, v6, run.Nat, who),
			Reachable(UseId.GameServer, v4, v6, run.Nat, who, webNeedsV4: true)
		};

		// The fediverse rides on the website's answer, but it needs an address that stays put.
		var fediverse = new UseFinding
		{
			Id = UseId.Fediverse,
			Verdict = web[0].Verdict,
			Reason = web[0].Reason,
			Advice = web[0].Advice,
			Args = web[0].Args
		};
		if (fediverse.Verdict == UseVerdict.Possible && !stable)
		{
			fediverse.Verdict = UseVerdict.Workaround;
			fediverse.Reason = "UseReasonAddressMayChange";
			fediverse.Advice = "UseAdviceDynamicName";
		}

		List<UseFinding> all = [..web, fediverse, Mail(run, v4)];
		if (phone)
		{
			foreach (var f in all.Where(u => u.Verdict == UseVerdict.Possible
				&& u.Id is UseId.Website or UseId.Files or UseId.GameServer or UseId.Fediverse or UseId.Mail))
			{
				f.Verdict = UseVerdict.Workaround;
				f.Reason = "UseReasonPhone";
				f.Advice = "UseAdviceAlwaysOn";
			}
		}
		return all;
	}

	/// How reachable the way in over IPv4 is: ports measured open first, then a diagnosis whose
	/// mappings went through without anything reaching in, then what the NAT kind suggests.
	public static Inbound InboundV4(RunReport run)
	{
		var measured = run.Reach?.V4;
		if (measured != null)
		{
			if (measured.Ports.Any(p => p.Outcome == ProbeOutcome.Reached)) return Inbound.Measured;
			if (run.Reach!.Choice == ReachChoice.OpenPorts && run.Reach.Mappings.Any(m => m.Done)) return Inbound.Blocked;
		}
		return run.Nat switch
		{
			NatKind.Direct or NatKind.HomeRouter => Inbound.Likely,
			NatKind.Shared or NatKind.Translated or NatKind.NoIpv4 => Inbound.Blocked,
			NatKind.DoubleNat => Inbound.Blocked,
			_ => Inbound.Unknown
		};
	}

	public static Inbound InboundV6(RunReport run)
	{
		var measured = run.Reach?.V6;
		if (measured != null)
			return measured.Ports.Any(p => p.Outcome == ProbeOutcome.Reached) ? Inbound.Measured : Inbound.Blocked;
		var heldLocally = run.PublicV6 != null && run.Local?.Active?.Addresses.Any(a => Addresses.SameAddress(a, run.PublicV6)) == true;
		return heldLocally ? Inbound.Likely : run.PublicV6 != null ? Inbound.Unknown : Inbound.Blocked;
	}

	// One use that needs a way in: IPv4 first, then IPv6 where the use allows it, else a
	// workaround named after the NAT kind.
	private static UseFinding Reachable(UseId id, Inbound v4, Inbound v6, NatKind nat, string provider, bool webNeedsV4 = false)
	{
		var f = new UseFinding { Id = id };
		if (v4 == Inbound.Measured)
		{
			f.Verdict = UseVerdict.Possible;
			f.Reason = "UseReasonReachedV4";
			return f;
		}
		if (v4 == Inbound.Likely)
		{
			f.Verdict = UseVerdict.Possible;
			f.Reason = "UseReasonRouterHolds";
			f.Advice = "UseAdviceForward";
			return f;
		}
		// A use that must still reach IPv4-only clients cannot rest on IPv6 alone.
		if (v6 is Inbound.Measured or Inbound.Likely && !webNeedsV4)
		{
			f.Verdict = UseVerdict.Possible;
			f.Reason = v6 == Inbound.Measured ? "UseReasonReachedV6" : "UseReasonIpv6Direct";
			f.Advice = v6 == Inbound.Measured ? null : "UseAdviceIpv6Firewall";
			return f;
		}
		// With neither family known, nothing can be said.
		if (v4 == Inbound.Unknown && v6 == Inbound.Unknown)
		{
			f.Verdict = UseVerdict.CannotTell;
			f.Reason = "UseReasonUnknown";
			return f;
		}
		f.Verdict = UseVerdict.Workaround;
		(f.Reason, f.Advice) = nat switch
		{
			NatKind.Shared or NatKind.Translated => ("UseReasonShared", "UseAdviceOwnAddress"),
			NatKind.DoubleNat => ("UseReasonDouble", "UseAdviceBridge"),
			NatKind.NoIpv4 => ("UseReasonNoIpv4", "UseAdviceTunnel"),
			_ => ("UseReasonBlocked", "UseAdviceTunnel")
		};
		if (v6 is Inbound.Measured or Inbound.Likely) f.Reason = "UseReasonOnlyIpv6";
		f.Args = [provider];
		return f;
	}

	private static UseFinding Mail(RunReport run, Inbound v4)
	{
		var f = new UseFinding { Id = UseId.Mail };
		var m = run.Mail;
		if (m == null)
		{
			f.Verdict = UseVerdict.CannotTell;
			f.Reason = "UseReasonUnknown";
			return f;
		}
		if (m.Port25 == PortState.Blocked)
		{
			// With port 25 blocked, a relay is the only way mail gets out.
			f.Verdict = UseVerdict.Workaround;
			f.Reason = "UseReasonPort25Blocked";
			f.Advice = "UseAdviceRelay";
			return f;
		}
		if (m.Listings.Any(l => l.State == ListingState.Listed && l.Residential) || m.ReverseLooksDynamic || m.ReverseName == null)
		{
			f.Verdict = UseVerdict.Workaround;
			f.Reason = m.Listings.Any(l => l.State == ListingState.Listed && l.Residential) ? "UseReasonResidentialList" : m.ReverseName == null ? "UseReasonNoReverse" : "UseReasonDynamicReverse";
			f.Advice = "UseAdviceRelay";
			return f;
		}
		// Mail comes in over IPv4; with no way in there, it has to be relayed both ways.
		if (v4 is Inbound.Blocked)
		{
			f.Verdict = UseVerdict.Workaround;
			f.Reason = "UseReasonBlocked";
			f.Advice = "UseAdviceRelayBoth";
			return f;
		}
		f.Verdict = m.Port25 == PortState.Open ? UseVerdict.Possible : UseVerdict.CannotTell;
		f.Reason = m.Port25 == PortState.Open ? "UseReasonMailClean" : "UseReasonUnknown";
		return f;
	}
}
