/*
 * Holds the machine's own view of its network as SystemPlatform.ReadNetwork fills it: one
 * LocalInterface per up, non-loopback adapter that has addresses, plus DNS servers pooled across
 * adapters. LocalSnapshot picks the interface that traffic leaves through and derives the IPv4
 * gateway, the IPv4 address and the public IPv6 addresses from that interface. CellularReport is a
 * separate, optional identity record.
 */
using System.Net;
using System.Net.NetworkInformation;
using BeltaVik.Shared;

namespace BeltaVik.Core.Net;

/// <summary>
/// One network interface as this machine sees it now.
/// </summary>
public class LocalInterface
{
    public string Name { get; set; }
    public LinkKind Kind { get; set; }

    /// <summary>The link's own negotiated rate, Mbps; 0 where the OS will not say.</summary>
    public long SpeedMbps { get; set; }
    public List<string> Addresses { get; set; } = [];
    public List<string> Gateways { get; set; } = [];
}

/// <summary>
/// What the machine knows about its own network before anything is sent.
/// </summary>
public class LocalSnapshot
{
    public List<LocalInterface> Interfaces { get; set; } = [];
    public List<string> Dns { get; set; } = [];

    /// <summary>The interface traffic leaves through: the one with a default route.</summary>
    public LocalInterface Active =>
        Interfaces.FirstOrDefault(i => i.Gateways.Any(IsV4))
        ?? Interfaces.FirstOrDefault(i => i.Gateways.Count > 0)
        ?? Interfaces.FirstOrDefault(i => i.Kind == LinkKind.Mobile)
        ?? Interfaces.FirstOrDefault();

    /// <summary>
    /// Null when there are no interfaces or the chosen one has no IPv4 gateway, which can happen
    /// because Active falls back to any gateway, then a mobile link, then simply the first
    /// interface.
    /// </summary>
    public string GatewayV4 => Active?.Gateways.FirstOrDefault(IsV4);
    public string LocalV4 => Active?.Addresses.FirstOrDefault(IsV4);

    /// <summary>The public IPv6 addresses of the active interface.</summary>
    public List<string> GlobalV6 => Active?.Addresses
        .Where(a => !IsV4(a) && Addresses.IsPublic(Addresses.Parse(a)))
        .ToList() ?? [];

    /// <summary>
    /// Text that does not parse yields a null family and so counts as not IPv4.
    /// </summary>
    private static bool IsV4(string text) =>
        Addresses.Parse(text)?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
}

/// <summary>This device's cellular identity, where the host can read it.</summary>
public class CellularReport
{
    public string Operator { get; set; }
    public string NetworkCode { get; set; }
    public string Carrier { get; set; }
    public bool? Roaming { get; set; }
    public string Radio { get; set; }
}
