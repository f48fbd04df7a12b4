/*
 * Starts the stand-ins named on the command line, each as kind=value, in this process and in the
 * network namespace it was started in; prints "ready" once every one of them listens, then runs
 * until stopped. stubs/run starts it twice: on the far side (server, STUN servers, mail hosts) and
 * in the router.
 *   server=CERT.pem,KEY.pem     the program's server (Server.cs)
 *   stun=IP:PORT                a STUN server (StunServer.cs)
 *   mail=IP                     a mail host's SMTP greeting on port 25 (MailHost.cs)
 *   router=LAN,UPNP,WAN         the home router (Router.cs)
 * Networks.Within below is the one address test the server and the router share.
 */
using System.Net;
using System.Runtime.InteropServices;
using BeltaVik.Stubs;

// Stopped is the normal end (stubs/run stops them with SIGTERM): no word about it.
using var stopped = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => Environment.Exit(0));
var running = new List<Task>();
foreach (var arg in args)
{
    var (kind, value) = arg.IndexOf('=') is > 0 and var at ? (arg[..at], arg[(at + 1)..]) : (arg, "");
    var parts = value.Split(',');
    running.Add(kind switch
    {
        "server" => await Server.Start(parts[0], parts[1]),
        "stun" => StunServer.Start(IPEndPoint.Parse(value)),
        "mail" => MailHost.Start(IPAddress.Parse(value)),
        "router" => await Router.Start(IPAddress.Parse(parts[0]), IPAddress.Parse(parts[1]), IPAddress.Parse(parts[2])),
        _ => throw new ArgumentException($"unknown stand-in '{arg}'"),
    });
}
Console.WriteLine("ready");
// A stand-in that stops on its own has failed: say why and stop the rest with it.
var ended = await Task.WhenAny(running);
Console.Error.WriteLine(ended.Exception?.ToString() ?? "a stand-in ended");
return 1;

public static class Networks
{
    /// <summary>Whether the first <paramref name="prefix"/> bits of both addresses are the same.</summary>
    public static bool Within(IPAddress address, IPAddress network, int prefix)
    {
        var (a, b) = (address.GetAddressBytes(), network.GetAddressBytes());
        if (a.Length != b.Length) return false;
        for (var bit = 0; bit < prefix; bit++)
            if (((a[bit / 8] ^ b[bit / 8]) & (0x80 >> (bit % 8))) != 0) return false;
        return true;
    }
}
