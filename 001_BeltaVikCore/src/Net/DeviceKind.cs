/*
 * Holds two device kinds; default(DeviceKind) is Computer, the first member.
 */
namespace BeltaVik.Core.Net;

/// <summary>What the device in your hand is, as far as these checks can tell.</summary>
public enum DeviceKind
{
    Computer,
    Phone,
}
