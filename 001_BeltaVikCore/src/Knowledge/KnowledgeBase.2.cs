using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using BeltaVik.Core.Net;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// The classifier's dictionary: the tables it knows about network numbering, each loaded on first use.
/// </summary>
public sealed class KnowledgeBase
{
    private readonly Lazy<AsnTable?> asn;
    private readonly Lazy<List<ProviderProfile>> providers;
    private readonly Lazy<NetworkTable?> networks;
    private readonly Lazy<RegistryTable?> registry;
    private readonly Lazy<Dictionary<string, string>> carriers;
    private readonly Lazy<List<ObservedNetwork>> observed;

    public KnowledgeBase(IPlatform platform)
    {
        asn = new Lazy<AsnTable?>(LoadAsn);
        providers = new Lazy<List<ProviderProfile>>(LoadProviders);
        networks = new Lazy<NetworkTable?>(LoadNetworks);
        registry = new Lazy<RegistryTable?>(() => LoadRegistry(platform));
        carriers = new Lazy<Dictionary<string, string>>(LoadCarriers);
        observed = new Lazy<List<ObservedNetwork>>(LoadObserved);
    }

    /// <summary>Whether this build carries the ASN table.</summary>
    public bool HasAsnTable => typeof(KnowledgeBase).Assembly.GetManifestResourceInfo("ip2asn.bin") is not null;

    /// <summary>The ASN table, or <c>null</c> when the build does not carry one.</summary>
    public AsnTable? Asn => asn.Value;

    /// <summary>Every provider profile we carry.</summary>
    public IReadOnlyList<ProviderProfile> Providers => providers.Value;

    /// <summary>The IP address registry table, or <c>null</c> where the platform offers none.</summary>
    public RegistryTable? Registry => registry.Value;

    private static NetworkTable? LoadNetworks()
    {
        using var stream = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("networks.bin");
        return stream is null ? null : NetworkTable.Read(stream);
    }

    private static RegistryTable? LoadRegistry(IPlatform platform)
    {
        var stream = platform.OpenRegistry();
        if (stream is null) return null;
        try { return RegistryTable.Open(stream); }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { stream.Dispose(); return null; }
    }

    /// <summary>The build's carrier list: every MCC-MNC → one name.</summary>
    private static Dictionary<string, string> LoadCarriers()
    {
        using var stream = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("carriers.json");
        if (stream is null) return [];
        var list = JsonSerializer.Deserialize(stream, KnowledgeJsonContext.Default.ListCarrier) ?? [];
        return list.Where(c => c.MccMnc is not null && c.Name is not null).GroupBy(c => c.MccMnc!)
            .ToDictionary(g => g.Key, g => g.First().Name!);
    }

    private static List<ObservedNetwork> LoadObserved()
    {
        using var stream = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("observed.json");
        return stream is null ? [] : JsonSerializer.Deserialize(stream, KnowledgeJsonContext.Default.ListObservedNetwork) ?? [];
    }

    private static AsnTable? LoadAsn()
    {
        using var stream = typeof(KnowledgeBase).Assembly.GetManifestResourceStream("ip2asn.bin");
        return stream is null ? null : AsnTable.Read(stream);
    }

    private static List<ProviderProfile> LoadProviders()
    {
        var assembly = typeof(KnowledgeBase).Assembly;
        var list = new List<ProviderProfile>();
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("isp.", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            var pr = JsonSerializer.Deserialize(stream, KnowledgeJsonContext.Default.ProviderProfile);
            if (pr is not null) list.Add(pr);
        }
        return list;
    }

    /// <summary>The profile for this AS number, or <c>null</c> when it is not one we know.</summary>
    public ProviderProfile? ProviderFor(uint number) =>
        number is 0 ? null : Providers.FirstOrDefault(p => p.Asns.Contains(number));

    /// <summary>
    /// What has been observed of this number on a mobile or a home line, or <c>null</c> where nothing has.
    /// </summary>
    public ObservedNetwork? ObservedFor(uint number, bool mobile) =>
        number is 0 ? null : observed.Value.FirstOrDefault(o => o.Asn == number && o.Line == (mobile ? "mobile" : "home"));

    /// <summary>What the network table says about one number.</summary>
    public NetworkInfo? NetworkFor(uint number) => number is 0 ? null : networks.Value?.Find(number);

    /// <summary>The carrier name for this MCC-MNC, or <c>null</c> where the list has none.</summary>
    public string? CarrierFor(string? mccMnc) =>
        mccMnc is { Length: > 0 } m && carriers.Value.TryGetValue(m, out var name) ? name : null;

    /// <summary>The operator of this number: the network table's organisation first, the ASN table's
    /// name otherwise.</summary>
    public string? NameOf(uint number) => NetworkFor(number)?.Organisation ?? Asn?.Find(number)?.Name;
}

/// <summary>What the register says about one block (see <see cref="RegistryTable"/>).</summary>
public class RegistryBlock
{
    /// <summary>The name the register gives the block; <c>null</c> where it has no name at all.</summary>
    public string? Name { get; set; }

    /// <summary>Its country, where it names one.</summary>
    public string? Country { get; set; }
}

/// <summary>One row: a range and what the register says is in it.</summary>
public class RegistryRange
{
    /// <summary>Whether the range is IPv6.</summary>
    public bool V6 { get; set; }

    /// <summary>First address of the range.</summary>
    public UInt128 Start { get; set; }

    /// <summary>Last address of the range.</summary>
    public UInt128 End { get; set; }

    /// <summary>The name it carries; <c>null</c>, where the register's record is no name at all.</summary>
    public string? Name { get; set; }

    /// <summary>Its country, where the record names one.</summary>
    public string? Country { get; set; }
}

/// <summary>
/// The IP address registry as a seekable table: an index of compressed chunks per address family,
/// read into memory one chunk at a time as lookups need it. The last row starting at or before an
/// address answers for it. <see cref="RegistryWriter"/> writes the other end.
/// </summary>
public sealed class RegistryTable : IDisposable
{
    internal const uint Magic = 0x354B_574D; // "MWK5"
    internal const int HeaderBytes = 32;     // magic · unix seconds · blocks · index offset

    private Stream? stream;
    private long origin;
    private UInt128[][] starts = [];
    private long[][] offsets = [];

    /// <summary>When the data behind this table was gathered.</summary>
    public DateTimeOffset SourceDate { get; private set; }

    /// <summary>How many named blocks it carries.</summary>
    public int Count { get; private set; }

    /// <summary>Read a registry body. <paramref name="seekable"/> is the stream the bytes ride in on.</summary>
    public static RegistryTable Open(Stream seekable)
    {
        var self = new RegistryTable { stream = seekable, origin = seekable.Position };
        using var reader = new BinaryReader(seekable, System.Text.Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != Magic) throw new InvalidDataException("not a “beltavik?” registry table");
        self.SourceDate = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64());
        self.Count = reader.ReadInt32();
        var index = reader.ReadInt64();

        seekable.Position = self.origin + index;
        self.starts = new UInt128[2][];
        self.offsets = new long[2][];
        var pos = (long)HeaderBytes;
        for (int f = 0; f < 2; f++)
        {
            var chunks = reader.Read7BitEncodedInt();
            self.starts[f] = new UInt128[chunks];
            self.offsets[f] = new long[chunks + 1];
            UInt128 start = 0;
            for (int i = 0; i < chunks; i++)
            {
                start += AsnTable.ReadBig(reader);
                self.starts[f][i] = start;
                self.offsets[f][i] = pos;
                pos += reader.Read7BitEncodedInt64();
            }
            self.offsets[f][chunks] = pos;
        }
        return self;
    }

    /// <summary>Where <c>address</c> lies, country and all.</summary>
    public RegistryBlock? Find(IPAddress address)
    {
        if (address is null) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var family = address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1;
        UInt128 value = family == 0
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt128BigEndian(address.GetAddressBytes());
        var chunk = Last(starts[family], value, s => s);
        if (chunk < 0) return null;
        lock (gate)
        {
            if (cachedFamily != family || cachedChunk != chunk) Load(family, chunk);
            var at = Last(cached, value, e => e.Start);
            return at < 0 ? null : cached[at].Block;
        }
    }

    /// <summary>Close the stream.</summary>
    public void Dispose() => stream?.Dispose();

    private void Load(int family, int chunk)
    {
        var raw = new byte[offsets[family][chunk + 1] - offsets[family][chunk]];
        stream!.Position = origin + offsets[family][chunk];
        stream.ReadExactly(raw);
        using var brotli = new System.IO.Compression.BrotliStream(new MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress);
        using var reader = new BinaryReader(brotli, System.Text.Encoding.UTF8);
        int count = reader.Read7BitEncodedInt();
        var list = new List<(UInt128 Start, RegistryBlock? Block)>(count);
        UInt128 start = starts[family][chunk];
        for (int i = 0; i < count; i++)
        {
            start += AsnTable.ReadBig(reader);
            string name = reader.ReadString();
            string country = name.Length > 0 ? reader.ReadString() : "";
            list.Add((start, name.Length > 0 ? new() { Name = name, Country = country } : null));
        }
        cached = list;
        cachedFamily = family;
        cachedChunk = chunk;
    }

    private static int Last<T>(IReadOnlyList<T> list, UInt128 value, Func<T, UInt128> start)
    {
        int lo = 0, hi = list.Count - 1, at = -1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (start(list[mid]) <= value) { at = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return at;
    }

    private readonly System.Threading.Lock gate = new();
    private int cachedFamily = -1;
    private int cachedChunk = -1;
    private List<(UInt128 Start, RegistryBlock? Block)> cached = [];
}

/// <summary>
/// Writes the body <see cref="RegistryTable"/> reads: a header, one compressed chunk per run of rows
/// within a family, and the index of chunk starts and sizes.
/// </summary>
public sealed class RegistryWriter : IDisposable
{
    private const int ChunkEntries = 16384;

    private readonly Stream output;
    private readonly DateTimeOffset date;
    private int family;
    private int count;
    private readonly List<(UInt128 Start, string Name, string Country)> pending = [];
    private readonly List<(UInt128 Start, long Offset)>[] index = [[], []];

    /// <summary>
    /// Start a body on <paramref name="output"/>, dated <paramref name="date"/>.
    /// </summary>
    public RegistryWriter(Stream output, DateTimeOffset date)
    {
        this.output = output;
        this.date = date;
        output.Write(new byte[RegistryTable.HeaderBytes]); // the header goes first and is rewritten with the index
    }

    /// <summary>
    /// Add the next block, in order, IPv4 before IPv6. Column two is what the register has written;
    /// <c>""</c> is a gap, on every column.
    /// </summary>
    public void Add(bool v6, UInt128 start, string name, string country)
    {
        var f = v6 ? 1 : 0;
        if (f < family) throw new InvalidOperationException("IPv4 rows come before IPv6 rows");
        if (f != family || pending.Count == ChunkEntries) Flush();
        family = f;
        pending.Add((start, name ?? "", country ?? ""));
        if (!string.IsNullOrEmpty(name)) count++;
    }

    /// <summary>Finish the body: the last chunk and the index.</summary>
    public void Dispose()
    {
        Flush();
        var indexOffset = output.Position;
        using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            foreach (var list in index)
            {
                writer.Write7BitEncodedInt(list.Count);
            UInt128 last = 0;
            foreach (var (start, offset) in list)
            {
                AsnTable.WriteBig(writer, start - last);
                writer.Write7BitEncodedInt64(offset);
                last = start;
            }
            }
            writer.Flush();
            var end = output.Position;
            output.Position = 0;
            writer.Write(RegistryTable.Magic);
            writer.Write(date.ToUnixTimeSeconds());
            writer.Write(count);
            writer.Write(indexOffset);
            writer.Flush();
            output.Position = end;
        }
    }

    private void Flush()
    {
        if (pending.Count == 0) return;
        var offset = output.Position;
        using (var brotli = new System.IO.Compression.BrotliStream(output, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
        using (var writer = new BinaryWriter(brotli, System.Text.Encoding.UTF8))
        {
            writer.Write7BitEncodedInt(pending.Count);
            UInt128 last = pending[0].Start;
            foreach (var (start, name, country) in pending)
            {
                AsnTable.WriteBig(writer, start - last);
                writer.Write(name);
                if (name.Length > 0) writer.Write(country);
                last = start;
            }
        }
        index[family].Add((pending[0].Start, output.Position - offset));
        pending.Clear();
    }
}

/// <summary>One carrier in the build's names table — MCC-MNC and what one names that mobile
/// carrier by.</summary>
public class Carrier
{
    /// <summary>Mobile country code + mobile network code.</summary>
    public string? MccMnc { get; set; }

    /// <summary>The name, already bounded by whoever wrote the list.</summary>
    public string? Name { get; set; }
}
