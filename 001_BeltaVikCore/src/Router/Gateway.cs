using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using BeltaVik.Core.Net;

namespace BeltaVik.Core.Router;

/// <summary>
/// Asks the local gateway what it is called, how it is made, whether it will hand out ports
/// and which address it answers on for the rest of the world — going through every door it
/// will open, because a router rarely admits to all of them. That is the protocol layer.
/// Choosing two strangers and measuring through them is the prober's ring.
/// </summary>
public static class Gateway {
    const int PortMappingPort = 5351;

    static readonly IPEndPoint Ssdp = new(IPAddress.Parse("239.255.255.250"), 1900);
    static readonly string[] SearchTargets = [
        "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
    ];

    // The callback can only lead to somewhere on the local network, and there is no reason to
    // follow anything.
    static readonly HttpClient Lan = new(new SocketsHttpHandler {
        UseProxy = false, AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(2)
    }) { Timeout = TimeSpan.FromSeconds(4) };

    public static async Task<RouterReport> Inspect(IPlatform platform, string gateway, CancellationToken ct) {
        RouterReport report = new() { Gateway = gateway };
        IPAddress? target = Addresses.Parse(gateway);
        if (target is null || target.AddressFamily != AddressFamily.InterNetwork) return report;

        // Independent doors, so they are walked in parallel: a dead UPnP gateway must not cost
        // the three seconds it takes to learn that.
        await Task.WhenAll(Upnp(platform, target, report, ct), NatPmp(target, report, ct),
            Pcp(target, report, ct));
        return report;
    }

    static async Task Upnp(IPlatform platform, IPAddress gateway, RouterReport report, CancellationToken ct) {
        Uri? location = null;
        try { location = await Discover(platform, gateway, ct); } catch (Exception) when (!ct.IsCancellationRequested) { }
        if (location is null) return;

        try {
            XDocument description = XDocument.Parse(await Lan.GetStringAsync(location, ct));
            XElement? device = description.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "device");
            if (device is null) return;

            report.Upnp = Answer.Answered;
            report.UpnpVersion = Text(device, "deviceType")?.EndsWith(":2", StringComparison.Ordinal) == true ? 2 : 1;
            report.Name = Text(device, "friendlyName");
            report.Make = Text(device, "manufacturer");
            report.Model = Text(device, "modelName");

            // Walk the tree, because nests of devices exist and "first service" is not the right one.
            (string? type, string? control) service = device.Descendants()
                .Where(e => e.Name.LocalName == "service")
                .Select(e => (type: Text(e, "serviceType"), control: Text(e, "controlURL")))
                .FirstOrDefault(s => s.type is not null && (s.type.Contains(":WANIPConnection:")
                    || s.type.Contains(":WANPPPConnection:")));
            if (service.type is null || service.control is null) return;

            // The control URL must stay on the local network, or this becomes an SSRF.
            Uri baseUrl = description.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "URLBase")
                ?.Value is { } b && Uri.TryCreate(b, UriKind.Absolute, out Uri? given) && IsLocal(given) ? given : location;
            if (!Uri.TryCreate(baseUrl, service.control, out Uri? control) || !IsLocal(control)) return;

            report.UpnpControl = control.ToString();
            report.UpnpService = service.type;
            await ExternalAddress(control, service.type, report, ct);
        } catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// One SOAP round trip. <c>ExternalIPAddress</c> and <c>AddPortMapping</c> are this shape
    /// and nothing else.
    /// </summary>
    public static async Task<(XDocument Answer, int Status)> Soap(Uri control, string serviceType, string action, string arguments, CancellationToken ct) {
        string body = $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{action} xmlns:u=\"{serviceType}\">{arguments}</u:{action}></s:Body></s:Envelope>";
        using HttpRequestMessage request = new(HttpMethod.Post, control) { Content = new StringContent(body, Encoding.UTF8) };
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#{action}\"");
        using HttpResponseMessage response = await Lan.SendAsync(request, ct);
        return (XDocument.Parse(await response.Content.ReadAsStringAsync(ct)), (int)response.StatusCode);
    }

    /// <summary>A SOAP fault carries the verdict inside a 500; this is what says whether somebody answered.</summary>
    public static int ErrorCode(XDocument answer, int status)
        => int.TryParse(answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value, out int e)
            ? e : status;

    static async Task ExternalAddress(Uri control, string serviceType, RouterReport report, CancellationToken ct) {
        (XDocument document, int status) = await Soap(control, serviceType, "GetExternalIPAddress", "", ct);
        string? text = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value?.Trim();
        IPAddress? parsed = Addresses.Parse(text);
        if (parsed is null) {
            report.UpnpError = ErrorCode(document, status);
            report.Upnp = Answer.Refused;
            return;
        }
        report.WanAddress = text;
    }

    /// <summary>The gateway whose answer came from its own address is the one to ask.</summary>
    static async Task<Uri?> Discover(IPlatform platform, IPAddress gateway, CancellationToken ct) {
        // Joins the group so that a gateway which only speaks to subscribers can answer; a
        // search into a port nobody listens on gets eaten before the router is ever asked.
        using IDisposable hold = platform.AllowMulticast();
        using UdpClient udp = new(AddressFamily.InterNetwork);
        List<(IPAddress Sender, Uri Location)> answers = [];
        try {
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            foreach (string st in SearchTargets) {
                byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                await udp.SendAsync(search, Ssdp, ct);
                await udp.SendAsync(search, Ssdp, ct); // these go once, and a lost one is indistinguishable from silence
            }

            using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(ct);
            window.CancelAfter(TimeSpan.FromSeconds(2.5));
            while (true) {
                UdpReceiveResult result = await udp.ReceiveAsync(window.Token);
                Dictionary<string, string> headers = ParseHeaders(Encoding.ASCII.GetString(result.Buffer));
                if (!headers.TryGetValue("LOCATION", out string? location)
                    || !Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) || !IsLocal(uri)) continue;
                answers.Add((result.RemoteEndPoint.Address, uri));
            }
        } catch (SocketException) { return null; } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* the window is simply over */ }

        if (answers.Count == 0) return null;
        return answers.OrderByDescending(a => a.Sender.Equals(gateway)).First().Location;
    }

    /// <summary>
    /// A single UDP request, retried once and then forgotten: these protocols promise exactly one
    /// answer, and a router that ignores one never sends it again.
    /// </summary>
    static async Task NatPmp(IPAddress gateway, RouterReport report, CancellationToken ct) {
        byte[]? answer = await Exchange(gateway, [0, 0], ct); // version 0, op 0: what is my address
        if (answer is null) return;
        if (answer.Length < 12 || answer[0] != 0 || answer[1] != 128) return; // not mine, or not answering
        report.NatPmpResult = (answer[2] << 8) | answer[3];
        if (report.NatPmpResult != 0) { report.NatPmp = Answer.Refused; return; }
        report.NatPmp = Answer.Answered;
        IPAddress address = new(answer.AsSpan(8, 4));
        if (report.WanAddress is null && !address.Equals(IPAddress.Any)) report.WanAddress = address.ToString();
    }

    static async Task Pcp(IPAddress gateway, RouterReport report, CancellationToken ct) {
        using UdpClient udp = new(AddressFamily.InterNetwork);
        try { udp.Connect(gateway, PortMappingPort); } catch (SocketException) { return; }
        IPAddress local = ((IPEndPoint?)udp.Client.LocalEndPoint)?.Address ?? IPAddress.Any;
        // ANNOUNCE is as good as a MAP and leaves nothing on the router to clean up.
        byte[] request = new byte[24];
        request[0] = 2;
        local.MapToIPv6().GetAddressBytes().CopyTo(request, 8);
        byte[]? answer = await Exchange(udp, request, ct);
        if (answer is null || answer.Length < 24 || answer[0] != 2 || answer[1] != 128) return;
        report.PcpResult = answer[3];
        report.Pcp = answer[3] == 0 ? Answer.Answered : Answer.Refused;
    }

    /// <summary>
    /// One request to one door; up to two tries, because vNat and carrier NAT both drop the
    /// first packet of a quiet conversation.
    /// </summary>
    public static async Task<byte[]?> Exchange(IPAddress gateway, byte[] request, CancellationToken ct) {
        using UdpClient udp = new(AddressFamily.InterNetwork);
        try { udp.Connect(gateway, PortMappingPort); } catch (SocketException) { return null; }
        return await Exchange(udp, request, ct);
    }

    public static async Task<byte[]?> Exchange(UdpClient udp, byte[] request, CancellationToken ct) {
        foreach (int wait in new[] { 1000, 2000 }) { // and again with two seconds to answer: two tries at most
            try {
                await udp.SendAsync(request, ct);
                using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                window.CancelAfter(wait);
                return (await udp.ReceiveAsync(window.Token)).Buffer;
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            } catch (SocketException) { return null; }
        }
        return null;
    }

    static Dictionary<string, string> ParseHeaders(string message) {
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in message.Split("\r\n")) {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return headers;
    }

    static bool IsLocal(Uri uri) => uri.Scheme == Uri.UriSchemeHttp
        && IPAddress.TryParse(uri.Host, out IPAddress? host)
        && Addresses.Classify(host) is AddressKind.Private or AddressKind.LinkLocal or AddressKind.Shared or AddressKind.Loopback;

    static string? Text(XElement parent, string name) {
        string? value = parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
