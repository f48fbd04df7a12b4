/*
 * Sorts IP addresses into kinds such as public, private, loopback or reserved, and compares
 * addresses given as text. Classify turns IPv4-mapped IPv6 addresses back into IPv4 so both forms
 * go through the same IPv4 rules, while other IPv6 addresses pass built-in checks and then prefix
 * tests. SameNetwork and SameAddress both parse through Parse, so text that does not parse never
 * matches.
 */
namespace BeltaVik.Core.Net;

using System.Net;
using System.Net.Sockets;

public static class Addresses
{
    /// <summary>
    /// Also sorts ranges IPAddress does not report: CGNAT, which a provider hands out, and the documentation, benchmarking and NAT64
    /// blocks.
    /// </summary>
    public static AddressKind Classify(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork) return ClassifyV4(address.GetAddressBytes());
        if (address.Equals(IPAddress.IPv6Loopback)) return AddressKind.Loopback;
        if (address.Equals(IPAddress.IPv6Any)) return AddressKind.Unspecified;
        if (address.IsIPv6LinkLocal) return AddressKind.LinkLocal;
        if (address.IsIPv6UniqueLocal) return AddressKind.UniqueLocal;
        if (address.IsIPv6Multicast || address.IsIPv6SiteLocal) return AddressKind.Reserved;
        var b = address.GetAddressBytes();
        // 2001:db8::/32, the documentation prefix.
        if (b is [0x20, 0x01, 0x0d, 0xb8, ..]) return AddressKind.Reserved;
        // Only the first four bytes are checked, so all of 64:ff9b::/32 counts as reserved, which
        // takes in the well-known NAT64 prefix.
        if (b is [0x00, 0x64, 0xff, 0x9b, ..]) return AddressKind.Reserved;
        // Anything outside 2000::/3 is reserved. For example, 4000:: gives 0x40 & 0xe0 = 0x40 and
        // is reserved, while 2a00:: gives 0x20 and passes as public.
        if ((b[0] & 0xe0) != 0x20) return AddressKind.Reserved;
        return AddressKind.Public;
    }

    /// <summary>
    /// A null address counts as not public instead of throwing.
    /// </summary>
    public static bool IsPublic(IPAddress address) => address is not null && Classify(address) == AddressKind.Public;

    public static IPAddress? Parse(string text) => IPAddress.TryParse(text, out var address) ? address : null;

    /// <summary>
    /// IPv4 must match exactly, while IPv6 matches on the first six bytes, the /48 prefix, so
    /// 2001:db8:1:: and 2001:db8:1:ff:: count as one network. v6 is parsed again for each IPv6
    /// address in server.
    /// </summary>
    public static bool SameNetwork(IEnumerable<IPAddress> server, string v4, string v6)
    {
        foreach (var address in server)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork && SameAddress(address.ToString(), v4)) return true;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && Parse(v6) is { } other
                && address.GetAddressBytes().AsSpan(0, 6).SequenceEqual(other.GetAddressBytes().AsSpan(0, 6))) return true;
        }
        return false;
    }

    /// <summary>Compares as addresses, so text forms that differ but name the same address match.</summary>
    public static bool SameAddress(string left, string right)
    {
        var a = Parse(left);
        var b = Parse(right);
        if (a is null || b is null) return false;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (b.IsIPv4MappedToIPv6) b = b.MapToIPv4();
        return a.Equals(b);
    }

    private static AddressKind ClassifyV4(byte[]? b) => b switch
    {
        not null and [0, ..] => AddressKind.Unspecified,
        not null and [10, ..] => AddressKind.Private,
        not null and [127, ..] => AddressKind.Loopback,
        not null and [169, 254, ..] => AddressKind.LinkLocal,
        not null and [172, >= 16 and <= 31, ..] => AddressKind.Private,
        not null and [192, 168, ..] => AddressKind.Private,
        not null and [100, >= 64 and <= 127, ..] => AddressKind.Shared,
        not null and [192, 0, 0 or 2, ..] => AddressKind.Reserved,
        not null and [198, 18 or 19, ..] => AddressKind.Reserved,
        not null and [198, 51, 100, ..] => AddressKind.Reserved,
        not null and [203, 0, 113, ..] => AddressKind.Reserved,
        not null and [>= 224, ..] => AddressKind.Reserved,
        _ => AddressKind.Public,
    };
}
