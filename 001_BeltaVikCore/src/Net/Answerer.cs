/*
 * Runs a TCP listener on a random high port that proves a port is reachable: a client sends one
 * line naming a registered nonce and a port, and gets back a proof built from that nonce's key.
 * Start binds the listener and launches the accept loop, and Accept(nonce, key) registers keys
 * that the handlers read concurrently. Each answered client is queued in Callers for the owner to
 * drain. DisposeAsync cancels the shared token, which ends the loop and any handler waiting on it.
 */
namespace BeltaVik.Core.Net;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BeltaVik.Shared;

/// <summary>
/// Answers nonce probes on a high port. A caller that sends the right nonce and the port it dialled gets <see cref="ProbeProof"/> back and
/// is queued as <c>ip|port</c>; whether that port was in the list is the caller's check, not this class's.
/// </summary>
public sealed class Answerer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly Task loop;
    private readonly ConcurrentDictionary<string, byte[]> keys = new();
    private readonly CancellationTokenSource stop = new();

    public ConcurrentQueue<string> Callers { get; } = new();

    private Answerer(TcpListener listener)
    {
        this.listener = listener;
        loop = Task.Run(Accept);
    }

    /// <summary>
    /// Registering the same nonce a second time replaces its key.
    /// </summary>
    public void Accept(string nonce, byte[] key) => keys[nonce] = key;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Takes a random port from the dynamic range, trying a few times.</summary>
    public static Answerer Start()
    {
        // Up to twelve random ports from 49152 to 65535 are tried, since Next's upper bound is
        // exclusive; a bind conflict throws SocketException and the next port is tried.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var dual = Socket.OSSupportsIPv6;
            var listener = new TcpListener(dual ? IPAddress.IPv6Any : IPAddress.Any, Random.Shared.Next(49152, 65536));
            try
            {
                // Dual mode lets one IPv6 socket also accept IPv4 clients, which then show up as
                // IPv4-mapped addresses, hence the mapping back when callers are queued.
                if (dual) listener.Server.DualMode = true;
                listener.Start();
                return new Answerer(listener);
            }
            catch (SocketException) { listener.Stop(); }
        }
        throw new InvalidOperationException("no free port for the answerer");
    }

    private async Task Accept()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation, a stopped listener or disposal all end the loop quietly.
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            // Each client gets its own task, so a slow sender cannot hold up accepting the next
            // one.
            _ = Task.Run(() => Answer(client));
        }
    }

    private async Task Answer(TcpClient client)
    {
        using (client)
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // Reading and writing together must finish within four seconds, and stopping the
            // answerer cancels them too.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var stream = client.GetStream();
            var buffer = new byte[128];
            var length = 0;
            // Reads until a newline arrives or 128 bytes are in, so a longer line is parsed cut
            // off; a connection closed before that ends the handler with no reply.
            while (length < buffer.Length && Array.IndexOf(buffer, (byte)'\n', 0, length) < 0)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
                if (read == 0) return;
                length += read;
            }
            var words = Encoding.ASCII.GetString(buffer, 0, length).Trim().Split(' ');
            // The expected line is BELTAVIK1, the nonce and the port, separated by single spaces.
            // An unknown nonce or a port that is not a number closes the connection without an
            // answer.
            if (words is not ["BELTAVIK1", var nonce, var text]
                || !keys.TryGetValue(nonce, out var key) || !int.TryParse(text, out var port)) return;
            await stream.WriteAsync(Encoding.ASCII.GetBytes(ProbeProof.For(key, nonce, port) + "\n"), timeout.Token);
            var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
            var address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            Callers.Enqueue($"{address}|{port}");
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        await loop;
        stop.Dispose();
    }
}
