/*
 * Reads device facts and network state straight from the operating system, as a base platform
 * whose members are all virtual. Depending on the OS, hardware facts come from sysfs, procfs or
 * the registry, and each read is guarded so that an unreadable source gives null or a fallback
 * instead of an exception. ReadNetwork walks the adapters once, turns each into a LocalInterface
 * through the private helpers, and pools DNS servers as it goes. Sharing, multicast and cellular
 * members return no-ops, false or null.
 */
using System.Net;
using System.Net.NetworkInformation;
using BeltaVik.Shared;
using Microsoft.Win32;

namespace BeltaVik.Core.Net;

/// <summary>
/// The plain operating system as a platform: a computer, with every host-specific
/// feature reporting unsupported.
/// </summary>
public class SystemPlatform : IPlatform
{
    public virtual DeviceKind Device => DeviceKind.Computer;
    public virtual string Name =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" :
        OperatingSystem.IsLinux() ? "linux" : "other";

    public virtual bool ShareLink(string url, string title) => false;
    public virtual void Quit() => Environment.Exit(0);

    /// <summary>Whether the machine has a system battery; null where the OS cannot say.</summary>
    public virtual bool? HasBattery
    {
        get
        {
            // Only Linux is probed; every other OS answers null. A missing power_supply folder
            // gives false. An entry counts when its type is Battery and its scope is not Device,
            // so batteries reporting the Device scope are left out. An IO or access error thrown
            // by Attribute surfaces here and becomes null.
            if (!OperatingSystem.IsLinux()) return null;
            try
            {
                return Directory.Exists("/sys/class/power_supply")
                    && Directory.EnumerateDirectories("/sys/class/power_supply")
                        .Any(d => Attribute(d, "type") == "Battery" && Attribute(d, "scope") != "Device");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    public virtual string SystemName =>
        $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})".Trim();

    /// <summary>
    /// The vendor's marketing name for the product, where the firmware records one.
    /// </summary>
    public virtual string Model
    {
        get
        {
            // A missing registry value comes back as null, and Named then returns null.
            if (OperatingSystem.IsWindows())
                return Named(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string,
                            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string);
            if (!OperatingSystem.IsLinux()) return null;
            var maker = Dmi("sys_vendor");
            // For the one vendor string compared here, case-sensitively, the name is read from
            // product_version instead of product_name. When that gives nothing real, the board
            // vendor and board name are tried.
            return Named(maker, Dmi(maker == "LENOVO" ? "product_version" : "product_name"))
                ?? Named(Dmi("board_vendor"), Dmi("board_name"));
        }
    }

    /// <summary>
    /// Matched as case-insensitive substrings, so a firmware string such as "To Be Filled By
    /// O.E.M." is rejected as a whole.
    /// </summary>
    private static readonly string[] Placeholders =
        ["o.e.m", "system product", "system manufacturer", "system version",
         "default string", "not applicable", "not specified", "to be filled", "none"];

    /// <summary>
    /// Looked up case-insensitively after trimming; a maker not listed is kept as the firmware
    /// wrote it.
    /// </summary>
    private static readonly Dictionary<string, string> Makers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ASUSTeK COMPUTER INC."] = "ASUS", ["ASUSTeK Computer Inc."] = "ASUS",
        ["Dell Inc."] = "Dell", ["LENOVO"] = "Lenovo", ["HP"] = "HP", ["Hewlett-Packard"] = "HP",
        ["Micro-Star International Co., Ltd."] = "MSI", ["Gigabyte Technology Co., Ltd."] = "Gigabyte",
        ["Acer"] = "Acer", ["Apple Inc."] = "Apple", ["Microsoft Corporation"] = "Microsoft",
        ["Framework"] = "Framework",
    };

    /// <summary>The firmware's own strings said with the maker's own capitalisation.</summary>
    private static string Named(string maker, string product)
    {
        bool Real(string text) => !string.IsNullOrWhiteSpace(text)
            && !Placeholders.Any(p => text.Contains(p, StringComparison.OrdinalIgnoreCase));
        // Without a real product there is no model, even when the maker is known; with no real
        // maker, the trimmed product stands alone.
        if (!Real(product)) return null;
        product = product.Trim();
        if (!Real(maker)) return product;
        maker = Makers.GetValueOrDefault(maker.Trim(), maker.Trim());
        // Avoids doubling the maker: with maker Acme, product "Acme Book 5" is kept as it is,
        // while "Book 5" becomes "Acme Book 5".
        return product.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? product : $"{maker} {product}";
    }

    /// <summary>
    /// Null when the file is absent; read errors are not caught here and reach the caller.
    /// </summary>
    private static string Attribute(string folder, string name)
    {
        var file = Path.Combine(folder, name);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    private static string Dmi(string name)
    {
        try
        {
            var file = "/sys/class/dmi/id/" + name;
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public virtual long MemoryBytes
    {
        get
        {
            // GC math follows cgroup limits: a container would report its quota, not the machine.
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // MemTotal is given in kB, so the line "MemTotal: 16314004 kB" splits to
                    // parts[1] = 16314004 and returns 16705540096 bytes.
                    var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
                    var parts = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts?.Length >= 2 && long.TryParse(parts[1], out var kb)) return kb * 1024;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Reached off Linux, or when meminfo is unreadable or its line does not parse.
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }
    }
    /// <summary>
    /// Always hands back a disposable that does nothing, so callers can wrap their work in using
    /// either way.
    /// </summary>
    public virtual IDisposable AllowMulticast() => new Nothing();
    /// <summary>
    /// Null when there is no entry assembly or it carries no resource of that name.
    /// </summary>
    public virtual Stream OpenRegistry() => System.Reflection.Assembly.GetEntryAssembly()?.GetManifestResourceStream("registry.bin");
    /// <summary>This device's cellular identity: where its SIM says it is.</summary>
    public virtual Task<CellularReport> ReadCellular(CancellationToken ct) => Task.FromResult<CellularReport>(null);

    /// <summary>
    /// Every interface that is up and carries a usable address, with its gateways
    /// and DNS servers.
    /// </summary>
    public virtual LocalSnapshot ReadNetwork()
    {
        var snapshot = new LocalSnapshot();
        System.Net.NetworkInformation.NetworkInterface[] adapters;
        // If the adapter list itself cannot be read, the empty snapshot is returned instead of an
        // error.
        try { adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(); }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return snapshot;
        }
        foreach (var adapter in adapters)
        {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // A failure while reading one adapter drops only that adapter, along with any DNS
            // servers it had not yet added.
            try
            {
                var properties = adapter.GetIPProperties();
                var item = new LocalInterface
                {
                    Name = adapter.Name,
                    Kind = KindOf(adapter),
                    SpeedMbps = SpeedOf(adapter),
                    Addresses = properties.UnicastAddresses.Select(u => Clean(u.Address)).Where(a => a != null).ToList(),
                    Gateways = GatewaysOf(properties),
                };
                // An adapter whose addresses all fail Clean is left out, yet its DNS servers are
                // still collected; DNS entries are kept once each, in first-seen order across
                // adapters.
                if (item.Addresses.Count > 0) snapshot.Interfaces.Add(item);
                foreach (var dns in DnsOf(properties))
                    if (!snapshot.Dns.Contains(dns)) snapshot.Dns.Add(dns);
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        }
        return snapshot;
    }

    /// <summary>Canonical text for an address, or nothing for what is not worth reporting.</summary>
    private static string Clean(System.Net.IPAddress address)
    {
        var kind = Addresses.Classify(address);
        // Loopback, link-local and unspecified addresses are dropped, so an adapter with only an
        // fe80:: address ends up with no addresses.
        if (kind is AddressKind.Loopback or AddressKind.LinkLocal or AddressKind.Unspecified) return null;
        // Rebuilding an IPv6 address from its bytes alone drops the scope id, so the text carries
        // no %zone suffix.
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            address = new System.Net.IPAddress(address.GetAddressBytes());
        return address.ToString();
    }

    private static List<string> GatewaysOf(IPInterfaceProperties properties)
    {
        try
        {
            // Wildcard gateways are dropped, and IPv4 ones are sorted first; the sort is stable,
            // so the OS order is kept within each family. Link-local IPv6 gateways keep their
            // scope id, unlike addresses in Clean, because such a gateway is reachable only
            // through its zone.
            return properties.GatewayAddresses.Select(g => g.Address)
                .Where(a => !a.Equals(System.Net.IPAddress.Any) && !a.Equals(System.Net.IPAddress.IPv6Any))
                .OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1)
                .Select(a => a.IsIPv6LinkLocal
                    ? new System.Net.IPAddress(a.GetAddressBytes(), a.ScopeId).ToString()
                    : a.ToString())
                .Distinct().ToList();
        }
        catch (PlatformNotSupportedException) { return []; }
    }

    private static IEnumerable<string> DnsOf(IPInterfaceProperties properties)
    {
        try { return properties.DnsAddresses.Select(a => a.ToString()).ToList(); }
        catch (PlatformNotSupportedException) { return []; }
    }

    private static LinkKind KindOf(System.Net.NetworkInformation.NetworkInterface adapter)
    {
        // On Linux the sysfs wireless or phy80211 folder is checked before the reported adapter
        // type, so such a link counts as Wi-Fi whatever type .NET gives it.
        if (OperatingSystem.IsLinux() && (Directory.Exists("/sys/class/net/" + adapter.Name + "/wireless")
            || Directory.Exists("/sys/class/net/" + adapter.Name + "/phy80211")))
            return LinkKind.Wifi;
        return adapter.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => LinkKind.Wifi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => LinkKind.Cable,
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => LinkKind.Mobile,
            _ => LinkKind.Unknown,
        };
    }

    private static long SpeedOf(System.Net.NetworkInformation.NetworkInterface adapter)
    {
        // Speed is reported in bits per second and is truncated, not rounded, to whole Mbps:
        // 866700000 gives 866, and a zero or negative speed gives 0.
        try { return adapter.Speed > 0 ? adapter.Speed / 1_000_000 : 0; }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NetworkInformationException) { return 0; }
    }

    private sealed class Nothing : IDisposable { public void Dispose() { } }
}
