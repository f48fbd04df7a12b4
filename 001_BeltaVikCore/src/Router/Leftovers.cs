namespace BeltaVik.Core.Router;

using System.Text.Json;

/// <summary>
/// Mappings that were installed and not yet removed, kept in a file in the given folder so a later run can remove them.
/// </summary>
public class Leftovers(string folder)
{
    private readonly Lock gate = new();

    private string FilePath => Path.Combine(folder, "mappings.json");

    public void Remember(Mapping mapping) { using var _ = gate.EnterScope(); var list = Read(); list.Add(mapping); Write(list); }

    public void Forget(Mapping mapping)
    {
        using var _ = gate.EnterScope();
        var list = Read(); list.RemoveAll(m => m.Via == mapping.Via && m.Gateway == mapping.Gateway && m.ExternalPort == mapping.ExternalPort);
        Write(list);
    }

    /// <summary>Removes every mapping in the list that close did not get to.</summary>
    public async Task<int> Clean(CancellationToken ct)
    {
        List<Mapping> all;
        using (var _ = gate.EnterScope())
            all = Read();
        foreach (var mapping in all.Where(m => m.Until > DateTimeOffset.UtcNow.AddMinutes(-1)))
            await PortMapper.Remove(mapping, ct);
        foreach (var mapping in all) Forget(mapping); // what was remembered meanwhile stays
        return all.Count;
    }

    private List<Mapping> Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            using var stream = File.OpenRead(FilePath);
            return JsonSerializer.Deserialize(stream, MappingJsonContext.Default.ListMapping) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    private void Write(List<Mapping> list)
    {
        try
        {
            Directory.CreateDirectory(folder);
            if (list.Count == 0) { File.Delete(FilePath); return; }
            var temp = FilePath + ".tmp";
            using (var stream = File.Create(temp))
                JsonSerializer.Serialize(stream, list, MappingJsonContext.Default.ListMapping);
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
