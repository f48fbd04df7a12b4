using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

// Reachability — run last, because it needs something the passive checks
// do not: a public address, which only the server can see.
//
// When the user has said they want forwarding, this is also where the
// forwarding is made. The server then knocks from outside on what was
// opened, and finally the public address is tried from inside the network
// (loopback through the router). None of it is run when the user has
// chosen to skip it.
public class Reach
{
    // Where a service's port is expected to be found from outside its own
    // network.
    private static readonly int[] Wellknown = { 80, 443 };

    public Reach(ServerProbe server, Leftovers leftovers)
    {
        this.server = server;
        this.leftovers = leftovers;
    }

    public async Task<ReachReport> Run(RunReport run, ReachChoice choice, CancellationToken ct)
    {
        // Whatever goes wrong here — a refused ticket, a mapping device that
        // hangs, the server falling over mid-run — the report still comes
        // back. Reachability is the part of the report that assumes the most,
        // so it is the one most likely to meet a cable that has been
        // unplugged since the last check.
        try
        {
            return await Attempt(run, choice, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new ReachReport
            {
                Choice = choice,
                V4Refusal = run.PublicV4 == null ? null : "unreachable",
                V6Refusal = run.PublicV6 == null ? null : "unreachable",
            };
        }
    }

    private async Task<ReachReport> Attempt(RunReport run, ReachChoice choice, CancellationToken ct)
    {
        var report = new ReachReport { Choice = choice };

        // No tickets when the user has chosen to skip this — the answerer
        // would only wait out its window.
        if (choice == ReachChoice.Skip)
        {
            return report;
        }

        var ticket4 = run.PublicV4 == null
            ? (ticket: (ViewProbeTicket?)null, refusal: (ViewRefusal?)null)
            : await server.Ticket(false, ct);
        var ticket6 = run.PublicV6 == null
            ? (ticket: (ViewProbeTicket?)null, refusal: (ViewRefusal?)null)
            : await server.Ticket(true, ct);

        report.V4Refusal = ticket4.refusal?.Reason;
        report.V6Refusal = ticket6.refusal?.Reason;
        report.RetryAfterSeconds = Math.Max(
            ticket4.refusal?.RetryAfterSeconds ?? 0,
            ticket6.refusal?.RetryAfterSeconds ?? 0);

        // No ticket for either family: the report is complete without
        // knocking anywhere.
        if (ticket4.ticket == null && ticket6.ticket == null)
        {
            return report;
        }

        Answerer answerer;
        try
        {
            answerer = Answerer.Start();
        }
        catch (InvalidOperationException)
        {
            report.V4Refusal ??= "no-listener";
            report.V6Refusal ??= "no-listener";
            report.V4 = null;
            report.V6 = null;
            return report;
        }

        await using var _ = answerer;
        report.ListenPort = answerer.Port;

        if (ticket4.ticket != null)
        {
            answerer.Accept(ticket4.ticket.Nonce, Convert.FromBase64String(ticket4.ticket.Key));
        }

        if (ticket6.ticket != null)
        {
            answerer.Accept(ticket6.ticket.Nonce, Convert.FromBase64String(ticket6.ticket.Key));
        }

        try
        {
            var local = run.Local?.LocalV4;

            // Forwarding first, when the user asked for it, because the
            // server's probe finds out from outside — and without a port
            // that is open, the answer is always the same regardless of
            // whether the name leads anywhere.
            if (choice == ReachChoice.Forward && ticket4.ticket != null)
            {
                if ((run.Router?.AnyAnswer ?? false) && local != null)
                {
                    foreach (var port in Wellknown.Append(answerer.Port))
                    {
                        var attempt = await PortMapper.Map(run.Router!, local, port, answerer.Port, ct);
                        if (attempt.Done)
                        {
                            leftovers.Remember(attempt.Mapping!);
                        }

                        report.Mappings.Add(attempt);
                    }
                }
            }

            // What the knock is tried on: what was mapped, or — if nothing
            // was — the well-known ports and the listener's own.
            var knocks = report.Mappings.Count > 0
                ? report.Mappings.Select(m => m.Mapping?.ExternalPort ?? m.ExternalPort).ToList()
                : Wellknown.Concat(new[] { answerer.Port }).ToList();
            knocks = knocks.Where(p => p is >= 49152 and <= 65535 or 80 or 443)
                .Distinct().Take(3)
                .ToList();

            var v4 = ticket4.ticket == null
                ? Task.FromResult<(ViewProbe? probe, ViewRefusal? refusal)>((null, null))
                : server.Knock(false, ticket4.ticket.Id, knocks, ct);
            var v6 = ticket6.ticket == null
                ? Task.FromResult<(ViewProbe? probe, ViewRefusal? refusal)>((null, null))
                : server.Knock(true, ticket6.ticket.Id, new List<int> { answerer.Port }, ct);

            // Both families are asked at once, each on its own ticket.
            var (probe4, refusal4) = await v4;
            var (probe6, refusal6) = await v6;
            report.V4 = probe4;
            report.V6 = probe6;
            report.V4Refusal ??= refusal4?.Reason;
            report.V6Refusal ??= refusal6?.Reason;

            // Loopback, through the public address: only where the
            // listener's own port was mapped, and only to the address the
            // server reported.
            var mapping = report.Mappings
                .FirstOrDefault(m => m.Mapping?.InternalPort == answerer.Port
                                     && m.ExternalPort == answerer.Port)
                ?.Mapping;
            if (mapping != null && ticket4.ticket != null)
            {
                if (BeltaVik.Core.Net.Addresses.Parse(run.PublicV4) is { } ip4)
                {
                    report.Hairpin = await Knock(ip4, mapping.ExternalPort, ticket4.ticket, ct);
                }
            }
        }
        finally
        {
            // Only what was opened here: a mapping that was already there
            // when this ran belongs to whatever put it there.
            foreach (var mapping in report.Mappings.Where(m => m.Done).Select(m => m.Mapping!))
            {
                await PortMapper.Remove(mapping, CancellationToken.None);
                leftovers.Forget(mapping);
            }
        }

        return report;
    }

    private readonly ServerProbe server;
    private readonly Leftovers leftovers;

    // Asks the probed address for the nonce, and checks the answer it
    // sends back rather than the fact that something was sent back —
    // something else may use these ports. An answer that is not the proof
    // is not the answerer.
    private static async Task<bool> Knock(System.Net.IPAddress address, int port, ViewProbeTicket ticket, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            await client.ConnectAsync(address, port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(
                Encoding.ASCII.GetBytes($"BELTAVIK1 {ticket.Nonce} {port}\n"), timeout.Token);
            var buffer = new byte[96];
            var read = await stream.ReadAsync(buffer, timeout.Token);
            var proof = Encoding.ASCII.GetString(buffer, 0, read).Trim();
            return proof == ProbeProof.For(Convert.FromBase64String(ticket.Key), ticket.Nonce, port);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Nothing answered, in time.
            return false;
        }
    }
}
