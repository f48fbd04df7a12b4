namespace BeltaVik.Core.Checks;

/// <summary>How well a connection arriving from outside gets through.</summary>
public enum Inbound
{
    Measured,
    Likely,
    Blocked,
    Unknown,
}
