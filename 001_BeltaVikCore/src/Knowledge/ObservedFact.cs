using System.Text.Json.Serialization;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// One claim about a line, counted over the <see cref="ObservedNetwork.Networks" /> numbers
/// routed over it.
///
/// <para>
/// Counting rather than picking makes the value a consensus of the observations instead of
/// whatever one of them happened to say.
/// </para>
/// </summary>
public class ObservedFact
{
    /// <summary>How many observations must stand behind a value before it is ready.</summary>
    public const int MinNetworks = 5;

    public string? Value { get; set; }
    public int Agree { get; set; }
    public int Of { get; set; }

    /// <summary>At least <see cref="MinNetworks" /> observations, four in five of them agreeing.</summary>
    [JsonIgnore]
    public bool Ready => Value is not null && Of >= MinNetworks && Agree * 5 >= Of * 4;

    public static ObservedFact? Tally(IEnumerable<string?> values)
    {
        var counts = values
            .Where(v => v is not null)
            .GroupBy(v => v)
            .Select(g => (Value: g.Key!, Count: g.Count()))
            .ToList();
        if (counts.Count == 0)
            return null;

        var (value, count) = counts
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Value, StringComparer.Ordinal)
            .First();

        return new ObservedFact { Value = value, Agree = count, Of = counts.Sum(c => c.Count) };
    }
}

/// <summary>
/// What several routing numbers say about the line the far end reached over it.
/// </summary>
public class ObservedNetwork
{
    public const string Home = "home";
    public const string Mobile = "mobile";

    public uint Asn { get; set; }
    /// <summary>
    /// The line the observations are recorded under. Together with <see cref="Asn" /> it
    /// keys the measurement.
    /// </summary>
    public string? Line { get; set; }
    public string? Name { get; set; }
    /// <summary>Observations behind the line (distinct numbers that routed over it).</summary>
    public int Networks { get; set; }
    /// <summary>First seen on (yyyy-MM), or null.</summary>
    public string? From { get; set; }
    /// <summary>Last seen on (yyyy-MM), or null.</summary>
    public string? To { get; set; }

    public ObservedFact? Ipv4 { get; set; }
    public ObservedFact? Ipv6 { get; set; }
    public ObservedFact? Port25 { get; set; }

    [JsonIgnore]
    public string Key => $"AS{Asn}/{Line}";
}
