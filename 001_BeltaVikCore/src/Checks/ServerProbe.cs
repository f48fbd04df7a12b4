/*
 * Performs every HTTP and DNS call to the companion server and turns each failure into a value.
 * Online starts a name lookup, an HTTPS info request and a plain HTTP request together, then
 * combines their results into one verdict. Echo, Ticket and Knock each go to the base for their IP
 * family, while Share, Unshare and Info use the plain base. Send maps every reply to a WebResult:
 * data on success, a refusal otherwise, and "unreachable" when no reply arrived. Every call
 * catches all errors except the caller's cancellation, which is passed on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using BeltaVik.Shared;
using static BeltaVik.Shared.Endpoints;

namespace BeltaVik.Core.Checks;

/// <summary>
///     <para>
///         Everything spoken to our server: the echo used to name reachable families, the connectivity verdict, and
///         the helpers around it. It holds nothing and stores nothing — one attempt, one answer, nothing remembered.
///     </para>
///     <para>
///         The family-specific bases each pin one IP stack; the plain base goes wherever the resolver picks.
///     </para>
/// </summary>
public class ServerProbe
{
    /// <summary>
    ///     Carries the delete token of a shared report, so the token is never part of a URL.
    /// </summary>
    public const string DeleteTokenHeader = "X-Delete-Token";

    /// <summary>
    ///     Generous: connectivity questions are asked for a living, and some captive portals answer slowly.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(6);

    /// <summary>
    /// https carries all requests except the plain HTTP probe, which goes through plain.
    /// </summary>
    private readonly HttpClient https;
    private readonly HttpClient plain;

    public ServerProbe(HttpClient https, HttpClient plain)
    {
        this.https = https;
        this.plain = plain;
    }

    /// <summary>
    ///     Whether the server can be reached: its name resolves, it answers over HTTPS, and plain HTTP is not
    ///     taken over by a captive portal.
    /// </summary>
    public async Task<OnlineReport> Online(CancellationToken ct)
    {
        var names = Resolves(Endpoints.Host, ct);
        var info = Info(ct);
        var web = Plain(ct);
        // Each of the three tasks catches its own errors, so the Result reads below are completed
        // values, and WhenAll can throw only on cancellation.
        await Task.WhenAll(names, info, web);
        var (answers, where) = web.Result;
        if (info.Result != null)
        {
            // HTTPS works, but a plain HTTP probe that did not come back as the server itself
            // marks the connection as Rewritten, with the other host when there was a redirect.
            return new OnlineReport { State = answers == false ? OnlineState.Rewritten : OnlineState.Online, Server = info.Result, Portal = where };
        }
        if (answers == false)
        {
            // HTTPS fails while plain HTTP is answered by something else: for example, a 302 to
            // another host gives Captive with that host as Portal.
            return new OnlineReport { State = OnlineState.Captive, Portal = where };
        }
        // Nothing answered: a name that still resolves means the line is Offline, and no
        // resolution means NoNames.
        return new OnlineReport { State = names.Result ? OnlineState.Offline : OnlineState.NoNames };
    }

    /// <summary>
    ///     The address the server sees this machine at, asked over one family; <c>null</c> on failure.
    /// </summary>
    public async Task<ViewIp?> Echo(bool v6, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            var source = v6 ? BaseV6 : BaseV4;
            // Because of the linked token, reaching Patience cancels only this request; the filter
            // then passes and the result is null.
            return await https.GetFromJsonAsync($"{source}{Endpoints.Server.GET_Ip}", BeltaVikJsonContext.Default.ViewIp, timeout.Token);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    ///     A probe ticket, asked over the family the knock will be made on.
    /// </summary>
    public async Task<WebResult<ViewProbeTicket>> Ticket(bool v6, CancellationToken ct)
    {
        var source = v6 ? BaseV6 : BaseV4;
        return await Send(HttpMethod.Post, $"{source}{Endpoints.Probe.POST_Ticket}", null, BeltaVikJsonContext.Default.ViewProbeTicket, Patience, ct);
    }

    /// <summary>
    ///     Ask the server to knock on the given ports for one ticket.
    /// </summary>
    public async Task<WebResult<ViewProbe>> Knock(bool v6, string id, List<int> ports, CancellationToken ct)
    {
        var source = v6 ? BaseV6 : BaseV4;
        var content = JsonContent.Create(new ProbeForm { Ports = ports }, BeltaVikJsonContext.Default.ProbeForm);
        // The only request given 30 seconds instead of Patience.
        return await Send(HttpMethod.Post, $"{source}{Endpoints.Probe.POST_M_Run(id)}", content, BeltaVikJsonContext.Default.ViewProbe, TimeSpan.FromSeconds(30), ct);
    }

    /// <summary>
    ///     Stores a shared report on the server.
    /// </summary>
    public async Task<WebResult<ViewShared>> Share(string json, CancellationToken ct)
    {
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The body is sent exactly as given, since the caller has already serialized it.
        return await Send(HttpMethod.Post, $"{Base}{Endpoints.Share.POST_Create}", content, BeltaVikJsonContext.Default.ViewShared, Patience, ct);
    }

    /// <summary>
    ///     Authorised by the token this machine received when the report was shared, which is why it is a header
    ///     and never part of the URL: URLs are logged.
    /// </summary>
    public async Task<bool> Unshare(string id, string token, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"{Base}{Endpoints.Share.DELETE_M_One(id)}");
            request.Headers.TryAddWithoutValidation(DeleteTokenHeader, token);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            using var response = await https.SendAsync(request, timeout.Token);
            // NotFound also counts as success, so a report that is already gone is treated as
            // withdrawn.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    ///     One attempt, one answer: an answer is returned either way — a refusal or an outcome — and an attempt
    ///     that was not answered at all is <c>Invalidate("unreachable")</c>, so no two causes look the same.
    /// </summary>
    private async Task<WebResult<T>> Send<T>(HttpMethod method, string url, HttpContent? content, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, TimeSpan patience, CancellationToken ct) where T : class
    {
        var result = new WebResult<T>();
        try
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(patience);
            using var response = await https.SendAsync(request, timeout.Token);
            if (response.IsSuccessStatusCode)
            {
                // On a 2xx reply Data is whatever the body deserializes to, and no refusal is set.
                result.Data = await response.Content.ReadFromJsonAsync(type, timeout.Token);
                return result;
            }
            // A refusal body is read only when labelled JSON; otherwise, or for a JSON null, the
            // reason is made from the status, such as "http-503".
            var refusal = response.Content.Headers.ContentType?.MediaType == "application/json"
                ? await response.Content.ReadFromJsonAsync(BeltaVikJsonContext.Default.ViewRefusal, timeout.Token)
                : null;
            return result.Invalidate(refusal ?? new ViewRefusal { Reason = $"http-{(int)response.StatusCode}" }, (int)response.StatusCode);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Reached on transport errors, on the patience timeout and on bodies that cannot be
            // read, but never on the caller's cancellation.
            return result.Invalidate("unreachable");
        }
    }

    /// <summary>
    ///     The server's first IPv4 address, or <c>null</c> when it cannot be resolved.
    /// </summary>
    public static async Task<IPAddress?> ResolveV4(CancellationToken ct)
    {
        try
        {
            // FirstOrDefault gives null when the lookup returns no IPv4 address, just as a failed
            // lookup does.
            return (await Dns.GetHostAddressesAsync(Endpoints.HostV4, System.Net.Sockets.AddressFamily.InterNetwork, ct)).FirstOrDefault();
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    ///     Every address the server's name has right now, as a plain lookup at the resolver actually in use.
    ///     Empty on failure, because "cannot tell" is a value the judgement has.
    /// </summary>
    public static async Task<IPAddress[]> ServerAddresses(CancellationToken ct)
    {
        try { return await Dns.GetHostAddressesAsync(Endpoints.Host, ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { return []; }
    }

    /// <summary>
    ///     Whether the name resolves to any address at all.
    /// </summary>
    private static async Task<bool> Resolves(string host, CancellationToken ct)
    {
        try
        {
            // An empty answer and a failed lookup both give false, so Online cannot tell them
            // apart.
            return (await Dns.GetHostAddressesAsync(host, ct)).Length > 0;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }

    private async Task<ViewInfo?> Info(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            // null for any failure, including a body that is not the expected JSON; Online treats
            // this as "HTTPS did not work".
            return await https.GetFromJsonAsync($"{Base}{Endpoints.Server.GET_Info}", BeltaVikJsonContext.Default.ViewInfo, timeout.Token);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    ///     Plain HTTP to the server: <c>true</c> when it redirects to HTTPS on the same host or answers with JSON,
    ///     <c>false</c> otherwise — with the redirect's host when it pointed elsewhere — and <c>null</c> when
    ///     nothing answered.
    /// </summary>
    private async Task<(bool? Answers, string? Where)> Plain(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Patience);
            // ResponseHeadersRead returns once the headers arrive, because the verdict needs only
            // the status, Location and content type.
            using var response = await plain.GetAsync($"http://{Endpoints.Host}{Endpoints.Server.GET_Info}", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            var redirect = response.Headers.Location;
            if ((int)response.StatusCode is >= 300 and < 400 && redirect != null)
            {
                var target = redirect.IsAbsoluteUri ? redirect : new Uri(new Uri($"http://{Endpoints.Host}"), redirect);
                // Only an https target on the same host counts as the server's own upgrade; an
                // http redirect, even to the same host, returns that host as Where.
                var upgraded = target.Scheme == Uri.UriSchemeHttps && string.Equals(target.Host, Endpoints.Host, StringComparison.OrdinalIgnoreCase);
                return (upgraded, upgraded ? null : target.Host);
            }

            // A null content type fails the property pattern, so a success without a JSON label
            // also gives false.
            return response is { IsSuccessStatusCode: true, Content.Headers.ContentType.MediaType: "application/json" } ? (true, null) : (false, null);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return (null, null); }
    }
}
