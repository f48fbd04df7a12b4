namespace BeltaVik.Core.Net;

public enum PortPattern
{
    Unknown,
    Kept,
    InOrder,
    Block,
    Scattered,
}
