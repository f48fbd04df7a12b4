namespace BeltaVik.Core.Knowledge;

/// <summary>
/// How a provider's own documentation describes Port 25, the <see cref="Ipv4" />, the
/// <see cref="PublicAddress" /> and <see cref="Ipv6" /> on a connection, with the price
/// attached so the same row answers what the connection says and what it costs.
///
/// <para>
/// This is what a provider <i>says</i>, next to what the address says about itself.
/// </para>
///
/// <para>
/// Two fields carry what no ASN table can: <see cref="Country" /> (the number says
/// <i>where it announces</i>, not where the service is sold) and the price.
/// </para>
/// </summary>
public class ProviderProfile
{
    public string? Name { get; set; }
    /// <summary>The country the service is sold in, or null.</summary>
    public string? Country { get; set; }
    /// <summary>The sheet of the source spreadsheet this row came from.</summary>
    public string? Sheet { get; set; }

    public ProviderFact? Ipv4 { get; set; }
    /// <summary>The connection's public address.</summary>
    public ProviderFact? PublicAddress { get; set; }
    public ProviderFact? Ipv6 { get; set; }
    public ProviderFact? Port25 { get; set; }
    /// <summary>The network numbers the provider announces from.</summary>
    public List<uint> Asns { get; set; } = [];
}

/// <summary>
/// One claim about one service at one provider, with the price when there is one, and
/// where the words came from.
/// </summary>
public class ProviderFact
{
    public string? Value { get; set; }

    public decimal? Price { get; set; }
    public string? Currency { get; set; }

    /// <summary>What the price is charged for.</summary>
    public string? Basis { get; set; }
    public string? Source { get; set; }
    /// <summary>yyyy-MM.</summary>
    public string? Date { get; set; }
}
