/*
 * Describes one address: its family and the network block holding it, with the block's country and
 * status.
 */
namespace BeltaVik.Shared;

public class ViewIp
{
    public string Address { get; set; } = string.Empty;

    public string Family { get; set; } = string.Empty;

    public string Block { get; set; } = string.Empty;

    public string BlockCountry { get; set; } = string.Empty;

    public string BlockStatus { get; set; } = string.Empty;
}
