/*
 * Parses registry feeds, an IP-to-ASN snapshot and a carrier list into records. DbIpOrganisations
 * and IpToAsn read gzipped delimited rows. The RIPE, AFRINIC and APNIC readers share Rpsl, which
 * gathers blank-line separated records and filters each by status or netname. LacnicBlocks does
 * the same with abbreviated prefixes and a parsed status. RpslRange, Network, Value and
 * WidenPrefix turn attribute lines into numeric bounds, with both address families held as
 * UInt128. The streaming readers are lazy iterators, so each decompressing reader stays open until
 * enumeration ends or is disposed.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace BeltaVik.Core.Knowledge;

/// <summary>Source-file parsers turning raw feeds into canonical intervals.</summary>
public static partial class Sources
{
    /// <summary>DB-IP's ASN feed reduced to one organisation per ASN: the name its
    /// rows give most often.</summary>
    public static Dictionary<uint, string> DbIpOrganisations(Stream gzip)
    {
        // Counts, not a last-seen write: the result is each ASN's most frequent name.
        Dictionary<uint, Dictionary<string, int>> count = [];
        // Disposing the reader also closes the gzip wrapper, and by default the caller's stream,
        // once the tally is built.
        using (StreamReader reader = new(new GZipStream(gzip, CompressionMode.Decompress)))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Finds the first three commas, skipping each search once an earlier one fails, so
                // a row with fewer than three ends with a negative index and is ignored. The ASN
                // is the third field, and the name is everything after the third comma, so commas
                // inside a name survive.
                int first = line.IndexOf(','), second = first < 0 ? -1 : line.IndexOf(',', first + 1),
                    third = second < 0 ? -1 : line.IndexOf(',', second + 1);
                if (third >= 0 && uint.TryParse(line.AsSpan(second + 1, third - second - 1), out uint asn) && asn != 0)
                {
                    string organisation = line[(third + 1)..].Trim();
                    // A fully quoted name is unwrapped and doubled quotes collapsed, e.g. "Example
                    // ""Net""" becomes Example "Net"; a name left empty is not counted.
                    if (organisation.Length >= 2 && organisation[0] == '"' && organisation[^1] == '"')
                        organisation = organisation[1..^1].Replace("\"\"", "\"");
                    if (organisation.Length > 0)
                    {
                        if (!count.TryGetValue(asn, out Dictionary<string, int>? tally))
                            count[asn] = tally = [];
                        tally[organisation] = tally.GetValueOrDefault(organisation) + 1;
                    }
                }
            }
        }
        // Each ASN maps to its highest-count name, e.g. tallies {A: 3, B: 1} give A; every inner
        // tally holds at least one entry, so MaxBy always finds one.
        return count.ToDictionary(p => p.Key, p => p.Value.MaxBy(n => n.Value).Key);
    }

    /// <summary>The statuses whose records are left out of RIPE NCC's and AFRINIC's
    /// blocks.</summary>
    private static readonly HashSet<string> RipeAllocations = new()
        { "ALLOCATED PA", "ALLOCATED UNSPECIFIED", "ALLOCATED-BY-RIR" };

    private static readonly HashSet<string> AfrinicPlaceholders = new()
        { "ALLOCATED UNSPECIFIED", "POLICY-RESERVED" };

    /// <summary>RPSL <c>inetnum</c>/<c>inet6num</c> blocks of a regional Internet
    /// registry, each with its holder's name and, where the registry writes one,
    /// its country.</summary>
    public static IEnumerable<RegistryRange> RipeBlocks(Stream gzip) =>
        Rpsl(gzip, true, (status, _) => !RipeAllocations.Contains(status));

    public static IEnumerable<RegistryRange> AfrinicBlocks(Stream gzip) =>
        Rpsl(gzip, true, (status, _) => !AfrinicPlaceholders.Contains(status));

    /// <summary>
    /// APNIC records are read without their country and are filtered by netname through
    /// ApnicPlaceholder rather than by status.
    /// </summary>
    public static IEnumerable<RegistryRange> ApnicBlocks(Stream gzip) =>
        Rpsl(gzip, false, (_, name) => !ApnicPlaceholder().IsMatch(name));

    /// <summary>The netname placeholders APNIC records under a live status.
    /// Anchored and enumerated rather than a shape test: <c>[A-Z]+-AP</c> would also
    /// strip ordinary <c>-AP</c> holder names.</summary>
    [GeneratedRegex(
        "^(IANA-BLOCK|IANA-NETBLOCK-\\d+|APNIC-AP|APNIC-AP-ERX|ERX-NETBLOCK"
        + "|(RIPE|ARIN|LACNIC|AFRINIC)-CIDR-BLOCK|ROOT"
        + "|(JPNIC|KRNIC|TWNIC|CNNIC|IDNIC|VNNIC|IRINN)(-?NET)?(-JPNIC)?(-[A-Z]{2})?(-V6)?(-ERX)?(-\\d{8})?)$",
        RegexOptions.IgnoreCase)]
    internal static partial Regex ApnicPlaceholder();

    /// <summary>Reads until the buffer is full; false if the stream ends first.</summary>
    internal static bool Fill(Stream stream, Span<byte> buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked, so reads continue into the unfilled
            // tail; a zero read means end of stream and leaves the buffer partly written.
            int read = stream.Read(buffer[filled..]);
            if (read == 0) return false;
            filled += read;
        }
        return true;
    }

    private static RegistryRange? RpslRange(string line)
    {
        // Value keeps everything after the first colon, so the colons of an IPv6 prefix survive.
        if (line.StartsWith("inet6num:", StringComparison.Ordinal))
            return Network(Value(line));
        if (!line.StartsWith("inetnum:", StringComparison.Ordinal)) return null;
        string[] bounds = Value(line).Split('-', StringSplitOptions.TrimEntries);
        if (bounds.Length != 2 || !IPAddress.TryParse(bounds[0], out IPAddress? start)
            || !IPAddress.TryParse(bounds[1], out IPAddress? end)) return null;
        if (start.AddressFamily != AddressFamily.InterNetwork
            || end.AddressFamily != AddressFamily.InterNetwork) return null;
        return new RegistryRange
        {
            Start = BinaryPrimitives.ReadUInt32BigEndian(start.GetAddressBytes()),
            End = BinaryPrimitives.ReadUInt32BigEndian(end.GetAddressBytes()),
        };
    }

    private static RegistryRange? Network(string prefix)
    {
        if (!IPNetwork.TryParse(prefix, out IPNetwork network)) return null;
        bool v6 = network.BaseAddress.AddressFamily == AddressFamily.InterNetworkV6;
        UInt128 first = v6
            ? BinaryPrimitives.ReadUInt128BigEndian(network.BaseAddress.GetAddressBytes())
            : BinaryPrimitives.ReadUInt32BigEndian(network.BaseAddress.GetAddressBytes());
        int host = (v6 ? 128 : 32) - network.PrefixLength;
        // A /0 IPv6 prefix needs its own case because UInt128 shift counts wrap at 128, so One <<
        // 128 would be 1 and the mask 0.
        UInt128 mask = host == 128 ? UInt128.MaxValue : (UInt128.One << host) - 1;
        return new RegistryRange { V6 = v6, Start = first, End = first | mask };
    }

    private static string Value(string line)
    {
        // Without a colon IndexOf gives -1, so the whole line is taken; a trailing # comment is
        // cut, e.g. country:  de # note gives de.
        ReadOnlySpan<char> value = line.AsSpan(line.IndexOf(':') + 1);
        int comment = value.IndexOf('#');
        return (comment < 0 ? value : value[..comment]).Trim().ToString();
    }

    /// <summary>A carrier's name per MCC/MNC tuple, parsed from a text-format carrier
    /// list. The first carrier named for a tuple keeps it; the result is ordered by
    /// tuple.</summary>
    public static List<Carrier> Carriers(TextReader textpb)
    {
        List<Carrier> carriers = [];
        // name holds the current carrier name and tuple the single tuple of the open attribute
        // block. onlyTuples stays true only while no unrecognised non-blank line has followed the
        // block's opening, so an attribute block with any other field records nothing.
        string? name = null, tuple = null;
        bool onlyTuples = false;
        for (string? text; (text = textpb.ReadLine()) is not null;)
        {
            string line = text.Trim();
            if (line.StartsWith("carrier_id {", StringComparison.Ordinal)) name = null;
            else if (line.StartsWith("carrier_name:", StringComparison.Ordinal)) name = Quoted(line);
            else if (line.StartsWith("carrier_attribute {", StringComparison.Ordinal))
            {
                // Inside the block a first mccmnc_tuple is held and a second clears it, so a block
                // listing exactly two tuples records neither.
                tuple = null;
                onlyTuples = true;
            }
            else if (line.StartsWith("mccmnc_tuple:", StringComparison.Ordinal))
                tuple = tuple is null ? Quoted(line) : null;
            else if (line == "}" && tuple is not null)
            {
                // The tuple is recorded only if a name is known and no earlier carrier has claimed
                // it, so the first name wins.
                if (onlyTuples && name is not null && carriers.All(c => c.MccMnc != tuple))
                    carriers.Add(new() { MccMnc = tuple, Name = name });
                tuple = null;
            }
            else if (line.Length > 0 && line != "}") onlyTuples = false;
        }
        // Ordinal comparison puts 31026 before 310260.
        return carriers.OrderBy(c => c.MccMnc, StringComparer.Ordinal).ToList();
    }

    /// <summary>One shared instance per distinct text.</summary>
    private static string Intern(Dictionary<string, string> names, string text)
    {
        // Later equal texts get the first stored instance, so repeated fields across rows share
        // one string.
        if (names.TryGetValue(text, out string? interned)) return interned;
        names[text] = text;
        return text;
    }

    private static string? Quoted(string text)
    {
        // Takes the text between the first and last double quote, e.g. "A B" gives A B, without
        // decoding escapes; fewer than two quotes give null.
        int start = text.IndexOf('"'), end = text.LastIndexOf('"');
        return start < 0 || end <= start ? null : text[(start + 1)..end];
    }

    /// <summary>Pads an abbreviated IPv4 prefix such as <c>200.7/16</c> to four
    /// octets. Anything without a slash, or with a colon, is returned unchanged.</summary>
    internal static string WidenPrefix(string prefix)
    {
        int slash = prefix.IndexOf('/');
        if (slash < 0 || prefix.Contains(':')) return prefix;
        string[] octets = prefix[..slash].Split('.');
        return string.Join('.', octets.Concat(Enumerable.Repeat("0", Math.Max(0, 4 - octets.Length))))
            + prefix[slash..];
    }

    /// <summary>An "IP to ASN" snapshot: a gzipped TSV of start, end, ASN, country
    /// and name. Rows with ASN 0 or unparsable addresses are skipped, and a country
    /// of <c>None</c> becomes empty.</summary>
    public static IEnumerable<AsnRange> IpToAsn(Stream gzip)
    {
        // Repeated country and name strings share one instance.
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        using StreamReader reader = new(new GZipStream(gzip, CompressionMode.Decompress));
        for (string? text; (text = reader.ReadLine()) is not null;)
        {
            string[] fields = text.Split('\t');
            // Rows need at least five tab fields, and extra fields are ignored.
            if (fields.Length < 5 || !uint.TryParse(fields[2], out uint asn) || asn == 0
                || !IPAddress.TryParse(fields[0], out IPAddress? start)
                || !IPAddress.TryParse(fields[1], out IPAddress? end)) continue;
            yield return new()
            {
                Start = start, End = end, Number = asn,
                Country = Intern(names, fields[3] == "None" ? "" : fields[3]), Name = Intern(names, fields[4]),
            };
        }
    }

    /// <summary>LACNIC's RPSL blocks. Prefixes may be abbreviated, as <c>200.7/16</c>;
    /// a block is kept only with a known status and a country.</summary>
    public static IEnumerable<RegistryRange> LacnicBlocks(Stream gzip)
    {
        using StreamReader reader = new(new GZipStream(gzip, CompressionMode.Decompress), Encoding.Latin1);
        // Latin-1 maps every byte to one character, so no input byte fails to decode.
        RegistryRange? block = null;
        // A later range line in a record replaces the block and drops the status and country read
        // so far. Status or country lines before any range line are ignored, and a later status or
        // country overwrites an earlier one.
        for (string? text; (text = reader.ReadLine()) is not null;)
        {
            if (text.Length == 0)
            {
                // A blank line closes the record; it is yielded only with a status other than the
                // default and a non-empty country.
                if (block is { Status: not 0, Country: { Length: > 0 } }) yield return block;
                block = null;
            }
            else if (text.StartsWith("inetnum:", StringComparison.Ordinal)
                || text.StartsWith("inet6num:", StringComparison.Ordinal))
                block = Network(WidenPrefix(Value(text)));
            else if (block is not null && text.StartsWith("status:", StringComparison.Ordinal))
                block.Status = Enum.TryParse(Value(text), true, out BlockStatus status) ? status : default;
            else if (block is not null && text.StartsWith("country:", StringComparison.Ordinal))
                block.Country = Value(text).ToUpperInvariant();
        }
        // Flushes the last record when the file ends without a blank line.
        if (block is { Status: not 0, Country: { Length: > 0 } }) yield return block;
    }

    /// <summary>The blank-line delimited records of one RPSL registry file. A record's
    /// range is its first line that parses as one; only its first netname, country
    /// and status count.</summary>
    private static IEnumerable<RegistryRange> Rpsl(Stream gzip, bool country, Func<string, string, bool> keep)
    {
        using StreamReader reader = new(new GZipStream(gzip, CompressionMode.Decompress), Encoding.Latin1);
        RegistryRange? block = null;
        // The raw status text sits beside the block because the keep filters compare strings.
        string? status = null;
        // Until a record's range is found, each line is tried as one; after that, later range
        // lines are ignored.
        for (string? text; (text = reader.ReadLine()) is not null;)
        {
            if (text.Length == 0)
            {
                // A record needs a netname. A missing status reaches keep as an empty string,
                // which neither status set holds, so such RIPE and AFRINIC records are kept.
                if (block?.Name is not null && keep(status ?? "", block.Name)) yield return block;
                // Each record starts a new object, so a yielded block is not changed afterwards.
                block = null;
                status = null;
            }
            else if (block is null) block = RpslRange(text);
            else if (text.StartsWith("netname:", StringComparison.Ordinal)) block.Name ??= Value(text);
            else if (country && text.StartsWith("country:", StringComparison.Ordinal)) block.Country ??= Value(text).ToUpperInvariant();
            else if (text.StartsWith("status:", StringComparison.Ordinal) && status is null) status = Value(text);
        }
        // Flushes the last record when the file lacks a trailing blank line.
        if (block?.Name is not null && keep(status ?? "", block.Name)) yield return block;
    }
}
