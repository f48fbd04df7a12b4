/*
 * Tests whether this machine can be reached from outside on each public IP family. It asks the
 * server for a ticket per family and starts a local answerer that accepts only those tickets. When
 * the choice is OpenPorts it maps the router's doors to the answerer, then has the server knock
 * on them. Each successful mapping is recorded in leftovers while it exists and is removed again
 * in a finally block, even after cancellation. Run wraps Attempt so that any failure other than
 * cancellation still yields a report.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
///     <para>
///         The part with sockets on it: ask the server for a probe ticket per public family, listen with our own
///         answerer, optionally map router ports to it, and have the server knock on those ports.
///     </para>
///     <para>
///         Doors, in order: the well-known doors, then the answerer's own port. Every mapping made here is removed
///         again before the report is returned.
///     </para>
/// </summary>
public class Reach
{
    /// <summary>
    /// Doors the server knocks on in addition to the answerer's own port, and the only ports
    /// outside 49152–65535 that survive the knock filter.
    /// </summary>
    private static readonly int[] Wellknown = [80, 443];

    private readonly ServerProbe server;
    private readonly Leftovers leftovers;

    public Reach(ServerProbe server, Leftovers leftovers)
    {
        this.server = server;
        this.leftovers = leftovers;
    }

    /// <summary>
    ///     Only throws when cancelled: any other failure becomes an "unreachable" refusal for each public family.
    /// </summary>
    public async Task<ReachReport> Run(RunReport run, ReachChoice choice, CancellationToken ct)
    {
        try
        {
            return await Attempt(run, choice, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A family without a public address gets no refusal, so the report still tells "not
            // tested" apart from "could not reach".
            return new ReachReport
            {
                Choice = choice, V4Refusal = run.PublicV4 == null ? null : "unreachable",
                V6Refusal = run.PublicV6 == null ? null : "unreachable",
            };
        }
    }

    private async Task<ReachReport> Attempt(RunReport run, ReachChoice choice, CancellationToken ct)
    {
        var report = new ReachReport { Choice = choice };
        if (choice == ReachChoice.Skip)
        {
            return report;
        }

        // A ticket per public family: a machine that reaches only one has only one test to take. Answered up
        // front so the listener only ever accepts what the server actually issued.
        var ticket4 = run.PublicV4 == null ? new WebResult<ViewProbeTicket>() : await server.Ticket(false, ct);
        // A family with no public address gets an empty result, whose Data and Refusal are both
        // read as null below.
        var ticket6 = run.PublicV6 == null ? new WebResult<ViewProbeTicket>() : await server.Ticket(true, ct);
        report.V4Refusal = ticket4.Refusal?.Reason;
        report.V6Refusal = ticket6.Refusal?.Reason;
        // The longer of the two waits wins; for example, refusals asking for 30 and 10 seconds
        // give 30, and no refusal at all gives 0.
        report.RetryAfterSeconds = Math.Max(ticket4.Refusal?.RetryAfterSeconds ?? 0, ticket6.Refusal?.RetryAfterSeconds ?? 0);

        // With no ticket for either family there is nothing to listen for, and the refusals
        // already set explain why.
        if (ticket4.Data == null && ticket6.Data == null)
        {
            return report;
        }

        Answerer? answerer = null;
        try
        {
            answerer = Answerer.Start();
        }
        catch (InvalidOperationException)
        {
            report.V4 = report.V6 = null;
            // ??= keeps a ticket refusal that is already there, so "no-listener" fills in only for
            // families that did get a ticket.
            report.V4Refusal ??= ticket4.Data == null ? null : "no-listener";
            report.V6Refusal ??= ticket6.Data == null ? null : "no-listener";
            return report;
        }

        try
        {
            report.ListenPort = answerer.Port;
            if (ticket4.Data != null)
            {
                // A malformed base64 key throws FormatException, which leaves through the finally
                // blocks and becomes "unreachable" in Run.
                answerer.Accept(ticket4.Data.Nonce, Convert.FromBase64String(ticket4.Data.Key));
            }

            if (ticket6.Data != null)
            {
                answerer.Accept(ticket6.Data.Nonce, Convert.FromBase64String(ticket6.Data.Key));
            }

            try
            {
                var local = run.Local?.LocalV4;
                // Mappings are tried only for IPv4 and only when the router answered and a local
                // IPv4 address is known, so IPv6 is never mapped here.
                if (choice == ReachChoice.OpenPorts && ticket4.Data != null && run.Router is { AnyAnswer: true } && local != null)
                {
                    // One mapping per door, all pointing at the answerer; each one made is remembered until it is
                    // removed again below.
                    foreach (var port in Wellknown.Append(answerer.Port))
                    {
                        // The external door is mapped to the answerer's internal port, so 80, 443
                        // and the answerer's port all lead to the same listener.
                        var attempt = await PortMapper.Map(run.Router, local, port, answerer.Port, ct);
                        if (attempt.Done)
                        {
                            // Each mapping is recorded as soon as it exists, and is forgotten in
                            // the finally block below only after its removal.
                            leftovers.Remember(attempt.Mapping!);
                        }
                        report.Mappings.Add(attempt);
                    }
                }

                // After mapping attempts, each door is knocked at the external port the router
                // granted, or at the requested port when the attempt produced no mapping; without
                // attempts, the three doors are used as they are.
                var ports = report.Mappings.Count > 0
                    ? report.Mappings.Select(m => m.Mapping?.ExternalPort ?? m.ExternalPort).ToList()
                    : [..Wellknown, answerer.Port];
                // Keeps at most three distinct ports that are 80, 443 or dynamic ports; for
                // example, [80, 443, 8080, 50000] becomes [80, 443, 50000].
                ports = [..ports.Where(p => p is >= 49152 and <= 65535 or 80 or 443).Distinct().Take(3)];

                // Knocks only while the mappings are in the router.
                var knock4 = ticket4.Data == null
                    ? Task.FromResult(new WebResult<ViewProbe>())
                    : server.Knock(false, ticket4.Data.Id, ports, ct);
                // IPv6 is knocked only on the answerer's port, since no mappings exist for that
                // family.
                var knock6 = ticket6.Data == null
                    ? Task.FromResult(new WebResult<ViewProbe>())
                    : server.Knock(true, ticket6.Data.Id, [answerer.Port], ct);
                // Both knocks were started before either is awaited, so they run at the same time.
                var probe4 = await knock4;
                var probe6 = await knock6;
                report.V4 = probe4.Data;
                report.V6 = probe6.Data;
                // ??= keeps an earlier ticket refusal rather than replacing it with the knock's.
                report.V4Refusal ??= probe4.Refusal?.Reason;
                report.V6Refusal ??= probe6.Refusal?.Reason;

                // Hairpin: knock from inside on our own mapping at the public address.
                var ours = report.Mappings.FirstOrDefault(m => m.Mapping?.InternalPort == answerer.Port && m.ExternalPort == answerer.Port)?.Mapping;
                if (ours != null && ticket4.Data != null && Addresses.Parse(run.PublicV4) is { } wan)
                {
                    report.Hairpin = await Knock(wan, ours.ExternalPort, ticket4.Data, ct);
                }
            }
            finally
            {
                foreach (var mapping in report.Mappings.Where(m => m.Done).Select(m => m.Mapping!))
                {
                    // CancellationToken.None lets removal finish even when the run was cancelled,
                    // so no mapping stays in the router.
                    await PortMapper.Remove(mapping, CancellationToken.None);
                    leftovers.Forget(mapping);
                }
            }

            return report;
        }
        finally
        {
            // This runs after the inner finally, so the listener stays open until every mapping
            // has been removed.
            await answerer.DisposeAsync();
        }
    }

    /// <summary>
    ///     Connect, name the ticket's nonce and the port tested, and check that the answer is the proof for them.
    /// </summary>
    private static async Task<bool> Knock(IPAddress address, int port, ViewProbeTicket ticket, CancellationToken ct)
    {
        try
        {
            // The hairpin test has four seconds in all to connect, send and read, and any failure
            // other than the caller's cancellation counts as false.
            using var client = new TcpClient(address.AddressFamily);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            await client.ConnectAsync(address, port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"BELTAVIK1 {ticket.Nonce} {port}\n"), timeout.Token);
            var buffer = new byte[96];
            // Reads once, up to 96 bytes, and compares the trimmed text with the proof computed
            // locally from the ticket key, nonce and port.
            var read = await stream.ReadAsync(buffer, timeout.Token);
            return Encoding.ASCII.GetString(buffer, 0, read).Trim() == ProbeProof.For(Convert.FromBase64String(ticket.Key), ticket.Nonce, port);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
