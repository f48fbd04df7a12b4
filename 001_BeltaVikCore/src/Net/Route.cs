/*
 * Traces the first hops towards a destination by sending pings with time-to-live 1 through MaxHops
 * all at once and recording who answered each. BeforeInternet then trims that list to the hops
 * before the first public address. Each Probe owns its own Ping.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BeltaVik.Shared;

namespace BeltaVik.Core.Net;

/// <summary>
/// One hop along the path to the destination. <see cref="Address"/> is null when
/// the network refused to say who answered.
/// </summary>
public class Hop
{
    public int Distance { get; set; }
    public string Address { get; set; }
    public AddressKind Kind { get; set; }

    /// <summary>The destination itself answered: the trace is complete.</summary>
    public bool IsDestination { get; set; }
}

/// <summary>
/// The hops between this machine and a destination, found with pings of growing
/// time-to-live.
/// </summary>
public static class Route
{
    /// <summary>
    /// Only this many distances are probed, so a destination further away yields a trace with no
    /// destination hop.
    /// </summary>
    public const int MaxHops = 8;

    public static async Task<List<Hop>> Trace(System.Net.IPAddress target, CancellationToken ct)
    {
        // All distances at once: waiting hop by hop costs a full round trip per layer.
        var probes = await Task.WhenAll(Enumerable.Range(1, MaxHops).Select(distance => Probe(target, distance, ct)));
        // A null result means that probe threw; a timeout still yields a hop, just one with no
        // address.
        if (probes.All(reply => reply == null)) return [];           // no probe could run.
        var hops = new List<Hop>();
        // WhenAll keeps the results in distance order. Every probe at or beyond the destination's
        // distance answers Success, so stopping at the first one keeps only the nearest: for a
        // destination three hops away, distances 4 to 8 are dropped.
        foreach (var reply in probes.Where(reply => reply != null))
        {
            hops.Add(reply);
            if (reply.IsDestination) break;
        }
        return hops;
    }

    /// <summary>The hops before the first public address.</summary>
    public static List<Hop> BeforeInternet(IEnumerable<Hop> hops)
    {
        var kept = new List<Hop>();
        foreach (var hop in hops)
        {
            // A hop with no known address does not end the list.
            if (hop.Address != null && hop.Kind == AddressKind.Public) break;   // the internet begins
            kept.Add(hop);
        }
        return kept;
    }

    private static async Task<Hop> Probe(System.Net.IPAddress target, int distance, CancellationToken ct)
    {
        // An error becomes a null probe unless the caller cancelled; in that case the exception
        // propagates out of Trace.
        try
        {
            using var ping = new Ping();
            var answer = await ping.SendPingAsync(target, TimeSpan.FromSeconds(2), [],
                new System.Net.NetworkInformation.PingOptions(distance, false), ct);
            // Only success and time-exceeded replies name a responder. Any other status, or a
            // reply from the wildcard address, becomes an unnamed hop of kind Unspecified.
            var resolved = answer.Status is IPStatus.Success or IPStatus.TtlExpired or IPStatus.TimeExceeded
                && answer.Address is { } who && !who.Equals(System.Net.IPAddress.Any)
                ? answer.Address : null;
            return new Hop
            {
                Distance = distance,
                Address = resolved?.ToString(),
                Kind = resolved == null ? AddressKind.Unspecified : Addresses.Classify(resolved),
                IsDestination = answer.Status == IPStatus.Success,
            };
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }
}
