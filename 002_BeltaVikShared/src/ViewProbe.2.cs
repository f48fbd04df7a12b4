/*
 * Data shapes for a port probe: a ticket with id, nonce, key, address and seconds; a form listing
 * ports; a result giving each port's outcome and a route of hops; and a refusal with a retry
 * delay. ProbeProof derives a per-port proof value from a key and a nonce.
 */
using System.Security.Cryptography;
using System.Text;

namespace BeltaVik.Shared;

public class ViewProbeTicket
{
    public string Id { get; set; }

    public string Nonce { get; set; }

    public string Key { get; set; }

    public string Address { get; set; }

    public int Seconds { get; set; }
}

public class ProbeForm
{
    public List<int> Ports { get; set; } = [];
}

public class ViewProbePort
{
    public int Port { get; set; }

    public ProbeOutcome Outcome { get; set; }
}

public class ViewHop
{
    public int Distance { get; set; }

    public string Address { get; set; }

    public string Name { get; set; }

    public double Milliseconds { get; set; }
}

public class ViewProbe
{
    public string Address { get; set; }

    public List<ViewProbePort> Ports { get; set; } = [];

    public List<ViewHop> Route { get; set; } = [];
}

public class ViewRefusal
{
    public string Reason { get; set; }

    public int RetryAfterSeconds { get; set; }
}

public static class ProbeProof
{
    public const string Greeting = "BELTAVIK1";

    /// <summary>
    /// Builds the text nonce, a pipe, then the port, so nonce "ab" with port 443 gives "ab|443". It
    /// then returns that text's HMAC-SHA256 under key as 64 lowercase hex characters.
    /// </summary>
    public static string For(byte[] key, string nonce, int port)
        => Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{nonce}|{port}")));
}

public enum ProbeOutcome { Reached, OpenNotYou, Refused, TimedOut }
