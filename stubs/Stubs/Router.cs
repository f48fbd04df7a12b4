/*
 * Stand-in for the home router (namespace bv-router, gateway 192.0.2.1): answers SSDP searches on
 * the LAN; serves its UPnP IGD:2 description and WANIPConnection:2 control (GetExternalIPAddress,
 * AddPortMapping, DeletePortMapping) on its link-local address; answers NAT-PMP and PCP on UDP 5351
 * of its LAN address. Every mapping it is asked for becomes a real DNAT rule (nftables) from its
 * WAN address to the client, gone again when deleted or when its lease ends. Forwarding and the
 * masquerade around it are stubs/run's.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BeltaVik.Stubs;

/// <summary>
/// Keeps every mapping, whichever of UPnP, NAT-PMP or PCP made it, in one list under one lock. A
/// port held through one protocol is therefore refused by UPnP or swapped for another port by
/// NAT-PMP and PCP. After each change the whole nftables chain is rewritten from that list. A
/// five-second timer drops leases that have run out. Start must run first: it sets the addresses
/// and creates the table that every later Apply flushes and refills.
/// </summary>
public static class Router
{
    private sealed class Map
    {
        public required string Via { get; init; }
        public required string Protocol { get; init; }
        public required int External { get; init; }
        public required IPAddress Client { get; set; }
        public required int Internal { get; set; }
        public byte[]? Nonce { get; init; }
        public DateTimeOffset Until { get; set; }
    }

    private const int DescriptionPort = 5000;
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:2";
    private static readonly List<Map> Maps = [];
    private static readonly Lock Gate = new();
    private static readonly long Started = Environment.TickCount64;
    private static readonly string Uuid = Guid.NewGuid().ToString();
    private static IPAddress lan = IPAddress.None, upnp = IPAddress.None, wan = IPAddress.None;
    private static int lanPrefix;

    /// <param name="lan">the LAN address: the clients' gateway, NAT-PMP and PCP</param>
    /// <param name="upnp">the link-local address the UPnP description and control are served on</param>
    /// <param name="wan">the outside address, which every mapping is made on</param>
    public static async Task<Task> Start(IPAddress lan, IPAddress upnp, IPAddress wan)
    {
        (Router.lan, Router.upnp, Router.wan) = (lan, upnp, wan);
        lanPrefix = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .First(u => u.Address.Equals(lan)).PrefixLength;
        Nft("add table ip stubrouter\nadd chain ip stubrouter mappings { type nat hook prerouting priority dstnat; policy accept; }\n");
        Apply();

        var ssdp = new UdpClient(AddressFamily.InterNetwork);
        ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), lan);
        var control = new UdpClient(new IPEndPoint(lan, 5351));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(upnp, DescriptionPort));
        var app = builder.Build();
        // Only the description and the control URL are served. The SCPD and event URLs that the
        // description names have no route here, so a client that fetches the SCPD gets a 404,
        // unlike a real IGD, which serves it.
        app.MapGet("/rootDesc.xml", () => Results.Text(Description(), "text/xml; charset=\"utf-8\""));
        app.MapPost("/ctl/IPConn", (Delegate)Control);
        await app.StartAsync();

        return Task.WhenAny(Task.Run(() => Searches(ssdp)), Task.Run(() => PortControl(control)),
            Task.Run(Expire), app.WaitForShutdownAsync());
    }

    // ─── SSDP ────────────────────────────────────────────────────────────────

    private static async Task Searches(UdpClient udp)
    {
        while (true)
        {
            var got = await udp.ReceiveAsync();
            var lines = Encoding.ASCII.GetString(got.Buffer).Split("\r\n");
            if (lines[0] != "M-SEARCH * HTTP/1.1") continue;
            var headers = lines.Skip(1).Where(l => l.IndexOf(':') > 0)
                .ToDictionary(l => l[..l.IndexOf(':')].Trim(), l => l[(l.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
            if (headers.GetValueOrDefault("MAN") != "\"ssdp:discover\"" || headers.GetValueOrDefault("ST") is not { } st) continue;
            // An IGD:2 answers searches for itself, its root, its uuid, and for IGD:1, which it also serves.
            if (st is not ("ssdp:all" or "upnp:rootdevice" or "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
                or "urn:schemas-upnp-org:device:InternetGatewayDevice:2") && st != $"uuid:{Uuid}") continue;
            // ssdp:all is answered once, as the IGD:2 root device, where a UPnP device sends one
            // answer for each of its devices and services.
            if (st == "ssdp:all") st = "urn:schemas-upnp-org:device:InternetGatewayDevice:2";
            var answer = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: http://{upnp}:{DescriptionPort}/rootDesc.xml\r\n" +
                         $"SERVER: Linux UPnP/2.0 BeltaVikStubs/1\r\nST: {st}\r\nUSN: uuid:{Uuid}::{st}\r\n\r\n";
            // The answer goes out at once, whatever MX says. A UPnP device first waits a random
            // time of up to MX seconds.
            await udp.SendAsync(Encoding.ASCII.GetBytes(answer), got.RemoteEndPoint);
        }
    }

    // ─── UPnP description and SOAP control ──────────────────────────────────

    private static string Description() =>
        $"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <specVersion><major>1</major><minor>1</minor></specVersion>
          <device>
            <deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:2</deviceType>
            <friendlyName>BeltaVik stand-in router ({lan})</friendlyName>
            <manufacturer>BeltaVik stubs</manufacturer>
            <modelName>Stand-in IGD</modelName>
            <UDN>uuid:{Uuid}</UDN>
            <deviceList><device>
              <deviceType>urn:schemas-upnp-org:device:WANDevice:2</deviceType>
              <friendlyName>WAN device</friendlyName>
              <UDN>uuid:{Uuid}-wan</UDN>
              <deviceList><device>
                <deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:2</deviceType>
                <friendlyName>WAN connection</friendlyName>
                <UDN>uuid:{Uuid}-conn</UDN>
                <serviceList><service>
                  <serviceType>{Service}</serviceType>
                  <serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
                  <controlURL>/ctl/IPConn</controlURL>
                  <eventSubURL>/evt/IPConn</eventSubURL>
                  <SCPDURL>/WANIPCn.xml</SCPDURL>
                </service></serviceList>
              </device></deviceList>
            </device></deviceList>
          </device>
        </root>
        """;

    private static async Task<IResult> Control(HttpContext context)
    {
        XElement? call = null;
        try
        {
            var document = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted));
            call = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault();
        }
        catch (XmlException) { }
        if (call is null) return Fault(401, "Invalid Action");
        string? Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        var protocol = Arg("NewProtocol")?.ToLowerInvariant();
        var hasPort = int.TryParse(Arg("NewExternalPort"), out var external) && external is >= 0 and <= 65535;
        // The action is taken from the first element of the SOAP body, and the SOAPAction header
        // is not read. Only these three WANIPConnection actions are answered; any other,
        // GetSpecificPortMappingEntry or GetGenericPortMappingEntry included, gets 401 here, where
        // a real IGD:2 serves them.
        switch (call.Name.LocalName)
        {
            case "GetExternalIPAddress":
                return Answer("GetExternalIPAddress", $"<NewExternalIPAddress>{wan}</NewExternalIPAddress>");
            case "AddPortMapping":
                // NewRemoteHost, NewEnabled and NewPortMappingDescription are never read. Every
                // mapping is made for any remote host and is always enabled, as the rule Apply
                // writes matches only the WAN address and port.
                if (protocol is not ("tcp" or "udp") || !hasPort || !int.TryParse(Arg("NewInternalPort"), out var @internal)
                    || @internal is < 1 or > 65535 || !IPAddress.TryParse(Arg("NewInternalClient"), out var client)
                    || !OnLan(client) || !uint.TryParse(Arg("NewLeaseDuration"), out var lease))
                    return Fault(402, "Invalid Args");
                if (external == 0) return Fault(716, "WildCardNotPermittedInExtPort");
                // IGD:2 has no permanent leases: 0 and anything longer become the longest, a week.
                var until = DateTimeOffset.UtcNow.AddSeconds(lease is 0 or > 604800 ? 604800 : lease);
                lock (Gate)
                {
                    var held = Maps.FirstOrDefault(m => m.Protocol == protocol && m.External == external);
                    if (held is not null && !held.Client.Equals(client)) return Fault(718, "ConflictInMappingEntry");
                    if (held is not null) Maps.Remove(held);
                    Maps.Add(new Map { Via = "upnp", Protocol = protocol, External = external, Client = client, Internal = @internal, Until = until });
                    Apply();
                }
                return Answer("AddPortMapping", "");
            case "DeletePortMapping":
                if (protocol is not ("tcp" or "udp") || !hasPort) return Fault(402, "Invalid Args");
                lock (Gate)
                {
                    if (Maps.RemoveAll(m => m.Protocol == protocol && m.External == external) == 0) return Fault(714, "NoSuchEntryInArray");
                    Apply();
                }
                return Answer("DeletePortMapping", "");
            default:
                return Fault(401, "Invalid Action");
        }
    }

    private static IResult Answer(string action, string arguments) => Results.Text(Envelope(
        $"<u:{action}Response xmlns:u=\"{Service}\">{arguments}</u:{action}Response>"), "text/xml; charset=\"utf-8\"");

    private static IResult Fault(int code, string description) => Results.Text(Envelope(
        "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
        $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode><errorDescription>{description}</errorDescription></UPnPError>" +
        "</detail></s:Fault>"), "text/xml; charset=\"utf-8\"", statusCode: 500);

    private static string Envelope(string body) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{body}</s:Body></s:Envelope>";

    // ─── NAT-PMP (RFC 6886) and PCP (RFC 6887) on UDP 5351 ──────────────────

    private static async Task PortControl(UdpClient udp)
    {
        while (true)
        {
            var got = await udp.ReceiveAsync();
            var answer = got.Buffer is [0, ..] ? NatPmp(got.Buffer, got.RemoteEndPoint.Address)
                       : got.Buffer is [2, ..] ? Pcp(got.Buffer, got.RemoteEndPoint.Address)
                       : null;
            if (answer is not null) await udp.SendAsync(answer, got.RemoteEndPoint);
        }
    }

    private static uint Epoch => (uint)((Environment.TickCount64 - Started) / 1000);

    private static byte[]? NatPmp(byte[] request, IPAddress client)
    {
        if (request.Length < 2 || request[1] >= 128) return null;
        var op = request[1];
        var reply = new byte[op == 0 ? 12 : 16];
        reply[1] = (byte)(128 + op);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), Epoch);
        if (op == 0)
        {
            wan.GetAddressBytes().CopyTo(reply, 8);
            return reply;
        }
        if (op is not (1 or 2) || request.Length < 12)
        {
            reply[3] = 5;                                               // unsupported opcode
            return reply[..8];
        }
        var protocol = op == 1 ? "udp" : "tcp";
        var @internal = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4));
        var suggested = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(6));
        var lifetime = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(8), @internal);
        lock (Gate)
        {
            // A client's mapping is known by its internal port; lifetime 0 deletes it (port 0: all of them).
            var mine = Maps.Where(m => m.Via != "upnp" && m.Protocol == protocol && m.Client.Equals(client)).ToList();
            if (lifetime == 0)
            {
                Maps.RemoveAll(m => mine.Contains(m) && (@internal == 0 || m.Internal == @internal));
                Apply();
                return reply;
            }
            var map = mine.FirstOrDefault(m => m.Internal == @internal);
            if (map is null)
                Maps.Add(map = new Map { Via = "natpmp", Protocol = protocol, External = Free(protocol, suggested), Client = client, Internal = @internal });
            map.Until = DateTimeOffset.UtcNow.AddSeconds(lifetime);
            Apply();
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(10), (ushort)map.External);
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(12), lifetime);
        }
        return reply;
    }

    private static byte[]? Pcp(byte[] request, IPAddress client)
    {
        if (request.Length < 24 || request[1] >= 128) return null;
        var op = request[1];
        var reply = new byte[op == 1 && request.Length >= 60 ? 60 : 24];
        reply[0] = 2;
        reply[1] = (byte)(128 | op);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(8), Epoch);
        if (reply.Length == 60) request.AsSpan(24, 36).CopyTo(reply.AsSpan(24));   // a MAP answers in the request's own fields
        reply[3] = Result();
        // An error is given a lifetime too: how long the client may take it as the answer.
        if (reply[3] != 0) BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), 30);
        return reply;

        byte Result()
        {
            // Options after the fixed fields are not read, mandatory ones included, and the reply
            // carries none. A PCP server answers a mandatory option it does not support with
            // UNSUPP_OPTION.
            if (request.Length > 1100 || request.Length % 4 != 0) return 3;                  // MALFORMED_REQUEST
            if (!new IPAddress(request.AsSpan(8, 16)).Equals(client.MapToIPv6())) return 12; // ADDRESS_MISMATCH
            if (op == 0) return 0;                                                             // ANNOUNCE
            // PEER and every other opcode but ANNOUNCE and MAP get UNSUPP_OPCODE here.
            if (op != 1) return 4;                                                             // UNSUPP_OPCODE
            if (request.Length < 60) return 3;
            // Protocol 0, which PCP uses for all protocols, gets UNSUPP_PROTOCOL in this stub.
            var protocol = request[36] switch { 6 => "tcp", 17 => "udp", _ => null };
            if (protocol is null) return 9;                                                    // UNSUPP_PROTOCOL
            var @internal = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(40));
            if (@internal == 0) return 3;
            var lifetime = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)), 86400u);
            // Only the suggested port is taken into account. The suggested external address at
            // offset 44 is not read, and the answer always names the WAN address.
            var suggested = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(42));
            var nonce = request[24..36];
            lock (Gate)
            {
                var map = Maps.FirstOrDefault(m => m.Via != "upnp" && m.Protocol == protocol && m.Client.Equals(client) && m.Internal == @internal);
                // A PCP mapping belongs to the nonce that made it.
                if (map is not null && map.Nonce?.SequenceEqual(nonce) != true) return 2;     // NOT_AUTHORIZED
                if (lifetime == 0)
                {
                    if (map is not null) Maps.Remove(map);
                    Apply();
                    return 0;
                }
                if (map is null)
                    Maps.Add(map = new Map { Via = "pcp", Protocol = protocol, External = Free(protocol, suggested), Client = client, Internal = @internal, Nonce = nonce });
                map.Until = DateTimeOffset.UtcNow.AddSeconds(lifetime);
                Apply();
                BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), lifetime);
                BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(42), (ushort)map.External);
                wan.MapToIPv6().GetAddressBytes().CopyTo(reply, 44);
                return 0;
            }
        }
    }

    /// <summary>The port asked for when no mapping holds it, else a free one from the dynamic range.</summary>
    private static int Free(string protocol, int suggested)
    {
        bool Taken(int port) => Maps.Any(m => m.Protocol == protocol && m.External == port);
        if (suggested != 0 && !Taken(suggested)) return suggested;
        int port;
        do port = Random.Shared.Next(49152, 65536); while (Taken(port));
        return port;
    }

    private static bool OnLan(IPAddress client) => client.AddressFamily == AddressFamily.InterNetwork
        && !client.Equals(lan) && Networks.Within(client, lan, lanPrefix);


    // ─── The rules ───────────────────────────────────────────────────────────

    private static async Task Expire()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync())
            lock (Gate)
                if (Maps.RemoveAll(m => m.Until < DateTimeOffset.UtcNow) > 0) Apply();
    }

    /// <summary>Writes the mappings as they are now into the router's prerouting chain, in one go.</summary>
    private static void Apply()
    {
        var rules = new StringBuilder("flush chain ip stubrouter mappings\n");
        foreach (var map in Maps)
            rules.Append($"add rule ip stubrouter mappings ip daddr {wan} {map.Protocol} dport {map.External} dnat to {map.Client}:{map.Internal}\n");
        Nft(rules.ToString());
    }

    private static void Nft(string script)
    {
        using var nft = Process.Start(new ProcessStartInfo("nft", "-f -") { RedirectStandardInput = true, RedirectStandardError = true })!;
        nft.StandardInput.Write(script);
        nft.StandardInput.Close();
        var error = nft.StandardError.ReadToEnd();
        nft.WaitForExit();
        if (nft.ExitCode != 0) throw new InvalidOperationException($"nft: {error}");
    }
}
