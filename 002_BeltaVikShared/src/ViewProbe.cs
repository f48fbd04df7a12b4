/*
 * These types describe a port check. A ticket carries an id, nonce, key, address and a seconds
 * count, and a form lists the ports to test. The result pairs each port with an outcome and lists
 * the route as hops.
 */
using System.Security.Cryptography;
using System.Text;

namespace BeltaVik.Shared;

public class ViewProbeTicket
{
    public string Id { get; set; } = string.Empty;

    public string Nonce { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public int Seconds { get; set; }
}

public class ProbeForm
{
    public List<int> Ports { get; set; } = [];
}

public enum ProbeOutcome
{
    Reached,
    OpenNotYou,
    Refused,
    TimedOut,
}

public class ViewProbePort
{
    public int Port { get; set; }

    public ProbeOutcome Outcome { get; set; }
}

public class ViewHop
{
    public int Distance { get; set; }

    public string Address { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public double Milliseconds { get; set; }
}

public class ViewProbe
{
    public string Address { get; set; } = string.Empty;

    public List<ViewProbePort> Ports { get; set; } = [];

    public List<ViewHop> Route { get; set; } = [];
}

public class ViewRefusal
{
    public string Reason { get; set; } = string.Empty;

    public int RetryAfterSeconds { get; set; }
}

public static class ProbeProof
{
    public const string Greeting = "BELTAVIK1";

    /// <summary>
    /// Takes the HMAC-SHA256 of the ASCII text nonce|port under the key and returns it as lowercase
    /// hex. For nonce "ab" and port 443, the hashed text is "ab|443". Changing the layout or the
    /// hex case changes every proof.
    /// </summary>
    public static string For(byte[] key, string nonce, int port) => Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{nonce}|{port}")));
}
