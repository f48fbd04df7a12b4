/*
 * Data records for a NAT check. StunReport keeps the local port, the mapped address that each of
 * two STUN servers reported, and the NAT behaviour. PortReport keeps what was learned about the
 * router's port allocation, NAT loopback and how long mappings are kept.
 */
using BeltaVik.Shared;

namespace BeltaVik.Core.Net;

/// <summary>
/// What STUN showed about how NAT handles this device.
/// </summary>
public class StunReport
{
    public int LocalPort { get; set; }
    public string FirstServer { get; set; }
    public string FirstMapped { get; set; }
    public string SecondServer { get; set; }
    public string SecondMapped { get; set; }
    public NatBehaviour Behaviour { get; set; }
    public PortReport Ports { get; set; }
}

/// <summary>What the router does with the ports it hands out.</summary>
public class PortReport
{
    public string Address { get; set; }

    public PortPattern Pattern { get; set; }

    /// <summary>The range the router hands out, across the mappings that were made.</summary>
    public int Low { get; set; }
    /// <summary>
    /// Together with Low, the lowest and highest mapped ports seen across the mappings made.
    /// </summary>
    public int High { get; set; }

    /// <summary>For a block: the size and the block the sample belongs to.</summary>
    public int BlockLow { get; set; }
    public int BlockSize { get; set; }

    /// <summary>NAT loopback: a mapping answered from inside the same network.</summary>
    public bool? Hairpin { get; set; }

    /// <summary>The mappings that were made, in order, private ports and what each became.</summary>
    public List<int> Locals { get; set; } = [];
    /// <summary>
    /// Paired by index with Locals: Mapped[i] is what Locals[i] became.
    /// </summary>
    public List<int> Mapped { get; set; } = [];

    // How long mappings are kept.
    public bool LifetimeDone { get; set; }
    public int KeptAtLeast { get; set; }
    public int LostBefore { get; set; }
}
