namespace BeltaVik.Core.Checks;

/// <summary>Whether this device has access. A device can be "connected" and still go nowhere.</summary>
public enum OnlineState
{
    Online,
    Captive,
    Rewritten,
    /// <summary>Has addresses, but no name resolves.</summary>
    NoNames,
    Offline,
}
