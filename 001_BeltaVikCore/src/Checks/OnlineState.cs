/*
 * Classifies the state of the connection; default(OnlineState) is Online, so an unset state reads
 * as connected.
 */
namespace BeltaVik.Core.Checks;

public enum OnlineState
{
    Online,
    /// <summary>The 204 was intercepted but the DNS answers look ordinary.</summary>
    Captive,
    Rewritten,
    NoNames,
    Offline,
}
