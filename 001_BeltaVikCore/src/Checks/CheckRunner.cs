/*
 * Runs the network checks at the same time and gathers their results into one RunReport. The local
 * network read, the server probes and the route trace all start at once. Each check then runs as a
 * Step task that awaits only the steps whose RunReport fields it reads, fills its own fields and
 * emits a Finding. The History step waits for every other step, so Run returns once all of them
 * have settled. A background lifetime probe may still emit one more Behaviour finding after that.
 */
using System.Net;
using BeltaVik.Core.History;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Mail;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

public class CheckRunner
{
    private readonly IPlatform platform;
    private readonly ServerProbe server;
    private readonly KnowledgeBase knowledge;
    private readonly HistoryStore history;
    private readonly HttpClient https;
    private readonly string folder;

    public CheckRunner(IPlatform platform, ServerProbe server, KnowledgeBase knowledge, HistoryStore history, HttpClient https, string folder)
    {
        this.platform = platform;
        this.server = server;
        this.knowledge = knowledge;
        this.history = history;
        this.https = https;
        this.folder = folder;
    }

    public async Task<RunReport> Run(Action<Finding, RunReport> report, CancellationToken ct)
    {
        var run = new RunReport { StartedAt = DateTimeOffset.UtcNow, Device = platform.Device };

        // Every check except Reach is shown as running before any work starts; no step here
        // produces Reach.
        foreach (var id in Enum.GetValues<CheckId>().Where(i => i != CheckId.Reach))
            report(Finding.Running(id), run);

        // Started before any step so that it overlaps with the server probes; steps await this
        // task instead of reading the network again.
        Task<LocalSnapshot> local = Task.Run(platform.ReadNetwork, ct);

        // These probes start now and run in parallel; each step awaits only the results it needs.
        Task<OnlineReport> online = server.Online(ct);
        Task<ViewIp> v4 = server.Echo(false, ct);
        Task<ViewIp> v6 = server.Echo(true, ct);
        // If the server's IPv4 address cannot be resolved, the trace is skipped and the hop list
        // is empty.
        Task<List<Hop>> route = Task.Run(async () => await ServerProbe.ResolveV4(ct) is { } host
            ? await Net.Route.Trace(host, ct) : [], ct);

        Task connection = Step(CheckId.Connection, async () =>
        {
            run.Local = await local;
            // Cellular details are read only when the active link is mobile, and stay null
            // otherwise.
            if (run.Local?.Active?.Kind == LinkKind.Mobile)
                run.Cellular = await platform.ReadCellular(ct);
            Emit(Verdicts.Connection(run.Local, run.Cellular, knowledge));
        });

        Task onlineDone = Step(CheckId.Online, async () => {
            run.Online = await online;
            // The Online verdict also reads run.Local, so it must wait for Connection to fill it.
            await connection;
            Emit(Verdicts.Online(run.Online, run.Local));
        });

        Task router = Step(CheckId.Router, async () =>
        {
            await connection;
            // On a mobile link the gateway is not inspected; an empty RouterReport stands in so
            // later verdicts get a non-null value.
            run.Router = run.Local?.Active?.Kind == LinkKind.Mobile
                ? new RouterReport()
                : await Gateway.Inspect(platform, run.Local?.GatewayV4, ct);
            Emit(Verdicts.Router(run.Router, run.Local));
        });

        Task addresses = Step(CheckId.Addresses, async () =>
        {
            var echo4 = await v4; var echo6 = await v6;
            run.PublicV4 = echo4?.Address; run.PublicV6 = echo6?.Address;
            // The registry block given by the echo is used only when it is non-empty; otherwise it
            // stays null for Provider to fill from the local registry data.
            run.BlockV4 = string.IsNullOrEmpty(echo4?.Block) ? null
                : new RegistryBlock { Name = echo4.Block, Country = echo4.BlockCountry };
            run.BlockV6 = string.IsNullOrEmpty(echo6?.Block) ? null
                : new RegistryBlock { Name = echo6.Block, Country = echo6.BlockCountry };
            // The Addresses verdict reads both Local and Router, so those steps must finish first.
            await Task.WhenAll(connection, router);
            var sa = await ServerProbe.ServerAddresses(ct);
            run.OwnNetwork = Addresses.SameNetwork(sa, run.PublicV4, run.PublicV6);
            Emit(Verdicts.Addresses(run.PublicV4, run.PublicV6, run.Local, run.Router));
        });

        Task provider = Step(CheckId.Provider, async () =>
        {
            await addresses;
            var asn = knowledge.Asn;
            run.NetworkV4 = asn?.Find(Addresses.Parse(run.PublicV4));
            run.NetworkV6 = asn?.Find(Addresses.Parse(run.PublicV6));
            // ??= keeps the block from the echo and looks one up locally only when the echo gave
            // none.
            run.BlockV4 ??= knowledge.Registry?.Find(Addresses.Parse(run.PublicV4));
            run.BlockV6 ??= knowledge.Registry?.Find(Addresses.Parse(run.PublicV6));
            // With no network found for either family, the number 0 is passed.
            run.Provider = knowledge.ProviderFor((run.NetworkV4 ?? run.NetworkV6)?.Number ?? 0);
            Emit(Verdicts.Provider(knowledge, run.NetworkV4, run.NetworkV6, run.BlockV4, run.BlockV6,
                run.PublicV4 != null || run.PublicV6 != null, run.Local?.Active?.Kind == LinkKind.Mobile, null));
        });

        Task nat = Step(CheckId.Nat, async () =>
        {
            await Task.WhenAll(router, addresses);
            // The hops come from the route trace that started at the top of Run.
            run.Hops = await route;
            var (finding, kind) = Verdicts.Nat(run.Local, run.Router, run.PublicV4, run.PublicV6, run.Hops);
            run.Nat = kind;
            Emit(finding);
        });

        Task behaviour = Step(CheckId.Behaviour, async () =>
        {
            await connection;
            run.Stun = await Net.Stun.Compare(
                (Endpoints.SecondStunHost, Endpoints.SecondStunPort),
                (Endpoints.StunHost, Endpoints.StunPort),
                run.Local, ct);

            await addresses;
            // The port probe with 16 mappings is skipped when the public address is in the
            // server's own network, so Ports then stays null.
            if (!run.OwnNetwork)
                run.Stun.Ports = await Net.Stun.Ports((Endpoints.StunHost, Endpoints.StunPort), 16, ct);

            await nat;
            if (run.Stun.Ports != null)
            {
                // Classification uses the port range that history recorded for this public IPv4
                // address.
                var (low, high) = history.PortRange(run.PublicV4);
                Net.Stun.Classify(run.Stun.Ports, low, high);
            }
            Emit(Verdicts.Behaviour(run.Stun, run.Nat, run.OwnNetwork));

            // Fire-and-forget: the lifetime probe (30 and 120) can finish after Run has returned,
            // and its re-emitted Behaviour finding then replaces the earlier one.
            if (run.Stun.Ports != null)
                _ = Task.Run(async () =>
                {
                    await Net.Stun.Lifetime((Endpoints.StunHost, Endpoints.StunPort),
                        run.Stun.Ports!, [30, 120], ct);
                    Emit(Verdicts.Behaviour(run.Stun, run.Nat, run.OwnNetwork));
                }, ct);
        });

        Task mail = Step(CheckId.Mail, async () =>
        {
            await addresses;
            run.Mail = await MailChecks.Run(run.PublicV4, ct);
            Emit(Verdicts.Mail(run.Mail, run.PublicV4 != null));
        });

        Task names = Step(CheckId.Dns, async () =>
        {
            await connection;
            run.Dns = await Net.DnsChecks.Run(run.Local, ct);
            Emit(Verdicts.Dns(run.Dns));
        });

        Task device = Step(CheckId.Device, () =>
        {
            run.DeviceReport = Net.DeviceCheck.Read(platform, folder);
            Emit(Verdicts.Device(run.DeviceReport));
            return Task.CompletedTask;
        });

        Task speed = Step(CheckId.Speed, async () =>
        {
            // The speed test runs only after the other network checks have finished.
            await Task.WhenAll(onlineDone, nat, behaviour, mail, names);
            // The test is skipped unless the online state is Online or Rewritten, and also on the
            // server's own network; each case emits Unknown with its own summary key.
            if (run.Online?.State is not (OnlineState.Online or OnlineState.Rewritten))
            { Emit(new Finding { Id = CheckId.Speed, Outcome = Outcome.Unknown, Summary = "SpeedOffline" }); return; }
            if (run.OwnNetwork)
            { Emit(new Finding { Id = CheckId.Speed, Outcome = Outcome.Unknown, Summary = "ReachOwnNetwork" }); return; }
            run.Speed = await Net.SpeedCheck.Run(https, run.Local?.Active?.Kind ?? default, ct);
            Emit(Verdicts.Speed(run.Speed));
        });

        await Step(CheckId.History, async () =>
        {
            await Task.WhenAll(onlineDone, provider, nat, behaviour, mail, names, device, speed);
            if (run.PublicV4 == null && run.PublicV6 == null)
            {
                var wan = Addresses.Parse(run.Router?.WanAddress);
                var publicAddress = Addresses.IsPublic(wan) ? wan
                    : (IPEndPoint.TryParse(run.Stun?.FirstMapped ?? run.Stun?.SecondMapped ?? "", out var mapped)
                        && Addresses.IsPublic(mapped.Address) ? mapped.Address : null);
                run.NetworkV4 = knowledge.Asn?.Find(publicAddress);
                run.BlockV4 = knowledge.Registry?.Find(publicAddress);
                run.Provider = knowledge.ProviderFor(run.NetworkV4?.Number ?? 0);
            }
            var asn = (run.NetworkV4 ?? run.NetworkV6)?.Number ?? 0;
            // The key is the ASN plus the IPv4 gateway, or the link kind if there is no gateway.
            // For example, "0/none" when the local snapshot is null.
            var network = $"{asn}/{run.Local?.GatewayV4 ?? run.Local?.Active?.Kind.ToString() ?? "none"}";
            run.History = history.Append(new HistoryEntry
            {
                At = run.StartedAt, Network = network,
                PublicV4 = run.PublicV4, PublicV6 = run.PublicV6,
                Asn = asn,
                Nat = run.Nat.ToString(),
                PortLow = run.Stun?.Ports?.Pattern is PortPattern.InOrder or PortPattern.Block ? run.Stun.Ports.Low : 0,
                PortHigh = run.Stun?.Ports?.Pattern is PortPattern.InOrder or PortPattern.Block ? run.Stun.Ports.High : 0,
            });
            // This replaces the earlier Provider finding. A network found through the fallback
            // also counts as having an address.
            Emit(Verdicts.Provider(knowledge, run.NetworkV4, run.NetworkV6, run.BlockV4, run.BlockV6,
                run.PublicV4 != null || run.PublicV6 != null || run.NetworkV4 != null,
                run.Local?.Active?.Kind == LinkKind.Mobile, run));
            Emit(Verdicts.History(run.History));
            // Uses is decided last, because it reads the whole run.
            run.Uses = Uses.Decide(run);
        });

        return run;

        void Emit(Finding finding)
        {
            // Steps call Emit from thread-pool threads, so the list is locked. Removing any
            // earlier finding with the same Id keeps one finding for each check.
            lock (run.Findings)
            {
                run.Findings.RemoveAll(f => f.Id == finding.Id);
                run.Findings.Add(finding);
            }
            // The callback runs outside the lock and can be called from several threads at once.
            report(finding, run);
        }

        // Any exception other than cancellation becomes an Unknown "CheckFailed" finding that
        // carries the exception type name. The task then completes normally, so dependent steps go
        // on with whatever fields are still null. Cancellation propagates to every step that
        // awaits it.
        Task Step(CheckId id, Func<Task> body) => Task.Run(async () =>
        {
            try { await body(); }
            catch (Exception e) when (e is not OperationCanceledException)
            { Emit(new Finding { Id = id, Outcome = Outcome.Unknown, Summary = "CheckFailed", Args = [e.GetType().Name] }); }
        }, ct);
    }
}
