namespace BeltaVik.Core.Net;

public enum NatBehaviour
{
    Unknown,
    None,
    Easy,
    Hard,
}
