namespace BeltaVik.Core.Net;

public enum AddressKind
{
    Public,
    Private,
    Shared,
    Loopback,
    LinkLocal,
    UniqueLocal,
    Reserved,
    Unspecified,
}
