/*
 * Measures the link against the service in a fixed order: first a median TCP connect time, then a
 * timed download, and, only if the download succeeded, a timed upload of random bytes. The
 * SpeedReport is filled in as each step ends, so a failure part-way returns the figures gathered
 * so far instead of throwing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using BeltaVik.Shared;

namespace BeltaVik.Core.Net;

/// <summary>
/// The result of one speed test against the service.
/// </summary>
public class SpeedReport
{
    public double DownMbps { get; set; }
    public double UpMbps { get; set; }
    public int DownBytes { get; set; }
    public int UpBytes { get; set; }

    /// <summary>The server refused the test as busy or rate-limited.</summary>
    public bool Limited { get; set; }

    /// <summary>Median TCP connect time to the service, in milliseconds.</summary>
    public int RoundTripMs { get; set; }
}

public static class SpeedCheck
{
    public static async Task<SpeedReport> Run(HttpClient https, LinkKind kind, CancellationToken ct)
    {
        var mobile = kind == LinkKind.Mobile;
        // Mobile links move 2 MiB down and 1 MiB up; all other links move 12 MiB and 4 MiB.
        var report = new SpeedReport { DownBytes = mobile ? 2 * 1024 * 1024 : 12 * 1024 * 1024, UpBytes = mobile ? 1024 * 1024 : 4 * 1024 * 1024 };
        report.RoundTripMs = await RoundTrip(ct);
        // Errors are swallowed unless the caller's token was cancelled; the 30-second limit, which
        // covers download and upload together, counts as an ordinary error here.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var clock = Stopwatch.StartNew();
            using var response = await https.GetAsync(Endpoints.Base + Endpoints.Speed.GET_M_Down(report.DownBytes),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                // Limited is set only for a JSON refusal whose reason is too-many or busy; any
                // other failure returns with both rates at zero.
                report.Limited = response.Content.Headers.ContentType?.MediaType == "application/json"
                    && (await response.Content.ReadFromJsonAsync(BeltaVikJsonContext.Default.ViewRefusal, timeout.Token))?.Reason is "too-many" or "busy";
                return report;
            }
            await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            var buffer = new byte[64 << 10];
            // The first quarter warms the path; the rate is counted after it.
            var warm = report.DownBytes / 4;
            long total = 0, warmBytes = 0; TimeSpan warmAt = default;
            for (int read; (read = await body.ReadAsync(buffer, timeout.Token)) > 0;)
            {
                total += read;
                if (warmBytes <= 0 && total >= warm) { warmBytes = total; warmAt = clock.Elapsed; }
            }
            var span = clock.Elapsed - warmAt;
            // Falls back to the rate of the whole transfer when the warm mark was never reached,
            // nothing arrived after it, or the remaining span was 50 ms or less.
            report.DownMbps = warmBytes > 0 && total > warmBytes && span > TimeSpan.FromMilliseconds(50)
                ? Mbps(total - warmBytes, span) : Mbps(total, clock.Elapsed);

            var payload = new byte[report.UpBytes];
            Random.Shared.NextBytes(payload);
            // The restarted clock covers the whole POST, including the wait for the server's
            // reply; UpMbps stays 0 unless the status is a success.
            clock.Restart();
            using var sent = await https.PostAsync(Endpoints.Base + Endpoints.Speed.POST_Up, new ByteArrayContent(payload), timeout.Token);
            if (sent.IsSuccessStatusCode) report.UpMbps = Mbps(payload.Length, clock.Elapsed);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        return report;
    }

    private static async Task<int> RoundTrip(CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(Endpoints.Host, ct);
            // No resolved address, or any connect failure or 3-second timeout, gives 0 instead of
            // an error.
            if (addresses.Length == 0) return 0;
            var samples = new List<double>();
            // Three connects are made in turn to the first resolved address. Samples of 40, 25 and
            // 31 ms sort to 25, 31, 40, and the middle one, 31, is returned.
            for (int i = 0; i < 3; i++)
            {
                using var client = new TcpClient(addresses[0].AddressFamily);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                var clock = Stopwatch.StartNew();
                await client.ConnectAsync(addresses[0], 443, timeout.Token);
                samples.Add(clock.Elapsed.TotalMilliseconds);
            }
            return (int)Math.Round(samples.Order().ElementAt(samples.Count / 2));
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return 0; }
    }

    /// <summary>
    /// Bytes become megabits per second, rounded to one decimal; a zero or negative elapsed time
    /// gives 0.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed.TotalSeconds > 0 ? Math.Round(bytes * 8.0 / elapsed.TotalSeconds / 1e6, 1) : 0;
}
