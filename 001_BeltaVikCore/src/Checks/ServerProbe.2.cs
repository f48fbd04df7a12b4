using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

// Every question the application asks of its server is made through here, and
// nothing else. Keeping the transport in one place is what makes the checks
// themselves testable: they read facts the app gathers, and the connection
// behind the outcome stops being part of what is being checked.
//
// Every method returns instead of throwing. An unreachable server or a refused
// ticket reaches the application as a reason the question could not be asked.
public class ServerProbe
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(6);

    public const string DeleteTokenHeader = "X-Delete-Token";

    public ServerProbe(HttpClient https, HttpClient plain)
    {
        this.https = https;
        this.plain = plain;
    }

    private readonly HttpClient https;
    private readonly HttpClient plain;

    // Whether anything is there to ask at all, and if so what. Where the port
    // answers without the server's reply, the interesting part is the portal's
    // name — so it is kept rather than only making the answer "captive".
    public async Task<OnlineReport> Online(CancellationToken ct)
    {
        var names = Resolves("beltavik.example", ct);
        var info = Info(ct);
        var web = Plain(ct);
        await Task.WhenAll(names, info, web);
        var (answers, portal) = web.Result;
        if (info.Result != null)
        {
            return new OnlineReport
                { State = answers == false ? OnlineState.Captive : OnlineState.Live, Server = info.Result, Portal = portal };
        }

        if (answers == false)
        {
            return new OnlineReport { State = OnlineState.Captive, Portal = portal };
        }

        return new OnlineReport { State = names.Result ? OnlineState.Unreachable : OnlineState.Down };
    }

    // The address the server sees the application connect from, over one
    // address family.
    public async Task<ViewIp?> Echo(bool v6, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            var baseUrl = v6 ? Endpoints.BaseV6 : Endpoints.BaseV4;
            return await https.GetFromJsonAsync(
                baseUrl + "/api/ip",
                BeltaVikJsonContext.Default.ViewIp, timeout.Token);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // A probe ticket for one address family, or the server's refusal. Asked
    // per family, because each sees a different address; a refusal may name
    // the wait, which is the server's to give.
    public async Task<(ViewProbeTicket? ticket, ViewRefusal? refusal)> Ticket(bool v6, CancellationToken ct)
    {
        var baseUrl = v6 ? Endpoints.BaseV6 : Endpoints.BaseV4;
        return await Send(HttpMethod.Post, baseUrl + "/api/probe/ticket", null,
            BeltaVikJsonContext.Default.ViewProbeTicket, ct);
    }

    // Asks the server to dial back to the given ports over one address
    // family. It is given longer than the other calls, because the server
    // waits on the user's network.
    public async Task<(ViewProbe? probe, ViewRefusal? refusal)> Knock(bool v6, string id, System.Collections.Generic.List<int> ports, CancellationToken ct)
    {
        var baseUrl = v6 ? Endpoints.BaseV6 : Endpoints.BaseV4;
        var form = JsonContent.Create(new ProbeForm { Ports = ports }, BeltaVikJsonContext.Default.ProbeForm);
        return await Send(HttpMethod.Post, baseUrl + Endpoints.Probe.POST_M_Run(id), form,
            BeltaVikJsonContext.Default.ViewProbe, ct, TimeSpan.FromSeconds(30));
    }

    // Uploads a diagnostic report to be shared; returns what the server made
    // of it, or its refusal.
    public async Task<(ViewShared? shared, ViewRefusal? refusal)> Share(string json, CancellationToken ct)
    {
        var body = new StringContent(json, Encoding.UTF8, "application/json");
        return await Send(HttpMethod.Post, Endpoints.Base + "/api/share",
            body, BeltaVikJsonContext.Default.ViewShared, ct);
    }

    // The one way a shared version is taken off the server before its day is
    // up: the token the server gave with it, in a header, for that version
    // alone — so "my versions" is never something for anyone to enumerate.
    public async Task<bool> Unshare(string id, string token, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete,
                Endpoints.Base + Endpoints.Share.DELETE_M_One(id));
            request.Headers.TryAddWithoutValidation(DeleteTokenHeader, token);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            using var response = await https.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task<(T? value, ViewRefusal? refusal)> Send<T>(
        HttpMethod method, string url, HttpContent? content,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken ct,
        TimeSpan? patience = null) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(method, url);
            request.Content = content;

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(patience ?? Patience);
            using var response = await https.SendAsync(request, timeout.Token);

            if (response.IsSuccessStatusCode)
            {
                var value = await response.Content.ReadFromJsonAsync(type, timeout.Token);
                return (value, null);
            }

            // A refusal reads the same as anything else: that the question
            // could not be asked. What differs is on this side of the wire.
            ViewRefusal? refusal = null;
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                refusal = await response.Content.ReadFromJsonAsync(
                    BeltaVikJsonContext.Default.ViewRefusal, timeout.Token);
            }

            return (null, refusal ?? new ViewRefusal { Reason = $"http-{(int)response.StatusCode}" });
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (null, new ViewRefusal { Reason = "unreachable" });
        }
    }

    public static async Task<System.Net.IPAddress?> ResolveV4(CancellationToken ct)
    {
        try
        {
            return (await Dns.GetHostAddressesAsync(
                "v4.beltavik.example", System.Net.Sockets.AddressFamily.InterNetwork, ct))
                .FirstOrDefault();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public static async Task<System.Net.IPAddress[]> ServerAddresses(CancellationToken ct)
    {
        try
        {
            return await Dns.GetHostAddressesAsync("beltavik.example", ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return System.Array.Empty<System.Net.IPAddress>();
        }
    }

    private static async Task<bool> Resolves(string host, CancellationToken ct)
    {
        try
        {
            return (await Dns.GetHostAddressesAsync(host, ct)).Length > 0;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task<ViewInfo?> Info(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            return await https.GetFromJsonAsync(
                Endpoints.Base + "/api/info", BeltaVikJsonContext.Default.ViewInfo, timeout.Token);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // The unencrypted name, without following any redirect. Port 80 answering is
    // normal — the server sends it to HTTPS — so what matters is where it sends
    // it, and whether the reply is the application's at all.
    private async Task<(bool? answers, string? portal)> Plain(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            using var response = await plain.GetAsync(
                "http://beltavik.example/api/info",
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);

            var location = response.Headers.Location;
            if ((int)response.StatusCode is >= 300 and < 400 && location != null)
            {
                var target = location.IsAbsoluteUri ? location : new Uri(new Uri("http://beltavik.example"), location);
                var intended = target.Scheme == Uri.UriSchemeHttps
                    && string.Equals(target.Host, "beltavik.example", StringComparison.OrdinalIgnoreCase);

                return (intended, intended ? null : target.Host);
            }

            if (response.IsSuccessStatusCode
                && response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                return (true, null);
            }

            return (false, null);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (null, null);
        }
    }
}

// What the online check measured: whether the server could be reached, and — if
// a portal answered in its place — that portal's name.
public class OnlineReport
{
    public OnlineState State { get; set; }
    public ViewInfo? Server { get; set; }
    public string? Portal { get; set; }
}
