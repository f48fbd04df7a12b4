using System.Net;

namespace BeltaVik.Core.Knowledge;

/// <summary>An inclusive address span and the system that announces it.</summary>
public class AsnRange
{
    public IPAddress Start { get; set; }
    public IPAddress End { get; set; }
    public uint Number { get; set; }
    public string? Country { get; set; }
    public string? Name { get; set; }
}
