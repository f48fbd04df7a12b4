/*
 * Result holder filled by ServerProbe.Online, where Server and Portal are set only by some
 * verdicts.
 */
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
///     The connectivity verdict, with the server's own info when it answered and the host a redirect pointed to.
/// </summary>
public class OnlineReport
{
    public OnlineState State { get; set; }

    public ViewInfo? Server { get; set; }

    public string? Portal { get; set; }
}
