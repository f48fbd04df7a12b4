using System.IO.Compression;
using System.Text;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// Who a number is, and who it goes through: the table behind the «possible cause» section.
/// <para>
/// For each network number it holds the organisation's name and the numbers seen upstream
/// of it.
/// </para>
/// </summary>
public sealed class NetworkTable
{
    private const uint Magic = 0x324B_574D; // MWK2
    public DateTimeOffset BuiltAt { get; private set; }

    private readonly Dictionary<uint, NetworkInfo> networks = new();

    public int Count => networks.Count;

    public NetworkInfo? Find(uint number) => networks.GetValueOrDefault(number);

    public static NetworkTable Read(Stream compressed)
    {
        using var brotli = new BrotliStream(compressed, CompressionMode.Decompress);
        using var reader = new BinaryReader(brotli, Encoding.UTF8);

        if (reader.ReadUInt32() != Magic)
            throw new InvalidDataException("not a “beltavik?” network table");

        var table = new NetworkTable { BuiltAt = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64()) };
        var count = reader.Read7BitEncodedInt();
        var number = 0u;
        for (var i = 0; i < count; i++)
        {
            number += (uint)reader.Read7BitEncodedInt64();
            var network = new NetworkInfo
            {
                Number = number,
                Organisation = reader.ReadString()
            };
            var upstreams = reader.Read7BitEncodedInt();
            for (var u = 0; u < upstreams; u++)
                network.Upstreams.Add((uint)reader.Read7BitEncodedInt64());

            if (network.Organisation.Length == 0) network.Organisation = null;
            table.networks[network.Number] = network;
        }

        return table;
    }

    /// <summary>Sorted by number, so the deltas the format uses are non-negative.</summary>
    public static void Write(Stream output, DateTimeOffset builtAt, IEnumerable<NetworkInfo> networks)
    {
        var ordered = networks.Where(n => n.Number != 0).OrderBy(n => n.Number).ToList();

        using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
        using var writer = new BinaryWriter(brotli, Encoding.UTF8);

        writer.Write(Magic);
        writer.Write(builtAt.ToUnixTimeSeconds());
        writer.Write7BitEncodedInt(ordered.Count);

        var previous = 0u;
        foreach (var network in ordered)
        {
            writer.Write7BitEncodedInt64(network.Number - previous);
            writer.Write(network.Organisation ?? "");
            writer.Write7BitEncodedInt(network.Upstreams.Count);
            foreach (var upstream in network.Upstreams)
                writer.Write7BitEncodedInt64(upstream);
            previous = network.Number;
        }
    }
}

/// <summary>
/// What one announcing number is, and which numbers it is reached through.
/// </summary>
public class NetworkInfo
{
    public uint Number { get; set; }
    /// <summary>The organisation's name; <see langword="null" /> when none.</summary>
    public string? Organisation { get; set; }
    /// <summary>
    /// Distinct numbers seen immediately upstream of this one. Empty when no upstream is
    /// known.
    /// </summary>
    public List<uint> Upstreams { get; set; } = [];
}
