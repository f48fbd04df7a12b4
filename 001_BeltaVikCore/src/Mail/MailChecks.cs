using System.Net;
using System.Net.Sockets;
using BeltaVik.Core.Net;

namespace BeltaVik.Core.Mail;

/// <summary>
/// What an address says about itself as a postal address: can anyone connect
/// to port 25 at all, does the address reverse to a name that speaks for it, and is
/// it on a list of addresses that distrust their mail. Wording stays sober in
/// <see cref="BeltaVik.Server.WhatThisMeans.Describe(MailReport)" />: a home
/// connection and a listed address are expectations, not failures.
/// </summary>
public static partial class MailChecks
{
    /// <summary>
    /// Receiving gateways, tried in turn until one of them answers as a mail service.
    /// </summary>
    public static readonly (string Host, string Label)[] MailHosts =
    [
        ("gmail-smtp-in.l.google.com", "Gmail"),
        ("outlook-com.olc.protection.outlook.com", "Outlook"),
    ];

    // The lists asked about a public address.
    private static readonly (string Name, string Zone)[] Lists =
    [
        ("Spamhaus ZEN", "zen.spamhaus.org"),
        ("UCEPROTECT 1", "dnsbl-1.uceprotect.net"),
        ("UCEPROTECT 2", "dnsbl-2.uceprotect.net"),
        ("UCEPROTECT 3", "dnsbl-3.uceprotect.net"),
        ("SpamCop", "bl.spamcop.net"),
        ("Barracuda", "b.barracudacentral.org"),
    ];

    /// <summary>
    /// Pure name-shape test, kept apart so it stays an assumption and the
    /// <see cref="MailReport.ReverseConfirmed" /> evidence stays separate from it.
    /// A name that announces infrastructure never looks dynamic; a name that carries the
    /// address's own numbers, or a word home pools use, does.
    /// </summary>
    public static bool LooksDynamic(string name, IPAddress address)
    {
        var lower = name.ToLowerInvariant();
        if (ServerWords().IsMatch(lower))
            return false;

        var octets = address.GetAddressBytes().Select(b => b.ToString()).ToArray();
        var reversed = octets.Reverse().ToArray();
        foreach (var separator in new[] { "-", ".", "_", "" })
            if (lower.Contains(string.Join(separator, octets))
                || lower.Contains(string.Join(separator, reversed)))
                return true;
        return HomeWords().IsMatch(lower);
    }

    /// <summary>
    /// Words that name infrastructure as such. Checked before anything else, so a name
    /// matching these is never taken for a home address.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\b(static|mail|mx\\d*|smtp|server|srv|vps|ded|colo)\\b")]
    internal static partial System.Text.RegularExpressions.Regex ServerWords();

    /// <summary>
    /// Words that providers' reverse names use for home and mobile pools.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(dyn|dynamic|pool|dsl|adsl|vdsl|cable|dhcp|ppp|pppoe|client|cust|customer|resid|home|user|broadband|ftth|fttc|fttx|cpe|wifi|mobile|nat)")]
    internal static partial System.Text.RegularExpressions.Regex HomeWords();

    /// <summary>Runs the port 25 test, the reverse lookup and the blocklists side by side.</summary>
    public static async Task<MailReport> Run(string? publicV4, CancellationToken ct)
    {
        var report = new MailReport();
        var address = Addresses.Parse(publicV4);
        await Task.WhenAll(
            Port25(report, ct),
            address is null ? Task.CompletedTask : Reverse(report, address, ct),
            address is null ? Task.CompletedTask : Blocklists(report, address, ct));
        return report;
    }

    private static async Task Port25(MailReport report, CancellationToken ct)
    {
        var tried = false;
        foreach (var (host, label) in MailHosts)
        {
            report.Tried.Add(label);
            try
            {
                // By *name*: the name is what an MTA would connect to.
                var addresses = await Dns.GetHostAddressesAsync(
                    host, AddressFamily.InterNetwork, ct);
                if (addresses.Length == 0)
                    continue; // nothing to connect to is *no line* to say, not blocked
                tried = true; // refused, dropped or answered by something else: the path blocks it

                using var client = new TcpClient(AddressFamily.InterNetwork);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                await client.ConnectAsync(addresses[0], 25, timeout.Token);

                // 220 is the *whole* success criterion. Something else answering means we
                // know something is up and did not get through; nothing answering is the
                // other outcome.
                var stream = client.GetStream();
                var buffer = new byte[512];
                var read = await stream.ReadAsync(buffer, timeout.Token);
                var banner = System.Text.Encoding.ASCII.GetString(buffer, 0, read).Trim();
                await stream.WriteAsync("QUIT\r\n"u8.ToArray(), timeout.Token);

                if (banner.StartsWith("220", StringComparison.Ordinal))
                {
                    report.Port25 = PortState.Open;
                    report.Banner = label;
                    return;
                }
            }
            catch when (!ct.IsCancellationRequested)
            {
                // try the next gateway
            }
        }

        report.Port25 = tried ? PortState.Blocked : PortState.Unknown;
    }

    private static async Task Reverse(MailReport report, IPAddress address,
        CancellationToken ct)
    {
        try
        {
            var host = await Dns.GetHostEntryAsync(address.ToString(), ct);
            if (string.IsNullOrEmpty(host.HostName) || host.HostName == address.ToString())
                return; // GetHostEntryAsync echoes the address back when there is none

            report.ReverseName = host.HostName.TrimEnd('.');
            report.ReverseLooksDynamic = LooksDynamic(report.ReverseName, address);

            // A PTR the owner wrote claims anything; the forward zone coming back to the
            // same address is what turns the claim into evidence.
            var forward = await Dns.GetHostAddressesAsync(
                report.ReverseName, AddressFamily.InterNetwork, ct);
            report.ReverseConfirmed = forward.Any(a => a.Equals(address));
        }
        catch (SocketException)
        {
            // No PTR at all is an answer too (most home lines), and the absence of
            // *evidence* of home-ness is not evidence of it.
        }
    }

    private static async Task Blocklists(MailReport report, IPAddress address,
        CancellationToken ct)
    {
        // Reversed octets are the whole DNSBL protocol: 203.0.113.5 is asked as
        // 5.113.0.203.<list>, and an answer is a listing, except 127.255.255.x: the list's
        // refusal to answer this resolver.
        var reversed = string.Join('.', address.GetAddressBytes().Reverse());
        report.Listings = (await Task.WhenAll(Lists.Select(async list =>
        {
            try
            {
                var answers = await Dns.GetHostAddressesAsync(
                    $"{reversed}.{list.Zone}.", AddressFamily.InterNetwork, ct);
                return new Listing { List = list.Name, State = answers.Length == 0 ? ListingState.Clean
                    : answers.All(a => a.ToString().StartsWith("127.255.255.", StringComparison.Ordinal)) ? ListingState.CannotTell : ListingState.Listed };
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.HostNotFound)
            {
                // NXDOMAIN is an *answer* for a DNSBL ("not listed").
                return new Listing { List = list.Name, State = ListingState.Clean };
            }
            catch when (!ct.IsCancellationRequested)
            {
                // A timeout is the resolver being broken: neither "listed" nor "not listed".
                return new Listing { List = list.Name, State = ListingState.CannotTell };
            }
        }))).ToList();
    }
}
