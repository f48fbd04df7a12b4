/*
 * Plain data holders for recorded checks: each HistoryEntry keeps one check's time, network,
 * public IPv4 and IPv6 addresses, ASN, NAT label and port range, and HistorySummary keeps totals
 * across checks.
 */
namespace BeltaVik.Core.History;

public class HistoryEntry
{
    public DateTimeOffset At { get; set; }

    public string? Network { get; set; }

    public string? PublicV4 { get; set; }
    public string? PublicV6 { get; set; }

    public uint Asn { get; set; }
    public string? Nat { get; set; }

    public int PortLow { get; set; }
    public int PortHigh { get; set; }
}

public class HistorySummary
{
    public int Checks { get; set; }

    public DateTimeOffset Since { get; set; }

    public int AddressesSeen { get; set; }

    public int Changes { get; set; }
}
