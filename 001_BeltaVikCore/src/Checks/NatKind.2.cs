namespace BeltaVik.Core.Checks;

/// <summary>How many address translations stand between this device and the internet.</summary>
public enum NatKind
{
    Unknown,
    /// <summary>Nothing between us.</summary>
    Direct,
    HomeRouter,
    DoubleNat,
    Shared,
    Translated,
    NoIpv4,
}
