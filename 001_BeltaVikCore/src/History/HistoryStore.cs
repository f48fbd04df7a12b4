using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BeltaVik.Core.History;
/// <summary>
/// The connection record, kept on this device.
///
/// Every completed check writes one entry to <c>history.json</c> in the
/// given folder.
/// </summary>
/// <remarks>
/// <para>
/// Existence of the folder or the file is not assumed anywhere. A missing
/// folder is created; an unreadable file is treated as empty, because a stale
/// connection record is worth less than the check that just ran.
/// </para>
/// </remarks>
public class HistoryStore
{
    string folder;
    const int Keep = 500;
    readonly System.Threading.Lock gate;

    public HistoryStore(string folder)
    {
        this.folder = folder;
        gate = new();
    }

    string FilePath => Path.Combine(folder, "history.json");

    public List<HistoryEntry> Read()
    {
        using var _ = gate.EnterScope();
        try
        {
            if (!File.Exists(FilePath)) return [];
            using var stream = File.OpenRead(FilePath);
            return JsonSerializer.Deserialize<List<HistoryEntry>>(stream, HistoryJsonContext.Default.ListHistoryEntry) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Append one entry, bound the file, and return the summary those checks feed.</summary>
    public HistorySummary Append(HistoryEntry entry)
    {
        using var _ = gate.EnterScope(); // Read enters it again on this thread
        var existing = Read();
        existing.Add(entry);
        if (existing.Count > Keep) existing = existing[(existing.Count - Keep)..];

        try
        {
            Directory.CreateDirectory(folder);
            var tmp = FilePath + ".tmp";
            using (var stream = File.Create(tmp))
            {
                JsonSerializer.Serialize(stream, existing, HistoryJsonContext.Default.ListHistoryEntry);
            }
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No storage, or read-only — the check still ran. The history
            // is a courtesy, not load-bearing.
        }

        return Summarise(existing, entry.Network);
    }

    /// <summary>
    /// The port ranges this device has seen for its current address. (0, 0)
    /// when there is no prior matching entry.
    /// </summary>
    public (int low, int high) PortRange(string? publicV4)
    {
        var matches = Read()
            .Where(e => publicV4 != null && e.PublicV4 == publicV4 && e.PortLow > 0 && e.PortHigh >= e.PortLow)
            .ToList();
        if (matches.Count == 0) return (0, 0);
        return (matches.Min(e => e.PortLow), matches.Max(e => e.PortHigh));
    }

    /// <summary>Delete every record.</summary>
    public void Clear()
    {
        using var _ = gate.EnterScope();
        try { File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reduce a series to the numbers the summary shows, counted per
    /// connection.
    /// </summary>
    public static HistorySummary Summarise(IEnumerable<HistoryEntry> entries, string network)
    {
        var mine = entries.Where(e => e.Network == network).OrderBy(e => e.At).ToList();
        var reached = mine.Where(e => e.PublicV4 != null).ToList();
        int changes = reached.Zip(reached.Skip(1)).Count(p => p.First.PublicV4 != p.Second.PublicV4);
        return new HistorySummary
        {
            Checks = mine.Count,
            Since = mine.FirstOrDefault()?.At ?? DateTimeOffset.UtcNow,
            AddressesSeen = reached.Select(e => e.PublicV4).Distinct().Count(),
            Changes = changes,
        };
    }
}
