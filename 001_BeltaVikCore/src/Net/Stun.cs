using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BeltaVik.Core.Net;

/// <summary>
/// Classify NAT mapping by asking two servers from the same local port, look at how mapped ports are
/// allocated, and ask whether a mapping survives a quiet period.
/// </summary>
public static class Stun
{
    private const uint Cookie = 0x2112A442;

    /// <summary>
    /// RFC 5780 mapping test: one local port, two servers, compare what each reports.
    /// </summary>
    /// <param name="first">
    /// the responder contacted first; <paramref name="second"/> is then asked from the same local
    /// port as the comparison partner.
    /// </param>
    public static async Task<StunReport> Compare(
        (string Host, int Port) first, (string Host, int Port) second,
        LocalSnapshot local, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var report = new StunReport
        {
            LocalPort   = ((IPEndPoint)udp.Client.LocalEndPoint!).Port,
            FirstServer = $"{first.Host}:{first.Port}",
            SecondServer = $"{second.Host}:{second.Port}",
        };

        var mappedA = await Binding(udp, first, ct);
        var mappedB = await Binding(udp, second, ct);
        report.FirstMapped  = mappedA?.ToString();
        report.SecondMapped = mappedB?.ToString();

        if (mappedA == null || mappedB == null) return report;
        var direct = local.Active?.Addresses.Any(a => Addresses.SameAddress(a, mappedA.Address.ToString())) == true;
        report.Behaviour = direct && mappedA.Port == report.LocalPort ? NatBehaviour.None
                         : mappedA.Equals(mappedB) ? NatBehaviour.Easy
                         : NatBehaviour.Hard;
        return report;
    }

    /// <summary>
    /// Measure the mapping ports' spread from <paramref name="count"/> local sockets and check hairpinning
    /// between two of the resulting mappings. The sockets stay local to this call.
    /// </summary>
    public static async Task<PortReport> Ports((string Host, int Port) server, int count, CancellationToken ct)
    {
        var report = new PortReport();
        var target = await Resolve(server, ct);
        if (target == null) return report;
        var sockets = new List<UdpClient>();
        try
        {
            for (var i = 0; i < count; i++)
                sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Any, 0)));
            var mapped = await Task.WhenAll(sockets.Select(socket => Binding(socket, target, ct)));
            for (var i = 0; i < sockets.Count; i++)
                if (mapped[i] != null)
                {
                    report.Address ??= mapped[i]!.Address.ToString();
                    report.Locals.Add(((IPEndPoint)sockets[i].Client.LocalEndPoint!).Port);
                    report.Mapped.Add(mapped[i]!.Port);
                }
            Classify(report);

            // Hairpin: send across our own two mappings. A NAT which forwards outside traffic
            // may still refuse a host reaching its own mapping.
            var ok = Enumerable.Range(0, sockets.Count).Where(i => mapped[i] != null).Take(2).ToList();
            if (ok.Count == 2)
                report.Hairpin = await Hairpin(sockets[ok[0]], mapped[ok[0]]!, sockets[ok[1]], mapped[ok[1]]!, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        finally { foreach (var socket in sockets) socket.Dispose(); }
        return report;
    }

    /// <summary>
    /// Lean on a mapping and see if it lasts: open one, wait `wait` seconds, then ask again.
    /// One socket per wait, because they run in parallel.
    /// </summary>
    public static async Task Lifetime((string Host, int Port) server, PortReport report, int[] waits, CancellationToken ct)
    {
        try
        {
            var target = await Resolve(server, ct);
            if (target == null) return;
            var outcomes = await Task.WhenAll(waits.Select(async wait =>
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                var before = await Binding(udp, target, ct);
                if (before == null) return (wait, Kept: (bool?)null);
                await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                var after = await Binding(udp, target, ct);
                return (wait, Kept: after == null ? (bool?)null : after.Equals(before));
            }));
            report.KeptAtLeast = outcomes.Where(o => o.Kept == true).Select(o => o.wait).DefaultIfEmpty(0).Max();
            report.LostBefore  = outcomes.Where(o => o.Kept == false).Select(o => o.wait).DefaultIfEmpty(0).Min();
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        finally { report.LifetimeDone = true; }
    }

    // Classify what the sockets were given: mostly kept local ports → port preserving;
    // gaps all under 50 → contiguous; spanning under 16384 → a range allocator; wider still →
    // a stretch. For contiguous and range patterns the allocation block is worked out, widened
    // by any earlier ports passed in.
    public static void Classify(PortReport report, int earlierLow = 0, int earlierHigh = 0)
    {
        var mapped = report.Mapped;
        if (mapped.Count < 4) { report.Pattern = PortPattern.Unknown; return; }
        var sorted = mapped.Order().ToList();
        report.Low = sorted[0];
        report.High = sorted[^1];
        var kept = mapped.Where((p, i) => p == report.Locals[i]).Count();
        var holes = sorted.Zip(sorted.Skip(1), (a, b) => b - a).ToList();
        report.Pattern = kept * 5 >= mapped.Count * 4            ? PortPattern.Kept
                       : holes.Max() < 50                        ? PortPattern.InOrder
                       : report.High - report.Low < 16384        ? PortPattern.Block
                       :                                           PortPattern.Scattered;
        if (report.Pattern is not (PortPattern.InOrder or PortPattern.Block)) return;
        // The block size is the smallest power of two whose aligned block covers the combined span.
        var low = earlierLow > 0 ? Math.Min(earlierLow, report.Low) : report.Low;
        var high = earlierHigh > 0 ? Math.Max(earlierHigh, report.High) : report.High;
        var size = 1;
        while (size < 65536 && low - low % size + size - 1 < high) size *= 2;
        report.BlockSize = size;
        report.BlockLow = low - low % size;
    }

    /// <summary>
    /// Ask whether either socket can reach the other's mapping.
    /// </summary>
    private static async Task<bool?> Hairpin(UdpClient a, IPEndPoint mappedA, UdpClient b, IPEndPoint mappedB, CancellationToken ct)
    {
        var token = RandomNumberGenerator.GetBytes(16);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(1500);
        var heardA = Hear(a, token, window.Token);
        var heardB = Hear(b, token, window.Token);
        await b.SendAsync(token, mappedA, ct);
        await a.SendAsync(token, mappedB, ct);
        var hits = await Task.WhenAll(heardA, heardB);
        return hits.Any(h => h);
    }

    /// <summary>Wait for `token` on a socket. Any failure, including the timeout, is treated as silence.</summary>
    private static async Task<bool> Hear(UdpClient udp, byte[] token, CancellationToken ct)
    {
        try
        {
            UdpReceiveResult got;
            do got = await udp.ReceiveAsync(ct);
            while (!got.Buffer.AsSpan().SequenceEqual(token));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>IPv4 only; the first address the resolver gives.</summary>
    private static async Task<IPEndPoint?> Resolve((string Host, int Port) server, CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(server.Host, AddressFamily.InterNetwork, ct);
            return addresses.Length == 0 ? null : new IPEndPoint(addresses[0], server.Port);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>Resolve the server, then ask it for our binding.</summary>
    private static async Task<IPEndPoint?> Binding(UdpClient udp, (string Host, int Port) server, CancellationToken ct)
        => await Resolve(server, ct) is { } target ? await Binding(udp, target, ct) : null;

    /// <summary>Send a binding request, waiting 0.8s and then 1.6s for the matching answer.</summary>
    private static async Task<IPEndPoint?> Binding(UdpClient udp, IPEndPoint target, CancellationToken ct)
    {
        try
        {
            var request = new byte[20];
            // Reference: RFC 5389
            BinaryPrimitives.WriteUInt16BigEndian(request, 0x0001);
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), Cookie);
            RandomNumberGenerator.Fill(request.AsSpan(8, 12));
            foreach (var wait in new[] { 800, 1600 })
            {
                await udp.SendAsync(request, target, ct);
                using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                window.CancelAfter(wait);
                try
                {
                    UdpReceiveResult got;
                    do got = await udp.ReceiveAsync(window.Token);
                    while (!got.RemoteEndPoint.Equals(target)
                        || got.Buffer.Length < 20
                        || !got.Buffer.AsSpan(8, 12).SequenceEqual(request.AsSpan(8, 12)));
                    return Mapped(got.Buffer);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }
            return null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>XOR-MAPPED-ADDRESS (0x0020), falling back to MAPPED-ADDRESS (0x0001).</summary>
    private static IPEndPoint? Mapped(byte[] message)
    {
        IPEndPoint? mapped = null;
        var offset = 20;
        while (offset + 4 <= message.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset + 2));
            if (offset + 4 + length > message.Length) break;
            var value = message.AsSpan(offset + 4, length);
            if (length >= 8 && value[1] == 0x01)
            {
                if (type == 0x0020)
                {
                    var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]) ^ (int)(Cookie >> 16);
                    var raw = BinaryPrimitives.ReadUInt32BigEndian(value[4..]) ^ Cookie;
                    Span<byte> addr = stackalloc byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(addr, raw);
                    return new IPEndPoint(new IPAddress(addr), port);
                }
                if (type == 0x0001)
                    mapped = new IPEndPoint(new IPAddress(value[4..8]), BinaryPrimitives.ReadUInt16BigEndian(value[2..]));
            }
            offset += 4 + length + (4 - length % 4) % 4;
        }
        return mapped;
    }
}
