/*
 * Answers who operates or announces an AS number, what has been measured on its home and mobile
 * lines, and which operator owns a mobile code, each from its own table loaded on first use. Every
 * table except the registry comes from the assembly's manifest resources, and the registry stream
 * comes from the platform. A missing resource gives a null table or an empty collection, so
 * lookups return null rather than throw. NameOf prefers the network table's organisation and falls
 * back to the AS table's name.
 */
using System.Reflection;
using System.Text.Json;
using BeltaVik.Core.Net;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// The knowledge that ships with me?web: names and networks for a far-end address.
///
/// The sources answer different questions and are kept apart: <see cref="Registry"/>, the records the
/// regional registries keep, says who <i>holds</i> the space an address sits in; <see cref="Providers"/>
/// say who <i>operates</i> the network that reached it.
///
/// The tables are read from embedded resources lazily, so a scan that never consults knowledge pays
/// nothing for them. The registry table comes from the platform, where it has a copy.
/// </summary>
public sealed class KnowledgeBase
{
    /// <summary>
    /// Each Lazy uses the default thread-safe mode, so concurrent first callers load a table only
    /// once.
    /// </summary>
    private readonly Lazy<AsnTable?> asn;
    private readonly Lazy<List<ProviderProfile>> providers;
    private readonly Lazy<NetworkTable?> networks;
    private readonly Lazy<RegistryTable?> registry;
    private readonly Lazy<Dictionary<string, string>> carriers; // MCC+MNC → operator, from carriers.json
    private readonly Lazy<List<ObservedNetwork>> observed;

    public KnowledgeBase(IPlatform platform)
    {
        asn = new(LoadAsn);
        providers = new(LoadProviders);
        networks = new(LoadNetworks);
        registry = new(() => LoadRegistry(platform)); // the machine's copy where it has one (IPlatform.OpenRegistry)
        carriers = new(LoadCarriers);
        observed = new(LoadObserved);
    }

    /// <summary>
    /// Asks only whether the resource exists, so it never forces the AS table to load.
    /// </summary>
    public bool HasAsnTable => typeof(KnowledgeBase).Assembly.GetManifestResourceInfo("ip2asn.bin") is not null;

    public AsnTable? Asn => asn.Value;
    public IReadOnlyList<ProviderProfile> Providers => providers.Value;

    /// <summary>The registries' own records — null when the platform has no copy.</summary>
    public RegistryTable? Registry => registry.Value;

    /// <summary>
    /// Zero short-circuits to null. Otherwise the first profile listing the number wins, and
    /// LoadProviders sorts profiles by resource name, so that order decides which profile claims an
    /// AS listed twice.
    /// </summary>
    public ProviderProfile? ProviderFor(uint number) =>
        number == 0 ? null : Providers.FirstOrDefault(p => p.Asns.Contains(number));

    /// <summary>
    /// What has been measured on one of this provider's lines — null where nothing has. Keyed by line:
    /// the home and the mobile lines of one AS are kept apart.
    /// </summary>
    public ObservedNetwork? ObservedFor(uint number, bool mobile) =>
        number == 0 ? null : observed.Value.FirstOrDefault(o => o.Asn == number && o.Line == (mobile ? ObservedNetwork.Mobile : ObservedNetwork.Home));

    /// <summary>
    /// A missing networks.bin leaves the Lazy holding null, so every lookup returns null.
    /// </summary>
    public NetworkInfo? NetworkFor(uint number) => number == 0 ? null : networks.Value?.Find(number);

    /// <summary>The operator for an MCC+MNC, where we have one — null otherwise (a mobile link too new for the table).</summary>
    public string? CarrierFor(string? mccMnc) =>
        string.IsNullOrEmpty(mccMnc) ? null : carriers.Value.GetValueOrDefault(mccMnc);

    /// <summary>Who announces this AS — the network table's organisation, else the AS table's name.</summary>
    public string? NameOf(uint number) => NetworkFor(number)?.Organisation ?? Asn?.Find(number)?.Name;

    private static NetworkTable? LoadNetworks()
    {
        using var s = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("networks.bin");
        return s is null ? null : NetworkTable.Read(s);
    }

    private static RegistryTable? LoadRegistry(IPlatform platform)
    {
        var s = platform.OpenRegistry(); // seekable view (we random-access the chunks) or null (no copy here)
        if (s is null)
            return null;
        // A stream that Open rejects, for example with the wrong magic, is disposed here and the
        // registry is treated as absent. A stream that Open accepts is owned by the table from
        // then on.
        try { return RegistryTable.Open(s); }
        catch (Exception e) when (e is IOException or InvalidDataException) { s.Dispose(); return null; }
    }

    /// <summary>
    /// With no resource, the dictionary is empty and CarrierFor returns null for every code. Rows
    /// missing either field are dropped before grouping, and GroupBy keeps input order, so
    /// g.First() is the row that came first in the file.
    /// </summary>
    private static Dictionary<string, string> LoadCarriers()
    {
        using var s = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("carriers.json");
        if (s is null)
            return new();
        // First operator wins when a code is claimed twice.
        return (JsonSerializer.Deserialize(s, KnowledgeJsonContext.Default.ListCarrier) ?? new())
            .Where(c => c.MccMnc is not null && c.Name is not null)
            .GroupBy(c => c.MccMnc!).ToDictionary(g => g.Key, g => g.First().Name!);
    }

    /// <summary>
    /// A null document deserializes to an empty list. ObservedFor then matches on both Asn and a
    /// Line of exactly "home" or "mobile".
    /// </summary>
    private static List<ObservedNetwork> LoadObserved()
    {
        using var s = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("observed.json");
        return s is null ? new() : JsonSerializer.Deserialize(s, KnowledgeJsonContext.Default.ListObservedNetwork) ?? new();
    }

    private static AsnTable? LoadAsn()
    {
        using var s = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("ip2asn.bin");
        return s is null ? null : AsnTable.Read(s);
    }

    private static List<ProviderProfile> LoadProviders()
    {
        var asm = typeof(KnowledgeBase).Assembly;
        var list = new List<ProviderProfile>();
        // Only resources prefixed "isp." are profiles, and they are sorted ordinally so load order
        // is the same on every run.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith("isp.", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            // The ! holds because the name came from the manifest's own list. A resource that
            // deserializes to null is skipped.
            using var s = asm.GetManifestResourceStream(name)!;
            if (JsonSerializer.Deserialize(s, KnowledgeJsonContext.Default.ProviderProfile) is { } p)
                list.Add(p);
        }
        return list;
    }
}
