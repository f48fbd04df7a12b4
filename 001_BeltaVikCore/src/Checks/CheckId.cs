/*
 * Names each check the tool runs; Online is the first member and so the enum's default value.
 */
namespace BeltaVik.Core.Checks;

/// <summary>Identifies a check.</summary>
public enum CheckId
{
    Online,
    Connection,
    Addresses,
    Provider,
    Router,
    Nat,
    Behaviour,
    Reach,
    Mail,
    Dns,
    Speed,
    Device,
    History,
}
