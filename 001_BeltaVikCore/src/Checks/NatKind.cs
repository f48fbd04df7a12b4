/*
 * Classifies the translation between the device and the internet; Unknown is the first member, so
 * a field that was never set reads as not yet known.
 */
namespace BeltaVik.Core.Checks;

public enum NatKind
{
    Unknown,
    Direct,
    HomeRouter,
    DoubleNat,
    /// <summary>A carrier address, neither ours nor the real world's.</summary>
    Shared,
    /// <summary>The external address is not the local one but is not shared space either.</summary>
    Translated,
    /// <summary>The device has no IPv4 address, so this model does not apply.</summary>
    NoIpv4,
}
