namespace BeltaVik.Core.Router;

/// <summary>A port mapping this process has installed, kept so it can be removed again.</summary>
public class Mapping
{
    public MapVia Via { get; set; }
    public string? Gateway { get; set; }
    public int ExternalPort { get; set; }
    public int InternalPort { get; set; }

    /// <summary>The local address the router was given.</summary>
    public string? InternalClient { get; set; }

    /// <summary>UPnP keeps the control URL and the service it was found under.</summary>
    public string? Control { get; set; }
    public string? Service { get; set; }

    /// <summary>A PCP mapping belongs to its nonce, and removing it repeats that nonce.</summary>
    public string? Nonce { get; set; }

    /// <summary>When the lease stops holding anyway, so a leftover older than this is already gone.</summary>
    public DateTimeOffset Until { get; set; }
}
