namespace BeltaVik.Core.Checks;

public enum CheckId
{
    Online,
    Connection,
    Addresses,
    Provider,
    Router,
    Nat,
    Behaviour,
    Reach,
    Mail,
    Dns,
    Speed,
    Device,
    History,
}
