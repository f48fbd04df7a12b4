/*
 * Stand-in for a receiving mail host (gmail-smtp-in.l.google.com, outlook-com.olc.protection.outlook.com):
 * on port 25 of its address it greets with "220", as an SMTP server does, and says goodbye to QUIT.
 * Nothing is ever delivered.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BeltaVik.Stubs;

public static class MailHost
{
    public static Task Start(IPAddress at)
    {
        var listener = new TcpListener(at, 25);
        listener.Start();
        return Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private static async Task Serve(TcpClient client)
    {
        using (client)
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var here = ((IPEndPoint)client.Client.LocalEndPoint!).Address;
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"220 [{here}] ESMTP stand-in ready\r\n"), timeout.Token);
            while (await reader.ReadLineAsync(timeout.Token) is { } line)
            {
                var quit = line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(quit ? "221 2.0.0 Bye\r\n" : "502 5.5.2 Command not implemented\r\n"), timeout.Token);
                if (quit) return;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
    }
}
