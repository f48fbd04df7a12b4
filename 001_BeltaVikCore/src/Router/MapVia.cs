/*
 * Holds the mapping protocols; None is the default, so an unset value names no protocol.
 */
namespace BeltaVik.Core.Router;

/// <summary>Which protocol established the mapping, for the line that explains the port.</summary>
public enum MapVia
{
    None,
    Upnp,
    NatPmp,
    Pcp,
}
