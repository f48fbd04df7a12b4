/*
 * Sorts an address by the range it falls in, and that range decides what the address can be used
 * for. Public is the first member, so default(AddressKind) reads as a public address even if
 * nothing classified it.
 */
namespace BeltaVik.Core.Net;

/// <summary>What sort of address something is, which decides what can be done with it.</summary>
public enum AddressKind
{
    /// <summary>The rest of the internet.</summary>
    Public,
    /// <summary>RFC 1918.</summary>
    Private,
    /// <summary>100.64.0.0/10, carrier-grade NAT space.</summary>
    Shared,
    Loopback,
    LinkLocal,
    /// <summary>RFC 4193. The IPv6 ULA block.</summary>
    UniqueLocal,
    /// <summary>Documentation, benchmarking, multicast and the rest: valid input, useless answer.</summary>
    Reserved,
    Unspecified,
}
