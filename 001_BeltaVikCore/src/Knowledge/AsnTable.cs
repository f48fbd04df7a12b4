using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// A built <see cref="AsnRange"/> set, read for speed rather than edited.
///
/// <para>
/// IPv4 and IPv6 are kept as separate sections, because a uint32 start and a uint128 one
/// share nothing and gain nothing from being stored in the same 16-byte word.
/// </para>
///
/// <para>
/// <see cref="Find(IPAddress)" /> is a binary search over the section starts and does not
/// parse anything per lookup.
/// </para>
/// </summary>
public sealed class AsnTable
{
    private const uint Magic = 0x314B_574D; // MWK1

    public DateTimeOffset SourceDate { get; private set; }

    private AsnEntry[] systems;
    private uint[] v4Start; private int[] v4System;
    private UInt128[] v6Start; private int[] v6System; // big-endian, so comparable as numbers

    public int Count => systems.Length;

    /// <returns>The system of the section containing the address,
    /// or <see langword="null" /> when none does.</returns>
    public AsnEntry? Find(IPAddress? address)
    {
        if (address == null)
            return null;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        var index = address.AddressFamily == AddressFamily.InterNetwork
            ? Search(v4Start, BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()), v4System)
            : Search(v6Start, BinaryPrimitives.ReadUInt128BigEndian(address.GetAddressBytes()), v6System);

        return index < 0 ? null : systems[index];
    }

    /// <returns>The named system, or <see langword="null" /> when the number is not in
    /// the table.</returns>
    public AsnEntry? Find(uint number)
    {
        // Ordered by number, so this is a search and never a scan.
        var low = 0;
        var high = systems.Length - 1;
        while (low <= high)
        {
            var mid = (low + high) >> 1;
            var n = systems[mid].Number;
            if (n == number)
                return systems[mid];
            if (n < number)
                low = mid + 1;
            else
                high = mid - 1;
        }

        return null;
    }

    // ------------------------------------------------------------------ build & read

    public static AsnTable Read(Stream compressed)
    {
        using var brotli = new BrotliStream(compressed, CompressionMode.Decompress);
        using var reader = new BinaryReader(brotli, Encoding.UTF8);

        if (reader.ReadUInt32() != Magic)
            throw new InvalidDataException("not a “beltavik?” provider table");

        var table = new AsnTable { SourceDate = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64()) };

        // Systems first, so the ranges can refer to them by ordinal rather than by number:
        // the same system announces many ranges.
        table.systems = new AsnEntry[reader.Read7BitEncodedInt()];
        for (var i = 0; i < table.systems.Length; i++)
            table.systems[i] = new AsnEntry
            {
                Number = (uint)reader.Read7BitEncodedInt64(),
                Country = reader.ReadString(),
                Name = reader.ReadString()
            };

        // Section starts are differences from the previous start, not values, so most of
        // them take only a byte or two.
        var count = reader.Read7BitEncodedInt();
        table.v4Start = new uint[count];
        table.v4System = new int[count];
        var c4 = 0u;
        for (var i = 0; i < count; i++)
        {
            c4 += (uint)reader.Read7BitEncodedInt64();
            table.v4Start[i] = c4;
            table.v4System[i] = reader.Read7BitEncodedInt() - 1; // 0 = "between assignments"
        }

        count = reader.Read7BitEncodedInt();
        table.v6Start = new UInt128[count];
        table.v6System = new int[count];
        var c6 = UInt128.Zero;
        for (var i = 0; i < count; i++)
        {
            c6 += ReadBig(reader);
            table.v6Start[i] = c6;
            table.v6System[i] = reader.Read7BitEncodedInt() - 1;
        }

        return table;
    }

    public static void Write(Stream output, DateTimeOffset sourceDate,
        IEnumerable<AsnRange> ranges)
    {
        var systems = new Dictionary<uint, AsnEntry>();
        var v4 = new List<(UInt128 Start, UInt128 End, uint Asn)>();
        var v6 = new List<(UInt128 Start, UInt128 End, uint Asn)>();

        foreach (var range in ranges)
        {
            if (range.Number == 0)
                continue; // "between assignments" answers nothing

            systems.TryAdd(range.Number, new AsnEntry
            {
                Number = range.Number,
                Country = range.Country ?? "",
                Name = range.Name ?? ""
            });

            if (range.Start.AddressFamily == AddressFamily.InterNetwork)
                v4.Add((BinaryPrimitives.ReadUInt32BigEndian(range.Start.GetAddressBytes()),
                    BinaryPrimitives.ReadUInt32BigEndian(range.End.GetAddressBytes()),
                    range.Number));
            else
                v6.Add((BinaryPrimitives.ReadUInt128BigEndian(range.Start.GetAddressBytes()),
                    BinaryPrimitives.ReadUInt128BigEndian(range.End.GetAddressBytes()),
                    range.Number));
        }

        // Ordered by number, so Find(uint) can search rather than scan.
        var byOrdinal = systems.Values.OrderBy(s => s.Number).ToList();
        var ordinal = byOrdinal.Select((s, i) => (s.Number, i)).ToDictionary(p => p.Number, p => p.i);

        using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
        using var writer = new BinaryWriter(brotli, Encoding.UTF8);

        writer.Write(Magic);
        writer.Write(sourceDate.ToUnixTimeSeconds());

        writer.Write7BitEncodedInt(byOrdinal.Count);
        foreach (var system in byOrdinal)
        {
            writer.Write7BitEncodedInt64(system.Number);
            writer.Write(system.Country);
            writer.Write(system.Name);
        }

        foreach (var (list, max) in new[] { (v4, (UInt128)uint.MaxValue), (v6, UInt128.MaxValue) })
        {
            var sections = Flatten(list, max, ordinal);
            writer.Write7BitEncodedInt(sections.Count);

            var previous = UInt128.Zero;
            foreach (var (start, system) in sections)
            {
                if (max == uint.MaxValue)
                    writer.Write7BitEncodedInt64((uint)start - (uint)previous);
                else
                    WriteBig(writer, start - previous);

                writer.Write7BitEncodedInt(system + 1); // “between assignments” is 0
                previous = start;
            }
        }
    }

    /// <summary>
    /// Turns the ranges into sections: sorted by start, each range claims the address space
    /// from where the previous one ended, and a gap between ranges becomes a section with
    /// no system ("not mapped").
    /// </summary>
    private static List<(UInt128 Start, int System)> Flatten(
        List<(UInt128 Start, UInt128 End, uint Asn)> ranges, UInt128 max,
        Dictionary<uint, int> ordinal)
    {
        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));

        var sections = new List<(UInt128 Start, int System)>();
        var next = UInt128.Zero; // the address space Read() walks is 0 .. max
        var open = -1;
        var atMax = false;

        foreach (var range in ranges)
        {
            var candidate = (range.Start, range.End, System: ordinal[range.Asn]);
            if (atMax || candidate.End < next)
                continue;

            var from = candidate.Start < next ? next : candidate.Start;

            // A gap before this range closes the open section with a "not mapped" one.
            if (from > next && open != -1)
            {
                sections.Add((next, -1));
                open = -1;
            }

            if (candidate.System != open)
                sections.Add((from, candidate.System));

            open = candidate.System;
            atMax = candidate.End == max; // ends the table, and "+1" would wrap to 0
            next = atMax ? max : candidate.End + 1;
        }

        if (open != -1 && !atMax)
            sections.Add((next, -1)); // the trailing address space after the last range

        return sections;
    }

    // ------------------------------------------------------------------ search

    /// <summary>
    /// The system of the last section that starts at or before the value, or -1 when the
    /// value lies before the first section.
    /// </summary>
    internal static int Search<T>(T[] starts, T value, int[] systems)
        where T : IComparable<T>
    {
        var low = Array.BinarySearch(starts, value);
        if (low < 0)
            low = ~low - 1; // the section the value starts _in_, not before the first
        return low < 0 ? -1 : systems[low];
    }

    // ------------------------------------------------------------------ varints, big and little

    /// <remarks>
    /// Seven bits per byte over <b>the whole value</b>, least significant group first, for
    /// values that need not fit 64 bits.
    /// </remarks>
    internal static void WriteBig(BinaryWriter writer, UInt128 value)
    {
        do
        {
            var next = (byte)(value & 0x7F);
            value >>= 7;
            writer.Write(value == 0 ? next : (byte)(next | 0x80));
        } while (value != 0);
    }

    internal static UInt128 ReadBig(BinaryReader reader)
    {
        UInt128 value = 0;
        for (var shift = 0;; shift += 7)
        {
            var next = reader.ReadByte();
            value |= (UInt128)(next & 0x7F) << shift;
            if ((next & 0x80) == 0)
                return value;
        }
    }
}
