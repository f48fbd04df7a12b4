/*
 * Builds, from MRT TABLE_DUMP_V2 routing-table dumps, a short list of upstream ASNs for each
 * origin ASN. Add reads one collector's dump and counts, per origin, how often each AS appears
 * just before it in AS paths. It turns those counts into fractions that sum to 1 for that dump,
 * adds them to weights, and counts in seen how many dumps had the origin. Upstreams may be called
 * after any number of Add calls: it divides each summed weight by that count, so a neighbour's
 * score is its mean share across the collectors that saw the origin.
 */
using System.Buffers.Binary;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// Who carries an address up to the internet, worked out from routing rather than from who owns the number.
/// </summary>
public sealed class UpstreamTally
{
    /// <summary>
    /// The MRT common header is a 4-byte timestamp, 2-byte type, 2-byte subtype and 4-byte body
    /// length, all big-endian.
    /// </summary>
    private const int MrtHeaderLength = 12;
    private const ushort MrtTableDumpV2 = 13;
    private const ushort RibIpv4Unicast = 2;
    private const ushort RibIpv6Unicast = 4;
    private const ushort RibIpv4UnicastAddPath = 8;
    private const ushort RibIpv6UnicastAddPath = 10;

    /// <summary>
    /// BGP attribute flag bit for a two-byte length, the AS_PATH attribute type, and the
    /// AS_SEQUENCE segment type.
    /// </summary>
    private const byte AttributeExtended = 0x10;
    private const byte AttributePath = 2;
    private const byte AsSequence = 2;

    /// <summary>The upstreams of each ASN, strongest first: at most <paramref name="keep"/> of them, each holding at
    /// least <paramref name="share"/> of the weight per collector that saw the ASN.</summary>
    public Dictionary<uint, List<uint>> Upstreams(int keep = 4, double share = 0.05)
    {
        var upstreams = new Dictionary<uint, List<uint>>();

        foreach (var (number, neighbours) in weights)
        {
            // Always present, because Add updates weights and seen for the same origins together.
            var collectors = seen[number];

            // Example: an origin seen by 2 collectors with neighbour weights A 1.5 and B 0.08
            // scores A 0.75 and B 0.04; B falls below 0.05 and is dropped. Ties in weight go to
            // the lower ASN, and origins with no neighbour above the bar are left out.
            var upstream = neighbours
                .Where(n => n.Value / collectors >= share)
                .OrderByDescending(n => n.Value)
                .ThenBy(n => n.Key)
                .Take(keep)
                .Select(n => n.Key)
                .ToList();

            if (upstream.Count > 0)
            {
                upstreams[number] = upstream;
            }
        }

        return upstreams;
    }

    /// <summary>
    /// Number of Add calls, counting dumps that yielded no paths.
    /// </summary>
    public int Collectors { get; private set; }

    /// <summary>How many ASNs were in its table.</summary>
    public int Add(Stream mrt)
    {
        var origins = new Dictionary<uint, Dictionary<uint, int>>();

        var header = new byte[MrtHeaderLength];
        // Starts at 64 KiB; Read grows it for larger records, and the bigger array is reused for
        // later ones.
        var body = new byte[64 * 1024];

        // Reading stops at the first header that cannot be filled whole, so a truncated dump ends
        // quietly with whatever was tallied so far.
        while (Sources.Fill(mrt, header))
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            var subtype = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6));
            var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));

            // Only the unicast RIB records carry paths; the peer index table and everything else is skipped.
            if (type != MrtTableDumpV2
                || subtype is not (RibIpv4Unicast or RibIpv6Unicast or RibIpv4UnicastAddPath or RibIpv6UnicastAddPath))
            {
                if (!Skip(mrt, body, length))
                {
                    break;
                }

                continue;
            }

            // A length beyond Array.MaxLength cannot be buffered, so reading stops there; the
            // counts gathered before a stop are still merged below and the dump still counts as a
            // collector.
            if (length > Array.MaxLength || !Read(mrt, ref body, (int)length))
            {
                break;
            }

            Rib(body.AsSpan(0, (int)length), subtype is RibIpv4UnicastAddPath or RibIpv6UnicastAddPath, origins);
        }

        // Example: neighbour counts A 3 and B 1 for one origin add 0.75 and 0.25, so every dump
        // weighs the same however many peers it has.
        foreach (var (number, neighbours) in origins)
        {
            var total = neighbours.Values.Sum();

            if (!weights.TryGetValue(number, out var share))
            {
                weights[number] = share = [];
            }

            foreach (var (neighbour, count) in neighbours)
            {
                share[neighbour] = share.GetValueOrDefault(neighbour) + (double)count / total;
            }

            seen[number] = seen.GetValueOrDefault(number) + 1;
        }

        Collectors++;

        return origins.Count;
    }

    /// <summary>
    /// Origin ASN to neighbour ASN to the sum of per-dump shares.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<uint, double>> weights = [];
    /// <summary>
    /// Origin ASN to the number of dumps in which it was tallied.
    /// </summary>
    private readonly Dictionary<uint, int> seen = [];

    private static bool Skip(Stream mrt, byte[] buffer, uint length)
    {
        while (length > 0)
        {
            // Example: a 150000-byte record with a 65536-byte buffer is consumed as 65536, 65536
            // and 18928 bytes.
            var chunk = (int)Math.Min(length, (uint)buffer.Length);
            if (!Sources.Fill(mrt, buffer.AsSpan(0, chunk)))
            {
                return false;
            }

            length -= (uint)chunk;
        }

        return true;
    }

    private static bool Read(Stream mrt, ref byte[] body, int length)
    {
        var filled = 0;
        while (filled < length)
        {
            if (filled == body.Length)
            {
                // Doubles the buffer, capped at the record length: for 200000 bytes it goes 65536,
                // 131072, then 200000, each step filling only the new part.
                Array.Resize(ref body, (int)Math.Min(length, (long)body.Length * 2));
            }

            var chunk = Math.Min(length, body.Length) - filled;
            if (!Sources.Fill(mrt, body.AsSpan(filled, chunk)))
            {
                return false;
            }

            filled += chunk;
        }

        return true;
    }

    private static void Rib(ReadOnlySpan<byte> rib, bool addPath, Dictionary<uint, Dictionary<uint, int>> counts)
    {
        if (rib.Length < 5)
        {
            return;
        }

        // The RIB record body is a 4-byte sequence number, a prefix length, the prefix rounded up
        // to whole bytes (3 bytes for a /24), and a 2-byte entry count.
        var at = 4;
        var prefixLength = rib[at++];
        at += (prefixLength + 7) / 8;

        if (at + 2 > rib.Length)
        {
            return;
        }

        var entries = BinaryPrimitives.ReadUInt16BigEndian(rib[at..]);
        at += 2;

        // Bytes before each entry's attribute length: peer index (2) and originated time (4), plus
        // the 4-byte path identifier in add-path records.
        var entryHeader = addPath ? 4 + 2 + 2 + 2 : 2 + 2 + 2;

        // One entry per peer that heard the prefix.
        for (var entry = 0; entry < entries && at + entryHeader + 2 <= rib.Length; entry++)
        {
            at += entryHeader;

            var attributeLength = BinaryPrimitives.ReadUInt16BigEndian(rib[at..]);
            at += 2;

            if (at + attributeLength > rib.Length)
            {
                break;
            }

            Attributes(rib.Slice(at, attributeLength), counts);

            at += attributeLength;
        }
    }

    private static void Attributes(ReadOnlySpan<byte> attributes, Dictionary<uint, Dictionary<uint, int>> counts)
    {
        var at = 0;
        // Each attribute is flags, type and a length of one byte, or two with the extended bit;
        // any attribute running past the end stops the walk.
        while (at + 3 <= attributes.Length)
        {
            var flags = attributes[at];
            var type = attributes[at + 1];

            var extended = (flags & AttributeExtended) != 0;
            if (extended && at + 4 > attributes.Length)
            {
                return;
            }

            var length = extended ? BinaryPrimitives.ReadUInt16BigEndian(attributes[(at + 2)..]) : attributes[at + 2];
            var body = at + (extended ? 4 : 3);

            if (body + length > attributes.Length)
            {
                return;
            }

            // Only the first AS_PATH is read, then the rest of the attributes are ignored.
            if (type == AttributePath)
            {
                Path(attributes.Slice(body, length), counts);
                return;
            }

            at = body + length;
        }
    }

    private static void Path(ReadOnlySpan<byte> path, Dictionary<uint, Dictionary<uint, int>> counts)
    {
        // The last AS heard, and the one heard just before it: the origin is the far end, and the network that
        // carries it is the one beside it. Prepends repeat and are collapsed; a path that ends in a set is dropped,
        // because a set may list several origins.
        uint origin = 0, neighbour = 0;
        var heard = 0;
        var unusable = false;

        var at = 0;
        while (at + 2 <= path.Length)
        {
            var segment = path[at];
            var many = path[at + 1];
            at += 2;

            // A segment claiming more 4-byte ASNs than remain drops the whole path without
            // counting it.
            if (at + many * 4 > path.Length)
            {
                return;
            }

            for (var i = 0; i < many; i++)
            {
                // ASNs are read as 4-byte values, the form TABLE_DUMP_V2 stores in AS_PATH.
                var number = BinaryPrimitives.ReadUInt32BigEndian(path[(at + i * 4)..]);

                if (segment != AsSequence)
                {
                    unusable = true;
                    continue;
                }

                // A later sequence number clears the flag, so only a set at the end of the path
                // makes it unusable.
                unusable = false;
                // Example: 3356 1299 1299 13335 gives origin 13335, neighbour 1299, heard 3. Only
                // adjacent repeats collapse, so A B A also counts as three.
                if (number != origin)
                {
                    neighbour = origin;
                    origin = number;
                    heard++;
                }
            }

            at += many * 4;
        }

        // Paths of fewer than three distinct ASes, and reserved numbers at either end, are not counted.
        if (unusable || heard < 3 || Reserved(neighbour) || Reserved(origin))
        {
            return;
        }

        if (!counts.TryGetValue(origin, out var tally))
        {
            counts[origin] = tally = [];
        }

        // One count per path; Add later converts these counts into per-dump fractions.
        tally[neighbour] = tally.GetValueOrDefault(neighbour) + 1;
    }

    /// <summary>
    /// Zero, AS_TRANS 23456, the documentation, private-use and reserved span 64496–131071, and the
    /// 32-bit private-use range from 4200000000.
    /// </summary>
    private static bool Reserved(uint number) => number is 0 or 23456 or >= 64496 and <= 131071 or >= 4200000000;
}
