/*
 * Stand-in for a STUN server (stun.beltavik.example:3478 and stun.nextcloud.com:443 over UDP):
 * answers each Binding request (RFC 5389) with a Binding success response whose
 * XOR-MAPPED-ADDRESS is the address and port the request really came from, sent from the very
 * address and port that were asked.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BeltaVik.Stubs;

public static class StunServer
{
    private const uint Cookie = 0x2112A442;

    public static Task Start(IPEndPoint at)
    {
        var udp = new UdpClient(at);
        return Task.Run(async () =>
        {
            while (true)
            {
                var got = await udp.ReceiveAsync();
                var request = got.Buffer;
                if (request.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(request) != 0x0001
                    || BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)) != Cookie) continue;
                var from = got.RemoteEndPoint;
                var reply = new byte[32];
                BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
                request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));          // cookie and transaction id
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
                reply[25] = 0x01;                                       // IPv4: the only family these addresses have
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(from.Port ^ (Cookie >> 16)));
                BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(28), BinaryPrimitives.ReadUInt32BigEndian(from.Address.GetAddressBytes()) ^ Cookie);
                await udp.SendAsync(reply, from);
            }
        });
    }
}
