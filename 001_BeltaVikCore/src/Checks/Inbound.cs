/*
 * Grades how far inbound reach is proved, from an answered probe down to no knowledge;
 * default(Inbound) is Measured, so an unset field reads as proved.
 */
namespace BeltaVik.Core.Checks;

/// <summary>How sure we are that the outside world can reach in, and whether we proved it.</summary>
public enum Inbound
{
    /// <summary>Answered the probe.</summary>
    Measured,
    Likely,
    /// <summary>The router was asked and refused.</summary>
    Blocked,
    Unknown,
}
