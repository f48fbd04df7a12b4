/*
 * Holds what probing learned about the gateway: identity strings, how each mapping protocol
 * answered, and the UPnP control endpoint that PortMapper needs to add and remove mappings.
 */
namespace BeltaVik.Core.Router;


public class RouterReport
{
    public string Gateway { get; set; }
    public string? Name { get; set; }
    public string? Make { get; set; }
    public string? Model { get; set; }
    public Answer Upnp { get; set; }
    public int UpnpVersion { get; set; }
    public int UpnpError { get; set; }
    public Answer NatPmp { get; set; }
    public Answer Pcp { get; set; }
    public string? WanAddress { get; set; }
    public string? UpnpControl { get; set; }
    public string? UpnpService { get; set; }

    /// <summary>
    /// AnyAnswer counts any reply that is not Silent, while AnyMapping counts only protocols marked
    /// Answered.
    /// </summary>
    public bool AnyAnswer => Upnp != Answer.Silent || NatPmp != Answer.Silent || Pcp != Answer.Silent;
    public bool AnyMapping => Upnp == Answer.Answered || NatPmp == Answer.Answered || Pcp == Answer.Answered;

    /// <summary>
    /// Prefers Model, then Name, then Make, treating blank strings as missing, so a Model of " "
    /// with a Name of "Box" gives "Box".
    /// </summary>
    public string? Label => string.IsNullOrWhiteSpace(Model) ? string.IsNullOrWhiteSpace(Name) ? Make : Name : Model;
    public int NatPmpResult { get; set; } = -1;
    public int PcpResult { get; set; } = -1;
}
