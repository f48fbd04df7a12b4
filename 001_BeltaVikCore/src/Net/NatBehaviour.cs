/*
 * Grades outbound UDP NAT behaviour; Unknown is the default value.
 */
namespace BeltaVik.Core.Net;

/// <summary>How the NAT treats outbound UDP, which the router does not report.</summary>
public enum NatBehaviour
{
    Unknown,
    None,
    /// <summary>Endpoint-independent binding: one external address serves every destination the client talks to.</summary>
    Easy,
    Hard,
}
