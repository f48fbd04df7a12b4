/*
 * Builds each knowledge table in memory with the project's writers, reads it back and checks
 * lookups by address and by number, range bounds and misses; then parses small gzipped samples of
 * the public dumps into ranges and writes those into the same tables. TestPlatform stands in for
 * the system platform so a test chooses the device kind, memory, battery and the stream served as
 * the registry. Every table is stamped with the same build time, which the tests compare after
 * reading back. The helpers hand back streams positioned where the table's data starts, which the
 * readers expect.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Net;

namespace BeltaVik.Tests;

/// <summary>The machine as these tests want it: its own kind, memory, battery and registry copy.</summary>
internal sealed class TestPlatform : SystemPlatform
{
    public DeviceKind Kind { get; init; }
    /// <summary>
    /// 8 shifted left by 30 is 8 GiB.
    /// </summary>
    public long Memory { get; init; } = 8L << 30;
    public bool? Battery { get; init; }
    public Stream? Registry { get; init; }

    public override DeviceKind Device => Kind;
    public override long MemoryBytes => Memory;
    public override bool? HasBattery => Battery;
    /// <summary>
    /// Null when no Registry was given; KnowledgeBase_WithoutAUsableRegistry_HasNone expects the
    /// knowledge base to end up with no registry then.
    /// </summary>
    public override Stream OpenRegistry() => Registry!;
}

/// <summary>The knowledge tables as the project's own writers build them from the public dumps.</summary>
public class KnowledgeTests
{
    /// <summary>
    /// Written into every table and read back as SourceDate or BuiltAt.
    /// </summary>
    static readonly DateTimeOffset Built = new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);

    static MemoryStream Gzip(string text)
    {
        var output = new MemoryStream();
        // Disposing the gzip stream flushes its last block while leaveOpen keeps the output
        // usable; only then is it rewound, so readers get a complete archive from the start.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(text));
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// An IPv4 address becomes its 32-bit big-endian value widened to UInt128 and an IPv6 address
    /// its 128-bit value; bytes 0, 0, 2, 7 give 2 × 256 + 7 = 519.
    /// </summary>
    static UInt128 Number(string address) => IPAddress.Parse(address).GetAddressBytes() is { Length: 4 } b
        ? BinaryPrimitives.ReadUInt32BigEndian(b) : BinaryPrimitives.ReadUInt128BigEndian(IPAddress.Parse(address).GetAddressBytes());

    /// <summary>Registry rows from ranges: each range opens its block, and the address after it closes it.
    /// The table starts <paramref name="at"/> bytes into the stream, where the stream is left.</summary>
    static MemoryStream Registry(IEnumerable<RegistryRange> ranges, int at = 0)
    {
        var output = new MemoryStream();
        // The padding sits before the table and the stream is left at its end, so the reader has
        // to start where the stream stands, not at zero.
        output.Write(new byte[at]);
        using (var writer = new RegistryWriter(output, Built))
            foreach (var r in ranges.OrderBy(r => r.V6).ThenBy(r => r.Start))
            {
                writer.Add(r.V6, r.Start, new RegistryBlock { Name = r.Name, Country = r.Country, Status = r.Status });
                // A row with no block at End + 1 closes the range, so an address one past the end
                // finds nothing; a range ending at .255 closes at the next .0.
                writer.Add(r.V6, r.End + 1, null);
            }
        output.Position = at;
        return output;
    }

    static AsnTable Asn(IEnumerable<AsnRange> ranges)
    {
        // The stream is disposed on return while the table is used afterwards, so Read has to take
        // in everything it needs before then.
        using var output = new MemoryStream();
        AsnTable.Write(output, Built, ranges);
        output.Position = 0;
        return AsnTable.Read(output);
    }

    [Fact]
    public void AsnTable_FindsTheSystemOfAnAddress()
    {
        AsnRange Range(string start, string end, uint number, string name) =>
            new() { Start = IPAddress.Parse(start), End = IPAddress.Parse(end), Number = number, Country = "NL", Name = name };
        var table = Asn([
            Range("198.51.100.0", "198.51.100.255", 64501, "OTHER-AS"),
            Range("192.0.2.0", "192.0.2.255", 64500, "EXAMPLE-AS"),
            Range("192.0.3.0", "192.0.3.255", 0, "between assignments"),
            Range("2001:db8::", "2001:db8:ffff:ffff:ffff:ffff:ffff:ffff", 64500, "EXAMPLE-AS"),
        ]);

        Assert.Equal((Built, 2), (table.SourceDate, table.Count));
        Assert.Equal(64500u, table.Find(IPAddress.Parse("192.0.2.77"))!.Number);
        // An IPv4-mapped IPv6 address finds the same system as the plain IPv4 address.
        Assert.Equal(64500u, table.Find(IPAddress.Parse("::ffff:192.0.2.77"))!.Number);
        // The last address of a range still belongs to it: ends are inclusive.
        Assert.Equal(("OTHER-AS", "NL"), (table.Find(IPAddress.Parse("198.51.100.255"))!.Name, table.Find(IPAddress.Parse("198.51.100.255"))!.Country));
        Assert.Equal(64500u, table.Find(IPAddress.Parse("2001:db8:1::1"))!.Number);
        foreach (var outside in new[] { "192.0.1.255", "192.0.3.1", "198.51.101.0", "2001:db9::1" })
            Assert.Null(table.Find(IPAddress.Parse(outside)));
        // Lookup by number gives the system's entry, and a number no range carries gives null.
        Assert.Equal("OTHER-AS", table.Find(64501u)!.Name);
        Assert.Null(table.Find(64502u));
    }

    [Fact]
    public void NetworkTable_KeepsOrganisationAndUpstreams()
    {
        using var output = new MemoryStream();
        NetworkTable.Write(output, Built, [
            new NetworkInfo { Number = 64501, Organisation = "" },
            new NetworkInfo { Number = 64500, Organisation = "Example Net B.V.", Upstreams = [64501, 64502] },
            new NetworkInfo { Number = 0, Organisation = "nobody" },
        ]);
        output.Position = 0;
        var table = NetworkTable.Read(output);

        // Three entries in, two counted: the entry numbered 0 is dropped, while the empty
        // organisation below comes back as null yet its entry can still be found.
        Assert.Equal((Built, 2), (table.BuiltAt, table.Count));
        Assert.Equal("Example Net B.V.", table.Find(64500)!.Organisation);
        Assert.Equal([64501u, 64502u], table.Find(64500)!.Upstreams);
        Assert.Null(table.Find(64501)!.Organisation);
        Assert.Null(table.Find(64503));
    }

    [Fact]
    public void KnowledgeBase_ReadsThePlatformsRegistry()
    {
        var registry = Registry([
            new RegistryRange { Start = Number("192.0.2.0"), End = Number("192.0.2.255"), Name = "EXAMPLE-NET", Country = "NL", Status = BlockStatus.Assigned },
            new RegistryRange { V6 = true, Start = Number("2001:db8::"), End = Number("2001:db8:ffff:ffff:ffff:ffff:ffff:ffff"), Name = "EXAMPLE-V6", Status = BlockStatus.Allocated },
        ], at: 100); // a table inside a larger file is read from where it starts
        var table = new KnowledgeBase(new TestPlatform { Registry = registry }).Registry!;

        // A block that ends at the very top of its IPv6 space still counts as one of the two.
        Assert.Equal((Built, 2), (table.SourceDate, table.Count));
        var block = table.Find(IPAddress.Parse("192.0.2.9"))!;
        Assert.Equal(("EXAMPLE-NET", "NL", BlockStatus.Assigned), (block.Name, block.Country, block.Status));
        Assert.Equal(("EXAMPLE-V6", BlockStatus.Allocated), (table.Find(IPAddress.Parse("2001:db8::1"))!.Name, table.Find(IPAddress.Parse("2001:db8::1"))!.Status));
        // The address right after the IPv4 block lands on its closing row, and the IPv6 loopback
        // lies below every IPv6 block.
        foreach (var outside in new[] { "192.0.1.255", "192.0.3.0", "2001:db9::1", "::1" })
            Assert.Null(table.Find(IPAddress.Parse(outside)));
    }

    [Fact]
    public void KnowledgeBase_RegistryAcrossChunks()
    {
        // More rows than one chunk holds, so lookups move between chunks and back.
        var ranges = Enumerable.Range(0, 17_000).Select(i => new RegistryRange
            { Start = (UInt128)(i * 512), End = (UInt128)(i * 512 + 255), Name = $"N{i}", Status = BlockStatus.Reassigned });
        var table = new KnowledgeBase(new TestPlatform { Registry = Registry(ranges) }).Registry!;

        // The probes jump far ahead, come back to 3 and jump again, so a lookup has to work after
        // a later chunk was read, not only in rising order.
        foreach (var i in new[] { 3, 16_900, 3, 8_192, 16_999 })
            Assert.Equal($"N{i}", table.Find(new IPAddress((long)BinaryPrimitives.ReverseEndianness((uint)(i * 512 + 7))))!.Name);
        // Offset 300 falls in the gap between range 16,900's closing row at 255 + 1 and the next
        // range at 512.
        Assert.Null(table.Find(new IPAddress((long)BinaryPrimitives.ReverseEndianness((uint)(16_900 * 512 + 300)))));
    }

    [Fact]
    public void KnowledgeBase_WithoutAUsableRegistry_HasNone()
    {
        // Three unusable sources, each leaving Registry null: a stream of zero bytes, a two-byte
        // stream and no stream at all; the first must also be disposed by the knowledge base, as
        // CanRead shows.
        var garbage = new MemoryStream(new byte[64]);
        Assert.Null(new KnowledgeBase(new TestPlatform { Registry = garbage }).Registry);
        Assert.False(garbage.CanRead); // let go of
        Assert.Null(new KnowledgeBase(new TestPlatform { Registry = new MemoryStream([1, 2]) }).Registry);
        Assert.Null(new KnowledgeBase(new TestPlatform()).Registry);
    }

    [Fact]
    public void Sources_IpToAsnDump_IntoTheAsnTable()
    {
        // Tab-separated rows of start, end, number, country and name; the row numbered 0, the row
        // with an unreadable start and the two-field row give no range, leaving three in their
        // original order.
        var dump = Gzip("""
            192.0.2.0	192.0.2.255	64500	NL	EXAMPLE-AS Example Net
            192.0.3.0	192.0.3.255	0	None	Not routed
            not-an-address	192.0.4.255	64502	DE	BROKEN
            198.51.100.0	198.51.100.255	64501	None	OTHER-AS
            short	row
            2001:db8::	2001:db8:ffff:ffff:ffff:ffff:ffff:ffff	64500	NL	EXAMPLE-AS Example Net
            """);
        var ranges = Sources.IpToAsn(dump).ToList();
        Assert.Equal([64500u, 64501u, 64500u], ranges.Select(r => r.Number));

        var table = Asn(ranges);
        Assert.Equal(("EXAMPLE-AS Example Net", "NL"), (table.Find(IPAddress.Parse("192.0.2.1"))!.Name, table.Find(IPAddress.Parse("192.0.2.1"))!.Country));
        // A country written as None reads back as an empty string.
        Assert.Equal("", table.Find(IPAddress.Parse("198.51.100.1"))!.Country);
        // The unrouted range was dropped while parsing, so its addresses find nothing.
        Assert.Null(table.Find(IPAddress.Parse("192.0.3.1")));
        Assert.Equal(64500u, table.Find(IPAddress.Parse("2001:db8::1"))!.Number);
    }

    [Fact]
    public void Sources_DbIpDump_NamesEachNetworkByItsCommonestName()
    {
        // Comma-separated rows whose quoted name unescapes doubled quotes to single ones. System
        // 64500 appears under two names: the quoted one on two rows beats the old name on one; the
        // row numbered 0 gives nothing, so two systems remain.
        var dump = Gzip("""
            192.0.2.0,192.0.2.127,64500,"Example ""Net"", Inc"
            192.0.2.128,192.0.2.255,64500,"Example ""Net"", Inc"
            198.51.100.0,198.51.100.255,64500,Example Old Name
            203.0.113.0,203.0.113.255,0,Nobody
            2001:db8::,2001:db8:ffff:ffff:ffff:ffff:ffff:ffff,64501,Other Net
            """);
        var names = Sources.DbIpOrganisations(dump);
        Assert.Equal(2, names.Count);

        using var output = new MemoryStream();
        NetworkTable.Write(output, Built, names.Select(n => new NetworkInfo { Number = n.Key, Organisation = n.Value }));
        output.Position = 0;
        var table = NetworkTable.Read(output);
        Assert.Equal("Example \"Net\", Inc", table.Find(64500)!.Organisation);
        Assert.Equal("Other Net", table.Find(64501)!.Organisation);
    }

    [Fact]
    public void Sources_RipeDump_IntoTheRegistry()
    {
        // Blocks separated by blank lines. The ALLOCATED PA block and the block with neither
        // netname nor status give no range; the lowercase country comes back upper-cased with its
        // trailing # remark cut off, and the IPv6 /32 prefix becomes a start-to-end range.
        var dump = Gzip("""
            inetnum:        192.0.2.0 - 192.0.2.255
            netname:        EXAMPLE-NET
            country:        nl # as written
            status:         ASSIGNED PA

            inetnum:        198.51.100.0 - 198.51.100.255
            netname:        EXAMPLE-LIR
            country:        DE
            status:         ALLOCATED PA

            inetnum:        203.0.113.0 - 203.0.113.255
            country:        DE

            inet6num:       2001:db8::/32
            netname:        EXAMPLE-V6
            country:        NL
            status:         ASSIGNED
            """);
        var ranges = Sources.RipeBlocks(dump).ToList();
        Assert.Equal(["EXAMPLE-NET", "EXAMPLE-V6"], ranges.Select(r => r.Name));

        var table = new KnowledgeBase(new TestPlatform { Registry = Registry(ranges) }).Registry!;
        Assert.Equal(("EXAMPLE-NET", "NL"), (table.Find(IPAddress.Parse("192.0.2.200"))!.Name, table.Find(IPAddress.Parse("192.0.2.200"))!.Country));
        // Dropped while parsing, so nothing is found inside it.
        Assert.Null(table.Find(IPAddress.Parse("198.51.100.1")));
        Assert.Equal("EXAMPLE-V6", table.Find(IPAddress.Parse("2001:db8:ab::1"))!.Name);
    }

    [Fact]
    public void Sources_LacnicDump_WidensPrefixesAndReadsTheStatus()
    {
        // Shortened prefixes: a three-part /24 widens to the 256 addresses from .0 to .255. The
        // reserved block and the block with no country give no range; status words map onto
        // BlockStatus and the lowercase country comes back upper-cased.
        var dump = Gzip("""
            inetnum:     192.0.2/24
            status:      reassigned
            country:     br

            inetnum:     198.51.100/24
            status:      reserved
            country:     AR

            inetnum:     203.0.113/24
            status:      allocated

            inet6num:    2001:db8::/32
            status:      allocated
            country:     UY
            """);
        var ranges = Sources.LacnicBlocks(dump).ToList();
        Assert.Equal([(Number("192.0.2.0"), Number("192.0.2.255"), BlockStatus.Reassigned, "BR"), (Number("2001:db8::"), Number("2001:db8:ffff:ffff:ffff:ffff:ffff:ffff"), BlockStatus.Allocated, "UY")],
            ranges.Select(r => (r.Start, r.End, r.Status, r.Country)));
    }
}
