/*
 * Stores and looks up registry delegation rows in a chunked file laid out as a 32-byte header,
 * then Brotli chunks of up to 16,384 rows, then a directory holding each chunk's first start and
 * compressed size per family. RegistryWriter buffers rows, flushes a chunk when the family changes
 * or the buffer fills, and on Dispose appends the directory and fills in the reserved header.
 * RegistryTable.Open reads only the header and directory. Find binary-searches the directory for a
 * chunk, decodes just that chunk into a one-chunk cache, then searches it. A row covers everything
 * from its start up to the next row's start.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BeltaVik.Core.Knowledge;

/// <summary>One block the registries have delegated or reserved, plain words and all.</summary>
public class RegistryBlock
{
    /// <summary>The record's name for the space — an organisation for delegations, a label for a range nobody belongs to (<c>"Private Use"</c>).</summary>
    public string Name { get; set; }

    /// <summary>The register's own two-letter code (<c>"NL"</c>) — not a country everyone agrees on.</summary>
    public string? Country { get; set; }
    public BlockStatus Status { get; set; }
}

/// <summary>A range of addresses and what the registries say of it.</summary>
public class RegistryRange
{
    public bool V6 { get; set; }
    public UInt128 Start { get; set; }
    public UInt128 End { get; set; }
    public string Name { get; set; }
    public string? Country { get; set; }
    public BlockStatus Status { get; set; }
}

/// <summary>
/// The registries' own delegation records, in Brotli-compressed chunks read on demand —
/// IPv4 in the low bits of a <c>UInt128</c> so one binary search decides both families.
/// </summary>
public sealed class RegistryTable : IDisposable
{
    internal const uint Magic = 0x364B_574D; // "MWK6", little-endian
    internal const int HeaderBytes = 32;     // magic · date · count · directory offset, padded
    // thread-safe: the gate serializes the one-chunk cache
    private readonly Lock gate = new();
    private Stream stream = null!; // set by Open
    private long origin;           // where the table's bytes start in the stream
    private UInt128[][] starts = null!;   // per family (0 = IPv4, 1 = IPv6): each chunk's first start, ascending
    private long[][] offsets = null!;     // per family: chunk byte ranges, one more entry than there are chunks
    /// <summary>
    /// A value of -1 matches no family or chunk, so the first Find always loads.
    /// </summary>
    private int cachedFamily = -1;
    private int cachedChunk = -1;
    private List<(UInt128 Start, RegistryBlock? Block)> cached = new(); // the loaded chunk's starts and blocks

    public DateTimeOffset SourceDate { get; private set; }
    public int Count { get; private set; } // rows that carry a block

    public static RegistryTable Open(Stream seekable)
    {
        // The origin is recorded because chunk offsets and the directory position are added to it,
        // not to the stream's start.
        var t = new RegistryTable { stream = seekable, origin = seekable.Position };
        using var r = new BinaryReader(seekable, Encoding.UTF8, leaveOpen: true);
        if (r.ReadUInt32() is not RegistryTable.Magic)
            throw new InvalidDataException("not a “beltavik?” registry table");
        t.SourceDate = DateTimeOffset.FromUnixTimeSeconds(r.ReadInt64());
        t.Count = r.ReadInt32();
        var directory = r.ReadInt64();
        seekable.Position = t.origin + directory;
        t.starts = new UInt128[2][]; t.offsets = new long[2][];
        // Chunk offsets are rebuilt by summing stored sizes from just past the header. This holds
        // because the writer puts chunks back-to-back right after its reserved header.
        var at = (long)RegistryTable.HeaderBytes;
        for (var family = 0; family < 2; family++)
        {
            var chunks = r.Read7BitEncodedInt();
            t.starts[family] = new UInt128[chunks];
            t.offsets[family] = new long[chunks + 1];
            var s = UInt128.Zero;
            for (var i = 0; i < chunks; i++)
            {
                // Chunk first starts are stored as differences from the previous chunk's first
                // start, beginning at zero. For example, firsts of 0x01000000 and 0x01400000 are
                // stored as 0x01000000 and 0x400000.
                s += AsnTable.ReadBig(r); t.starts[family][i] = s;
                t.offsets[family][i] = at; at += r.Read7BitEncodedInt64();
            }
            t.offsets[family][chunks] = at; // one past the last chunk's bytes — chunk i is [offsets[i], offsets[i+1])
        }
        return t;
    }

    /// <summary>The block an address sits in, or <c>null</c> where the registries are silent.</summary>
    public RegistryBlock? Find(IPAddress address)
    {
        if (address is null)
            return null;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        var family = address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1;
        var value = family == 0 ? BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) : BinaryPrimitives.ReadUInt128BigEndian(address.GetAddressBytes());
        // Picks the chunk whose first start is at or below the value. An address past every
        // chunk's first start lands in the last chunk.
        var i = Last(starts[family], value, s => s);
        if (i < 0)
            return null; // below the family's first change
        // The lock covers both the stream seek and read in Load and the cache fields, so
        // concurrent lookups cannot interleave a reload.
        lock (gate)
        {
            // Only one chunk is kept, so lookups that alternate between two chunks decode each
            // chunk again every time.
            if (cachedFamily != family || cachedChunk != i)
                Load(family, i);
            var j = Last(cached, value, e => e.Start);
            return j < 0 ? null : cached[j].Block;
        }
    }

    public void Dispose() => stream?.Dispose();

    // reads and decodes one chunk into the cache
    private void Load(int family, int chunk)
    {
        // The chunk's byte length is the gap between its offset and the next one.
        var raw = new byte[offsets[family][chunk + 1] - offsets[family][chunk]]; // this one chunk's bytes, not the whole table
        stream.Position = origin + offsets[family][chunk];
        stream.ReadExactly(raw);
        using var z = new BrotliStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var r = new BinaryReader(z, Encoding.UTF8);
        var n = r.Read7BitEncodedInt();
        var list = new List<(UInt128, RegistryBlock?)>(n);
        // The writer encodes each chunk's first row against that same first start, so its delta is
        // zero and accumulation can begin from the directory value.
        var at = starts[family][chunk];
        for (var i = 0; i < n; i++)
        {
            at += AsnTable.ReadBig(r);
            var b = r.ReadByte();
            // Byte 0 means no block; otherwise the byte is the status plus one, so Assigned is
            // stored as 3 and read back as 2. The writer stores null names and countries as "", so
            // they come back as empty strings.
            list.Add((at, b == 0 ? null : new RegistryBlock { Status = (BlockStatus)(b - 1), Name = r.ReadString(), Country = r.ReadString() }));
        }
        (cachedFamily, cachedChunk, cached) = (family, chunk, list);
    }

    // the last index whose start is at or below the value, -1 where there is none
    private static int Last<T>(IReadOnlyList<T> list, UInt128 value, Func<T, UInt128> start)
    {
        // Requires starts in ascending order. For starts [0, 100, 200], a value of 150 gives 1,
        // 250 gives 2, and with [10] a value of 5 gives -1.
        var found = -1;
        for (int lo = 0, hi = list.Count - 1; lo <= hi;)
        {
            // Computing the midpoint this way keeps lo + hi from overflowing.
            var mid = lo + (hi - lo) / 2;
            if (start(list[mid]) <= value) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }
}

/// <summary>
/// Writes a registry table. One call per row in start order — IPv4 before IPv6, the caller's business;
/// a row without a block marks space the registries say nothing about.
/// </summary>
public sealed class RegistryWriter : IDisposable
{
    /// <summary>
    /// Bounds how many rows a single Find must decompress and decode.
    /// </summary>
    private const int ChunkEntries = 16_384; // rows per compressed chunk
    private readonly Stream output;
    private readonly DateTimeOffset date;
    private readonly long header;
    private readonly List<(UInt128 Start, RegistryBlock? Block)> pending;
    private readonly List<(UInt128 Start, long Size)>[] index;
    private int family;
    private int count;

    public RegistryWriter(Stream output, DateTimeOffset date)
    {
        this.output = output;
        this.date = date;
        // Zeros hold the header's place so the first chunk begins at HeaderBytes, where Open
        // starts summing. Dispose seeks back to fill it in, so the output must be seekable.
        header = Reserve(output);
        pending = [];
        index = [[], []];
    }

    private static long Reserve(Stream output) { var at = output.Position; output.Write(new byte[RegistryTable.HeaderBytes]); return at; }

    public void Add(bool v6, UInt128 start, RegistryBlock? block)
    {
        var f = v6 ? 1 : 0;
        // Rows may never go back from IPv6 to IPv4. Keeping starts ascending within a family is
        // the caller's job, and Find's binary searches depend on it.
        if (f < family)
            throw new InvalidOperationException("IPv4 rows come before IPv6 rows");
        // Flushing on a family change keeps each chunk to one family. Flushing before adding to a
        // full buffer caps chunks at ChunkEntries. On the first call, pending is empty and Flush
        // does nothing.
        if (f != family || pending.Count == ChunkEntries)
            Flush();
        family = f;
        pending.Add((start, block));
        if (block is not null) count++;
    }

    public void Dispose()
    {
        // Until Dispose runs, the header stays zero and Open rejects it for the wrong magic.
        Flush();
        var directory = output.Position - header; // from the table's start, as Open adds it to its origin
        using (var w = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            foreach (var fam in index)
            {
                // Families are written IPv4 first, each preceded by its chunk count, matching the
                // loop in Open.
                w.Write7BitEncodedInt(fam.Count);
                var s = UInt128.Zero;
                foreach (var (start, size) in fam)
                {
                    // The first start is written as a difference from the previous one and the
                    // chunk size is written as is. Open sums both back up.
                    AsnTable.WriteBig(w, start - s);
                    w.Write7BitEncodedInt64(size);
                    s = start;
                }
            }
            w.Flush();
            var end = output.Position;
            // The fields go into the reserved header in the order Open reads them; the unused tail
            // of the 32 bytes stays zero.
            output.Position = header;
            w.Write(RegistryTable.Magic);
            w.Write(date.ToUnixTimeSeconds());
            w.Write(count);
            w.Write(directory);
            w.Flush();
            // Returns the stream to just past the directory, where the table ends.
            output.Position = end;
        }
    }

    private void Flush()
    {
        if (pending.Count == 0)
            return;
        var offset = output.Position;
        // Each chunk gets its own Brotli stream so Load can decompress it alone.
        using (var z = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            using (var w = new BinaryWriter(z, Encoding.UTF8))
            {
                w.Write7BitEncodedInt(pending.Count);
                // Deltas are taken against the chunk's first start, so the first row is written as
                // zero.
                var s = pending[0].Start;
                foreach (var (start, block) in pending)
                {
                    AsnTable.WriteBig(w, start - s);
                    // Zero marks a row without a block; any other value is the status plus one,
                    // matching Load.
                    w.Write((byte)(block is null ? 0 : 1 + (int)block.Status));
                    if (block is not null)
                        { w.Write(block.Name ?? ""); w.Write(block.Country ?? ""); }
                    s = start;
                }
            }
        } // the stream is disposed before we take the chunk's size, so its final block is written
        // The second value is the chunk's compressed size, not its position. Open recovers
        // positions by summing sizes.
        index[family].Add((pending[0].Start, output.Position - offset));
        pending.Clear();
    }
}
