/*
 * Turns registry and routing dumps into in-memory records: RIPE inetnum and inet6num objects
 * become RegistryRange values, a tab-separated address-to-ASN table becomes AsnRange values, a
 * comma-separated ASN snapshot becomes one holder name per number, and a textproto carrier list
 * becomes sorted Carrier entries. Each reader walks its input one line at a time, keeping only the
 * state of the object it is building. RipeBlocks and IpToAsn are lazy iterators, so the stream is
 * read only as the caller enumerates, and disposing the reader also disposes the passed stream.
 * Fill is the shared exact-length reader that UpstreamTally uses for binary records.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// Parses the raw databases behind the registry lookups.
/// </summary>
public static class Sources
{
    /// <summary>Which routed block belongs to which holder (the RIPE registry database).</summary>
    public static IEnumerable<RegistryRange> RipeBlocks(Stream gzip)
    {
        // Latin-1 maps every byte to one char, so no byte sequence in the dump can make decoding
        // fail.
        using var lines = new StreamReader(new System.IO.Compression.GZipStream(gzip, System.IO.Compression.CompressionMode.Decompress), System.Text.Encoding.Latin1);

        // The object being built; while it is null, every line of the block is offered to
        // RipeRange, so blocks of other object types never produce a range.
        RegistryRange? range = null;
        string? status = null;

        string? line;
        while ((line = lines.ReadLine()) is not null)
        {
            // A blank line ends an object: it is emitted only if it got a netname and its status
            // is not one of Allocations, so "ALLOCATED PA" is dropped while "ASSIGNED PA" or a
            // missing status is kept.
            if (line is "")
            {
                if (range?.Name is not null && !Allocations.Contains(status ?? ""))
                {
                    yield return range;
                }

                range = null;
                status = null;
                continue;
            }

            if (range is null)
            {
                range = RipeRange(line);
            }
            else if (line.StartsWith("netname:", StringComparison.Ordinal) && range.Name is null)
            {
                range.Name = Value(line);
            }
            else if (line.StartsWith("country:", StringComparison.Ordinal) && range.Country is null)
            {
                range.Country = Value(line).ToUpperInvariant();
            }
            else if (line.StartsWith("status:", StringComparison.Ordinal) && status is null)
            {
                status = Value(line);
            }
        }

        // Emits the final object when the file does not end with a blank line.
        if (range?.Name is not null && !Allocations.Contains(status ?? ""))
        {
            yield return range;
        }
    }

    private static RegistryRange? RipeRange(string line)
    {
        if (line.StartsWith("inetnum:", StringComparison.Ordinal))
        {
            var parts = Value(line).Split('-', StringSplitOptions.TrimEntries);
            if (parts.Length != 2
                || !IPAddress.TryParse(parts[0], out var first)
                || !IPAddress.TryParse(parts[1], out var last))
            {
                return null;
            }

            if (first.AddressFamily != AddressFamily.InterNetwork || last.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            return new RegistryRange
            {
                Start = BinaryPrimitives.ReadUInt32BigEndian(first.GetAddressBytes()),
                End = BinaryPrimitives.ReadUInt32BigEndian(last.GetAddressBytes()),
            };
        }

        if (!line.StartsWith("inet6num:", StringComparison.Ordinal) || !IPNetwork.TryParse(Value(line), out var network))
        {
            return null;
        }

        var start = BinaryPrimitives.ReadUInt128BigEndian(network.BaseAddress.GetAddressBytes());
        // Every host bit below the prefix is set: for /32, tail is 2^96 - 1, so 2001:db8::/32 ends
        // at 2001:db8:ffff:ffff:ffff:ffff:ffff:ffff. /0 is handled apart because shifting by 128
        // does not give 2^128.
        var tail = network.PrefixLength == 0 ? UInt128.MaxValue : (UInt128.One << (128 - network.PrefixLength)) - 1;

        return new RegistryRange { V6 = true, Start = start, End = start | tail };
    }

    /// <summary>"inetnum:  203.0.113.0 - ..." and similar, with any trailing comment left off.</summary>
    private static string Value(string line)
    {
        // Takes everything after the first colon, or the whole line if there is none, then drops
        // anything from '#' on, so "country: NL # note" gives "NL".
        var value = line[(line.IndexOf(':') + 1)..];

        var comment = value.IndexOf('#');

        return (comment < 0 ? value : value[..comment]).Trim();
    }

    /// <summary>
    /// Statuses whose blocks RipeBlocks leaves out; the match is exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Allocations = ["ALLOCATED PA", "ALLOCATED UNSPECIFIED", "ALLOCATED-BY-RIR"];

    /// <summary>Which holder announces which address range (tab-separated, gzipped).</summary>
    public static IEnumerable<AsnRange> IpToAsn(Stream gzip)
    {
        // Intern cache, so the many rows that repeat a country or holder share one string
        // instance.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);

        using var lines = new StreamReader(new System.IO.Compression.GZipStream(gzip, System.IO.Compression.CompressionMode.Decompress));

        string? line;
        while ((line = lines.ReadLine()) is not null)
        {
            var tab = line.Split('\t');

            // Columns are first address, last address, ASN, country and holder; rows with fewer
            // than five columns, or an ASN that is non-numeric or zero, are skipped.
            if (tab.Length < 5 || !uint.TryParse(tab[2], out var number) || number == 0)
            {
                continue;
            }

            if (!IPAddress.TryParse(tab[0], out var first) || !IPAddress.TryParse(tab[1], out var last))
            {
                continue;
            }

            yield return new AsnRange
            {
                Start = first,
                End = last,
                Number = number,
                Country = Intern(names, tab[3] == "None" ? "" : tab[3]),
                Name = Intern(names, tab[4]),
            };
        }
    }

    /// <summary>
    /// The holder most often written for each number in the ASN snapshot. The same holder arrives with
    /// several renderings; the most frequent wins.
    /// </summary>
    public static Dictionary<uint, string> DbIpOrganisations(Stream gzip)
    {
        var names = new Dictionary<uint, Dictionary<string, int>>();

        using var lines = new StreamReader(new System.IO.Compression.GZipStream(gzip, System.IO.Compression.CompressionMode.Decompress));

        string? line;
        while ((line = lines.ReadLine()) is not null)
        {
            // Only the first three commas are located: the ASN sits between the second and third,
            // and everything after the third is the holder, so commas inside the holder are kept.
            var first = line.IndexOf(',');
            var second = first < 0 ? -1 : line.IndexOf(',', first + 1);
            var third = second < 0 ? -1 : line.IndexOf(',', second + 1);

            if (third < 0 || !uint.TryParse(line.AsSpan(second + 1, third - second - 1), out var number) || number == 0)
            {
                continue;
            }

            var holder = line[(third + 1)..].Trim();
            // Undoes CSV quoting: "\"Foo, \"\"Bar\"\"\"" becomes Foo, "Bar".
            if (holder.Length >= 2 && holder[0] == '"' && holder[^1] == '"')
            {
                holder = holder[1..^1].Replace("\"\"", "\"");
            }

            if (holder.Length == 0)
            {
                continue;
            }

            if (!names.TryGetValue(number, out var seen))
            {
                names[number] = seen = new Dictionary<string, int>();
            }

            seen[holder] = seen.GetValueOrDefault(holder) + 1;
        }

        // Keeps the holder with the highest count; on a tie, MaxBy returns the first one the inner
        // dictionary enumerates.
        return names.ToDictionary(p => p.Key, p => p.Value.MaxBy(n => n.Value).Key);
    }

    /// <summary>The operator owning each MCC/MNC pair, out of a published mobile-networks registry.</summary>
    public static List<Carrier> Carriers(TextReader textpb)
    {
        var carriers = new List<Carrier>();

        string? name = null;
        string? tuple = null;
        // Stays true from a carrier_attribute opening until any field other than a tuple or
        // carrier_name appears, so only attributes holding nothing but a tuple are used.
        var areaUse = false;

        string? line;
        while ((line = textpb.ReadLine()) is not null)
        {
            var entry = line.Trim();
            if (entry.StartsWith("carrier_id {", StringComparison.Ordinal))
            {
                name = null;
            }
            else if (entry.StartsWith("carrier_name:", StringComparison.Ordinal))
            {
                name = Quoted(entry);
            }
            else if (entry.StartsWith("carrier_attribute {", StringComparison.Ordinal))
            {
                tuple = null;
                areaUse = true;
            }
            else if (entry.StartsWith("mccmnc_tuple:", StringComparison.Ordinal))
            {
                // Only one tuple is held at a time: a second tuple while one is pending clears it
                // instead of replacing it.
                tuple = tuple is null ? Quoted(entry) : null;
            }
            else if (entry is "}" && tuple is not null)
            {
                // A closing brace with a pending tuple records it under the current carrier_name;
                // the first carrier to claim a tuple keeps it, and each check scans the whole
                // list.
                if (areaUse && name is not null && carriers.All(c => c.MccMnc != tuple))
                {
                    carriers.Add(new Carrier { MccMnc = tuple, Name = name });
                }

                tuple = null;
            }
            else if (entry.Length > 0 && entry != "}")
            {
                areaUse = false;
            }
        }

        // Sorted by MCC/MNC string in ordinal order, not numeric order.
        return carriers.OrderBy(c => c.MccMnc, StringComparer.Ordinal).ToList();
    }

    private static string Intern(Dictionary<string, string> names, string text)
        => names.TryGetValue(text, out var interned) ? interned : names[text] = text;

    private static string? Quoted(string text)
    {
        // Takes the text between the first and last double quote, and gives null when there are no
        // quotes or only one.
        var start = text.IndexOf('"');
        var end = text.LastIndexOf('"');

        return start < 0 || end <= start ? null : text[(start + 1)..end];
    }

    /// <summary>False at the end of the file, which on a table cut short is how a partial download gets caught.</summary>
    internal static bool Fill(Stream stream, Span<byte> buffer)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            // Read may return fewer bytes than asked, so the loop continues until the span is
            // full; a zero read means the stream ended and leaves the buffer partly filled.
            var read = stream.Read(buffer[filled..]);
            if (read == 0)
            {
                return false;
            }

            filled += read;
        }

        return true;
    }
}
