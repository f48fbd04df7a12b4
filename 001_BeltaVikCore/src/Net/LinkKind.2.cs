namespace BeltaVik.Core.Net;

public enum LinkKind
{
    Unknown,
    Wifi,
    Cable,
    Mobile,
}
