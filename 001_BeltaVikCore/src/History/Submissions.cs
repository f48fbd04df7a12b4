/*
 * Keeps the list of sent results, each with its deleting token, in submissions.json under the
 * given folder. Each change reads the whole file, edits the list in memory and rewrites it, all
 * under one lock that nested calls on the same thread enter again. A missing, unreadable or
 * malformed file reads as an empty list. Failed writes are dropped, so callers never see storage
 * errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Core.History;

/// <summary>
/// What this device has sent and may delete. Each one remembers the token
/// that deletes it.
/// </summary>
public class Submissions
{
    string folder;
    readonly System.Threading.Lock gate;

    public Submissions(string folder)
    {
        this.folder = folder;
        gate = new();
    }

    string FilePath => Path.Combine(folder, "submissions.json");

    public List<Submission> Read()
    {
        using var _ = gate.EnterScope();
        try
        {
            if (!File.Exists(FilePath)) return [];
            using var stream = File.OpenRead(FilePath);
            // A file holding JSON null deserialises to null, which becomes an empty list here.
            return JsonSerializer.Deserialize<List<Submission>>(stream, SubmissionJsonContext.Default.ListSubmission) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Add(Submission submission)
    {
        using var _ = gate.EnterScope(); // Read and Save enter it again on this thread
        var existing = Read();
        existing.Add(submission);
        Save(existing);
    }

    public void Remove(string id)
    {
        using var _ = gate.EnterScope();
        // Drops every entry with this id, duplicates included; an unknown id rewrites the list
        // unchanged.
        Save(Read().Where(s => s.Id != id).ToList());
    }

    void Save(List<Submission> list)
    {
        using var _ = gate.EnterScope();
        try
        {
            Directory.CreateDirectory(folder);
            // Writing to the .tmp file first leaves the previous submissions.json intact if
            // writing fails partway.
            var tmp = FilePath + ".tmp";
            using (var stream = File.Create(tmp))
            {
                JsonSerializer.Serialize(stream, list, SubmissionJsonContext.Default.ListSubmission);
            }
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No storage — there is nothing to remember.
        }
    }
}

/// <summary>One sent result and the token that deletes it.</summary>
public class Submission
{
    public string Id { get; set; } = null!;
    public string Token { get; set; } = null!;
    public string? KeepUntil { get; set; }
    public DateTimeOffset SentAt { get; set; }
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(List<Submission>))]
public partial class SubmissionJsonContext : JsonSerializerContext;
