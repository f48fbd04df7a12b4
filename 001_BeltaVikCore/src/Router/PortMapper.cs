/*
 * Opens and closes TCP port mappings on the router through UPnP, NAT-PMP or PCP. Map tries them in
 * that order, skipping those the RouterReport rules out, and stops at the first one that yields a
 * Mapping. Remove uses the stored Mapping to undo it over the same protocol. Each protocol method
 * returns either a Mapping or an error code, with -1 for an unusable reply; UPnP also uses -1 for
 * an exception.
 */
namespace BeltaVik.Core.Router;

using System.Buffers.Binary;
using System.Net;
using BeltaVik.Core.Net;
using System.Security.Cryptography;

public class MappingAttempt
{
    public int ExternalPort { get; set; }
    public Mapping? Mapping { get; set; }
    public MapVia Via { get; set; }
    public int Error { get; set; }
    /// <summary>
    /// An attempt is done only once a mapping is held; Via and Error describe the last protocol
    /// tried.
    /// </summary>
    public bool Done => Mapping is not null;
}

public static class PortMapper
{
    public const int LeaseSeconds = 600;
    private const int PortMappingPort = 5351;

    public static async Task<MappingAttempt> Map(RouterReport router, string localAddress, int external, int @internal, CancellationToken ct)
    {
        var attempt = new MappingAttempt { ExternalPort = external };
        if (router.UpnpControl is not null)
        {
            attempt.Via = MapVia.Upnp;
            (attempt.Mapping, attempt.Error) = await Upnp(router, localAddress, external, @internal, ct);
            if (attempt.Done) return attempt;
        }

        if (router.NatPmp == Answer.Answered)
        {
            attempt.Via = MapVia.NatPmp;
            (attempt.Mapping, attempt.Error) = await NatPmp(router.Gateway, external, @internal, ct);
            if (attempt.Done) return attempt;
        }

        // PCP is tried unless the router was silent to it, so it also runs after UPnP or NAT-PMP
        // failed, and its outcome is returned whether or not it succeeded.
        if (router.Pcp != Answer.Silent)
        {
            attempt.Via = MapVia.Pcp;
            (attempt.Mapping, attempt.Error) = await Pcp(router.Gateway, localAddress, external, @internal, ct);
        }

        // With no protocol available, Via keeps its default and Error stays 0, with no Mapping.
        return attempt;
    }

    public static async Task Remove(Mapping mapping, CancellationToken ct)
    {
        // Failures are swallowed so that removing one mapping cannot stop the others, and only
        // cancellation by the caller escapes.
        try
        {
            switch (mapping.Via)
            {
                case MapVia.Upnp:
                    await Gateway.Soap(new Uri(mapping.Control!), mapping.Service!, "DeletePortMapping",
                        $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{mapping.ExternalPort}</NewExternalPort><NewProtocol>TCP</NewProtocol>", ct);
                    break;
                case MapVia.NatPmp:
                    // A NAT-PMP request with external port 0 and lifetime 0 deletes the mapping
                    // for that internal port.
                    await Gateway.Exchange(IPAddress.Parse(mapping.Gateway!), NatPmpRequest(mapping.InternalPort, 0, 0), ct);
                    break;
                case MapVia.Pcp:
                    // PCP deletes by sending the original nonce again, stored as Base64, with
                    // lifetime 0.
                    await PcpExchange(mapping.Gateway!, mapping.InternalClient!, Convert.FromBase64String(mapping.Nonce!), mapping.ExternalPort, mapping.InternalPort, 0, ct);
                    break;
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    private static async Task<(Mapping? Mapping, int Error)> Upnp(RouterReport router, string localAddress, int external, int internalPort, CancellationToken ct)
    {
        var control = new Uri(router.UpnpControl!);
        // A 600-second lease is tried first. Error 725, which UPnP IGD uses for routers that
        // accept only permanent leases, triggers a retry with 0, a permanent mapping whose Until
        // is MaxValue. Any other error stops at once.
        foreach (var lease in new[] { LeaseSeconds, 0 })
        {
            try
            {
                var (reply, status) = await Gateway.Soap(control, router.UpnpService!, "AddPortMapping",
                    $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{external}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                    $"<NewInternalPort>{internalPort}</NewInternalPort><NewInternalClient>{localAddress}</NewInternalClient><NewEnabled>1</NewEnabled>" +
                    $"<NewPortMappingDescription>'beltavik?' test</NewPortMappingDescription><NewLeaseDuration>{lease}</NewLeaseDuration>", ct);
                // For a status other than 200, the error code is read from the SOAP reply.
                var code = status == 200 ? 0 : Gateway.ErrorCode(reply, status);
                if (code == 0)
                    return (new Mapping { Via = MapVia.Upnp, Gateway = router.Gateway, ExternalPort = external, InternalPort = internalPort,
                        InternalClient = localAddress, Control = router.UpnpControl, Service = router.UpnpService,
                        Until = lease == 0 ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow.AddSeconds(lease) }, 0);
                if (code != 725)
                    return (null, code);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return (null, -1); }
        }
        // Reached only when both leases were refused with 725.
        return (null, 725);
    }

    private static async Task<(Mapping? Mapping, int Error)> NatPmp(string gateway, int external, int internalPort, CancellationToken ct)
    {
        var buffer = await Gateway.Exchange(IPAddress.Parse(gateway), NatPmpRequest(internalPort, external, LeaseSeconds), ct);
        // A usable reply is at least 16 bytes long, with version 0 and opcode 130, which is
        // map-TCP opcode 2 with the response bit 128 set.
        if (buffer is not { Length: >= 16 } || buffer[0] != 0 || buffer[1] != 130)
            return (null, -1);
        var result = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2));
        if (result != 0)
            return (null, result);
        // The router may grant an external port and lease that differ from the request, and the
        // granted values are what gets stored.
        var mapped = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(10));
        var lease = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(12));
        return (new Mapping { Via = MapVia.NatPmp, Gateway = gateway, ExternalPort = mapped, InternalPort = internalPort,
            Until = DateTimeOffset.UtcNow.AddSeconds(lease) }, 0);
    }

    private static async Task<(Mapping? Mapping, int Error)> Pcp(string gateway, string localAddress, int external, int internalPort, CancellationToken ct)
    {
        // The 12-byte nonce ties the mapping to this request and is needed again to delete it.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var buffer = await PcpExchange(gateway, localAddress, nonce, external, internalPort, LeaseSeconds, ct);
        // A usable response is at least 60 bytes long, with version 2 and opcode 1 plus the
        // response bit; the result code is in byte 3 and the assigned external port at offset 42.
        if (buffer is not { Length: >= 60 } || buffer[0] != 2 || buffer[1] != (128 | 1))
            return (null, -1);
        if (buffer[3] != 0)
            return (null, buffer[3]);
        var lease = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4));
        var mapped = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(42));
        return (new Mapping { Via = MapVia.Pcp, Gateway = gateway, ExternalPort = mapped, InternalPort = internalPort,
            InternalClient = localAddress, Nonce = Convert.ToBase64String(nonce), Until = DateTimeOffset.UtcNow.AddSeconds(lease) }, 0);
    }

    private static byte[] NatPmpRequest(int internalPort, int external, uint lifetime)
    {
        // Layout: version 0, opcode 2 for TCP, two reserved bytes, internal port, suggested
        // external port and lifetime, all big-endian.
        var datagram = new byte[12];
        datagram[1] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(4), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(6), (ushort)external);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(8), lifetime);
        return datagram;
    }

    private static async Task<byte[]?> PcpExchange(string gateway, string localAddress, byte[] nonce, int external, int internalPort, uint lifetime, CancellationToken ct)
    {
        // The 60-byte MAP request holds version 2 and opcode 1, the lifetime at 4, the client
        // address as IPv6 at 8 (IPAddress.Any if localAddress does not parse), the nonce at 24,
        // protocol 6 for TCP at 36, the ports at 40 and 42, and the suggested external address at
        // 44.
        var datagram = new byte[60];
        datagram[0] = 2;
        datagram[1] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(4), lifetime);
        (Addresses.Parse(localAddress) ?? IPAddress.Any).MapToIPv6().GetAddressBytes().CopyTo(datagram, 8);
        nonce.CopyTo(datagram, 24);
        datagram[36] = 6;
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(40), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(42), (ushort)external);
        IPAddress.Any.MapToIPv6().GetAddressBytes().CopyTo(datagram, 44);
        return await Gateway.Exchange(IPAddress.Parse(gateway), datagram, ct);
    }
}
