/*
 * Stand-in for BeltaVik's own server (beltavik.example, v4.beltavik.example, v6.beltavik.example):
 * the routes of Shared's Endpoints that the program calls, each answered from the request itself.
 * HTTPS on 443 with the certificate stubs/run makes; plain HTTP on 80 upgrades to HTTPS on the
 * same host. Probe tickets and shares are kept in memory only; refusals are ViewRefusal JSON.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BeltaVik.Shared;

namespace BeltaVik.Stubs;

/// <summary>
/// Keeps probe tickets, shares and per-address request times in process memory. A ticket is removed
/// by the first run call that names it, whatever that call's outcome. That call then knocks back on
/// the ticket's address over TCP while tracing the route to it with pings, both at once. The two
/// transfer routes share one counter that lets four run at a time.
/// </summary>
public static class Server
{
    private record Ticket(ViewProbeTicket View, byte[] Key, IPAddress Address, DateTimeOffset Until);

    private record Share(string Token, string Json, DateTimeOffset Until);

    private static readonly ConcurrentDictionary<string, Ticket> Tickets = new();
    private static readonly ConcurrentDictionary<string, Share> Shares = new();
    private static readonly ConcurrentDictionary<string, List<DateTimeOffset>> Asked = new();
    private static int transfers;

    public static async Task<Task> Start(string certificate, string key)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            var pem = X509Certificate2.CreateFromPemFile(certificate, key);
            kestrel.ListenAnyIP(443, listen => listen.UseHttps(pem));
            kestrel.ListenAnyIP(80);
            kestrel.Limits.MaxRequestBodySize = Endpoints.Speed.MaxUpBytes;
        });
        var app = builder.Build();

        // Plain HTTP: the same path, upgraded to HTTPS on the host that was asked for.
        app.Use((context, next) => context.Request.IsHttps ? next(context) : Redirect(context));

        app.MapGet(Endpoints.Server.GET_Info, () => Results.Json(
            new ViewInfo { Version = BuildInfo.Version, Commit = BuildInfo.Commit, BuiltAt = BuildInfo.BuiltAt },
            BeltaVikJsonContext.Default.ViewInfo));

        app.MapGet(Endpoints.Server.GET_Ip, (HttpContext context) =>
        {
            var from = Source(context);
            // The stand-in has no registry: block, country and status stay empty for the program's own tables.
            return Results.Json(new ViewIp { Address = from.ToString(), Family = from.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6" },
                BeltaVikJsonContext.Default.ViewIp);
        });

        app.MapPost(Endpoints.Probe.POST_Ticket, (HttpContext context) =>
        {
            var from = Source(context);
            if (Own(context)) return Refuse("own-network", 403);
            if (TooMany("ticket", from, 20, TimeSpan.FromMinutes(10)) is > 0 and var wait) return Refuse("too-many", 429, wait);
            var key = RandomNumberGenerator.GetBytes(32);
            var view = new ViewProbeTicket
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                Key = Convert.ToBase64String(key), Address = from.ToString(), Seconds = 60,
            };
            Tickets[view.Id] = new Ticket(view, key, from, DateTimeOffset.UtcNow.AddSeconds(view.Seconds));
            return Results.Json(view, BeltaVikJsonContext.Default.ViewProbeTicket);
        });

        app.MapPost(Endpoints.Probe.POST_Run, async (string id, HttpContext context) =>
        {
            // A ticket is good for one knock, within its time, for the address it was given to.
            if (!Tickets.TryRemove(id, out var ticket) || ticket.Until < DateTimeOffset.UtcNow || !ticket.Address.Equals(Source(context)))
                return Refuse("unknown-ticket", 404);
            var form = await Read(context, BeltaVikJsonContext.Default.ProbeForm);
            if (form is null || form.Ports.Count is 0 or > 3 || form.Ports.Any(p => p is not (80 or 443 or >= 49152 and <= 65535)))
                return Refuse("bad-ports", 400);
            var route = Trace(ticket.Address, context.RequestAborted);
            var outcomes = await Task.WhenAll(form.Ports.Select(port => Knock(ticket, port, context.RequestAborted)));
            return Results.Json(new ViewProbe
            {
                Address = ticket.View.Address, Route = await route,
                Ports = [..form.Ports.Zip(outcomes, (port, outcome) => new ViewProbePort { Port = port, Outcome = outcome })],
            }, BeltaVikJsonContext.Default.ViewProbe);
        });

        app.MapPost(Endpoints.Share.POST_Create, async (HttpContext context) =>
        {
            var from = Source(context);
            if (TooMany("share", from, 10, TimeSpan.FromHours(1)) is > 0 and var wait) return Refuse("too-many", 429, wait);
            var json = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync(context.RequestAborted);
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return Refuse("bad-share", 400);
            }
            catch (JsonException) { return Refuse("bad-share", 400); }
            var until = DateTimeOffset.UtcNow.AddDays(30);
            var shared = new ViewShared
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                KeepUntil = until.ToString("yyyy-MM-dd"),
            };
            Shares[shared.Id] = new Share(shared.Token, json, until);
            return Results.Json(shared, BeltaVikJsonContext.Default.ViewShared);
        });

        app.MapDelete(Endpoints.Share.DELETE_One, (string id, HttpContext context) =>
        {
            if (!Shares.TryGetValue(id, out var share) || share.Until < DateTimeOffset.UtcNow) return Refuse("not-found", 404);
            var token = Encoding.UTF8.GetBytes(context.Request.Headers["X-Delete-Token"].ToString());
            if (!CryptographicOperations.FixedTimeEquals(token, Encoding.UTF8.GetBytes(share.Token))) return Refuse("bad-token", 403);
            Shares.TryRemove(id, out _);
            return Results.NoContent();
        });

        app.MapGet(Endpoints.Speed.GET_Down, async (int bytes, HttpContext context) =>
        {
            if (bytes <= 0) return Refuse("bad-size", 400);
            if (Interlocked.Increment(ref transfers) > 4) { Interlocked.Decrement(ref transfers); return Refuse("busy", 503, 10); }
            try
            {
                var left = Math.Min(bytes, Endpoints.Speed.MaxDownBytes);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength = left;
                var block = RandomNumberGenerator.GetBytes(64 << 10);
                for (; left > 0; left -= block.Length)
                    await context.Response.Body.WriteAsync(block.AsMemory(0, Math.Min(left, block.Length)), context.RequestAborted);
                return Results.Empty;
            }
            finally { Interlocked.Decrement(ref transfers); }
        });

        app.MapPost(Endpoints.Speed.POST_Up, async (HttpContext context) =>
        {
            if (Interlocked.Increment(ref transfers) > 4) { Interlocked.Decrement(ref transfers); return Refuse("busy", 503, 10); }
            try
            {
                // Kestrel refuses a body past MaxUpBytes (MaxRequestBodySize above).
                var buffer = new byte[64 << 10];
                while (await context.Request.Body.ReadAsync(buffer, context.RequestAborted) > 0) { }
                return Results.NoContent();
            }
            catch (BadHttpRequestException) { return Refuse("too-large", 413); }
            finally { Interlocked.Decrement(ref transfers); }
        });

        await app.StartAsync();
        return app.WaitForShutdownAsync();
    }

    private static Task Redirect(HttpContext context)
    {
        var request = context.Request;
        context.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
        context.Response.Headers.Location = $"https://{request.Host.Host}{request.PathBase}{request.Path}{request.QueryString}";
        return Task.CompletedTask;
    }

    private static IPAddress Source(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress!;
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>The caller is on the network this server was reached on, where a knock would never cross the line being tested.</summary>
    private static bool Own(HttpContext context) => NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Any(u => u.Address.Equals(context.Connection.LocalIpAddress) && Networks.Within(Source(context), u.Address, u.PrefixLength));

    /// <summary>Seconds to wait before this address may ask again, or 0 when it may ask now.</summary>
    private static int TooMany(string what, IPAddress address, int count, TimeSpan window)
    {
        var times = Asked.GetOrAdd($"{what}|{address}", _ => []);
        lock (times)
        {
            var now = DateTimeOffset.UtcNow;
            times.RemoveAll(t => t + window < now);
            if (times.Count >= count) return Math.Max(1, (int)Math.Ceiling((times[0] + window - now).TotalSeconds));
            times.Add(now);
            return 0;
        }
    }

    private static IResult Refuse(string reason, int status, int retryAfterSeconds = 0) => Results.Json(
        new ViewRefusal { Reason = reason, RetryAfterSeconds = retryAfterSeconds }, BeltaVikJsonContext.Default.ViewRefusal, statusCode: status);

    private static async Task<T?> Read<T>(HttpContext context, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        try { return await context.Request.ReadFromJsonAsync(type, context.RequestAborted); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException) { return default; }
    }

    /// <summary>Connect back to the ticket's address, greet, and check the answer against the ticket's proof.</summary>
    private static async Task<ProbeOutcome> Knock(Ticket ticket, int port, CancellationToken ct)
    {
        using var client = new TcpClient(ticket.Address.AddressFamily);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try { await client.ConnectAsync(ticket.Address, port, timeout.Token); }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused) { return ProbeOutcome.Refused; }
        catch (Exception) when (!ct.IsCancellationRequested) { return ProbeOutcome.TimedOut; }
        try
        {
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"{ProbeProof.Greeting} {ticket.View.Nonce} {port}\n"), timeout.Token);
            var buffer = new byte[128];
            var length = 0;
            while (length < buffer.Length && Array.IndexOf(buffer, (byte)'\n', 0, length) < 0)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
                if (read == 0) break;
                length += read;
            }
            var answer = Encoding.ASCII.GetString(buffer, 0, length).Trim();
            return answer == ProbeProof.For(ticket.Key, ticket.View.Nonce, port) ? ProbeOutcome.Reached : ProbeOutcome.OpenNotYou;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return ProbeOutcome.OpenNotYou; }
    }

    /// <summary>The way back to the caller: pings with growing time-to-live, up to the first that arrives.</summary>
    private static async Task<List<ViewHop>> Trace(IPAddress address, CancellationToken ct)
    {
        var replies = await Task.WhenAll(Enumerable.Range(1, 8).Select(async distance =>
        {
            try
            {
                using var ping = new Ping();
                return await ping.SendPingAsync(address, TimeSpan.FromSeconds(2), [], new PingOptions(distance, false), ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return null; }
        }));
        var hops = new List<ViewHop>();
        for (var i = 0; i < replies.Length && replies[i] is { } reply; i++)
        {
            var named = reply.Status is IPStatus.Success or IPStatus.TtlExpired or IPStatus.TimeExceeded;
            // No reverse names here: a hop's name stays null on the wire, as the program reads it.
            hops.Add(new ViewHop { Distance = i + 1, Address = named ? reply.Address.ToString() : null!, Name = null!, Milliseconds = reply.RoundtripTime });
            if (reply.Status == IPStatus.Success) break;
        }
        return hops;
    }
}
