/*
 * Holds the router request choices; an unset ReachChoice equals OpenPorts, the first member.
 */
namespace BeltaVik.Core.Checks;

/// <summary>What to ask the router for, decided once per measurement.</summary>
public enum ReachChoice
{
    OpenPorts,
    /// <summary>Already open; keep the mapping that is there.</summary>
    AsIs,
    Skip,
}
