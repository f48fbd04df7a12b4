/*
 * Describes a data set: a format number, a build time, the files with their SHA-256 and size, and
 * the sources with URL, last-modified and checked times, hash and licence.
 */
namespace BeltaVik.Shared;

public class ViewKnowledge
{
    public int Format { get; set; }

    public DateTimeOffset BuiltAt { get; set; }

    public List<ViewKnowledgeFile> Files { get; set; } = [];

    public List<ViewKnowledgeSource> Sources { get; set; } = [];
}

public class ViewKnowledgeFile
{
    public string Name { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Holds a long, which ToWholeMegabytes turns into whole mebibytes.
    /// </summary>
    public long Bytes { get; set; }
}

public class ViewKnowledgeSource
{
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public DateTimeOffset LastModified { get; set; }

    public DateTimeOffset CheckedAt { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public string Licence { get; set; } = string.Empty;
}
