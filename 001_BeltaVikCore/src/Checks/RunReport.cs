/*
 * Holds everything one run of checks produced as a plain record of settable properties. Parts
 * initialised with null! have no real default and must be assigned before anyone reads them. The
 * nullable parts may stay null, so readers must check them. The lists start empty, never null.
 */
using BeltaVik.Core.Net;
using BeltaVik.Core.Knowledge;

namespace BeltaVik.Core.Checks;

/// <summary>Everything one run of checks produced — the whole answer.</summary>
public class RunReport
{
    public DateTimeOffset StartedAt { get; set; }
    public DeviceKind Device { get; set; }
    public OnlineReport Online { get; set; } = null!;
    public LocalSnapshot Local { get; set; } = null!;
    public string? PublicV4 { get; set; }
    public string? PublicV6 { get; set; }
    public AsnEntry? NetworkV4 { get; set; }
    public AsnEntry? NetworkV6 { get; set; }
    public RegistryBlock? BlockV4 { get; set; }
    public RegistryBlock? BlockV6 { get; set; }
    public ProviderProfile Provider { get; set; } = null!;
    public Router.RouterReport Router { get; set; } = null!;
    public NatKind Nat { get; set; }
    public StunReport? Stun { get; set; }
    public ReachReport? Reach { get; set; }
    public Mail.MailReport? Mail { get; set; }
    public DnsReport? Dns { get; set; }
    public DeviceReport? DeviceReport { get; set; }
    public CellularReport? Cellular { get; set; }
    /// <summary>
    /// Starts as an empty list, so hops can be added or counted without a null check.
    /// </summary>
    public List<Hop> Hops { get; set; } = new();
    public bool OwnNetwork { get; set; }
    public SpeedReport? Speed { get; set; }
    public History.HistorySummary? History { get; set; }
    public List<UseFinding> Uses { get; set; } = new();
    public List<Finding> Findings { get; set; } = new();
}
