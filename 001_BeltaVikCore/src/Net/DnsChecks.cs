/*
 * Probes the system resolver with four lookups run in parallel: a known name, a name whose
 * signatures fail validation, a random name that should not exist, and an IPv6 name. Each lookup
 * gives true, false, or null on timeout. The report fills in its verdicts only when the known name
 * resolved.
 */
namespace BeltaVik.Core.Net;

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BeltaVik.Shared;

public class DnsReport
{
    public bool? Validates { get; set; }
    public bool? Hijacks { get; set; }
    public bool? Ipv6Names { get; set; }
    public List<string> Resolvers { get; set; } = [];
}

public static class DnsChecks
{
    public const string BrokenSignature = "dnssec-failed.org";

    public static async Task<DnsReport> Run(LocalSnapshot local, CancellationToken ct)
    {
        var report = new DnsReport { Resolvers = local.Dns };
        var known = Resolves(Endpoints.Host, AddressFamily.InterNetwork, ct);
        var broken = Resolves(BrokenSignature, AddressFamily.InterNetwork, ct);
        // Twelve random hex characters make a name that should not exist, so an answer means the
        // resolver returns addresses for missing names.
        var missing = Resolves($"beltavik-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6))}.{Endpoints.Host}", AddressFamily.InterNetwork, ct);
        var v6 = Resolves(Endpoints.HostV6, AddressFamily.InterNetworkV6, ct);
        await Task.WhenAll(known, broken, missing, v6);

        // If even the known name fails, the other results say nothing about the resolver, so
        // Validates, Hijacks and Ipv6Names stay null.
        if (known.Result != true) return report;
        // A validating resolver refuses the broken name, so resolving it means no validation; a
        // timeout stays unknown.
        report.Validates = broken.Result is null ? null : !broken.Result.Value;
        report.Hijacks = missing.Result;
        report.Ipv6Names = v6.Result;
        return report;
    }

    private static async Task<bool?> Resolves(string name, AddressFamily family, CancellationToken ct)
    {
        try
        {
            // Only this 5-second timeout turns into null, while cancellation by the caller
            // propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var addresses = await Dns.GetHostAddressesAsync(name, family, timeout.Token);
            return addresses.Length > 0;
        }
        catch (SocketException e) when (e.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData) { return false; }
        catch (SocketException) { return false; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }
}
