namespace BeltaVik.Core.Net;


public class LocalInterface
{
    public string? Name { get; set; }
    public LinkKind Kind { get; set; }
    public long SpeedMbps { get; set; }
    public List<string> Addresses { get; set; } = [];
    public List<string> Gateways { get; set; } = [];
}
