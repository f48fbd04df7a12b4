namespace BeltaVik.Core.Router;

public enum MapVia
{
    None,
    Upnp,
    NatPmp,
    Pcp,
}
