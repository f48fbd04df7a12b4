/*
 * Plain data classes: a shared record's id, token and keep-until text; build info carrying the
 * same three strings as BuildInfo; an IP address with family and block details; and a knowledge
 * snapshot listing its files and the sources behind them.
 */
namespace BeltaVik.Shared;

public class ViewShared
{
    public string Id { get; set; }

    public string Token { get; set; }

    /// <summary>
    /// KeepUntil is held as text, unlike the DateTimeOffset timestamps used by the knowledge
    /// classes.
    /// </summary>
    public string KeepUntil { get; set; }
}

public class ViewInfo
{
    public string Version { get; set; }

    public string Commit { get; set; }

    public string BuiltAt { get; set; }
}

public class ViewIp
{
    public string Address { get; set; }

    public string Family { get; set; }

    public string Block { get; set; }

    public string BlockCountry { get; set; }
}

public class ViewKnowledge
{
    public int Format { get; set; }

    public DateTimeOffset BuiltAt { get; set; }

    public List<ViewKnowledgeFile> Files { get; set; } = [];

    public List<ViewKnowledgeSource> Sources { get; set; } = [];
}

public class ViewKnowledgeFile
{
    public string Name { get; set; }

    public string Sha256 { get; set; }

    public long Bytes { get; set; }
}

public class ViewKnowledgeSource
{
    public string Name { get; set; }

    public string Url { get; set; }

    public DateTimeOffset LastModified { get; set; }

    public DateTimeOffset CheckedAt { get; set; }

    public string Sha256 { get; set; }

    public string Licence { get; set; }
}
