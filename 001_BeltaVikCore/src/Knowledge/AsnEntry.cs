namespace BeltaVik.Core.Knowledge;

/// <summary>One announcing system: its number, country and name.</summary>
public class AsnEntry
{
    public uint Number { get; set; }
    public string Country { get; set; }
    public string Name { get; set; }
}
