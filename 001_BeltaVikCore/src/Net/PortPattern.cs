/*
 * Names the external-port patterns a NAT shows for new mappings; Unknown is first, so a pattern
 * that was never read defaults to it.
 */
namespace BeltaVik.Core.Net;

/// <summary>What the NAT does with a new outbound mapping, read from the external ports the gateway reports.</summary>
public enum PortPattern
{
    Unknown,
    /// <summary>Internal and external ports match.</summary>
    Kept,
    /// <summary>External above internal at a steady offset.</summary>
    InOrder,
    Block,
    Scattered,
}
