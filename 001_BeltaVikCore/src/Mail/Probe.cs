namespace BeltaVik.Core.Mail;

/// <summary>What the mail checks found for this network.</summary>
public class MailReport
{
    public string? Banner { get; set; }
    public string? ReverseName { get; set; }
    public bool ReverseLooksDynamic { get; set; }
    public bool ReverseConfirmed { get; set; }
    public PortState Port25 { get; set; } = PortState.Unknown;
    public List<string> Tried { get; set; } = new List<string>();
    public List<Listing> Listings { get; set; } = new List<Listing>();
}

public class Listing
{
    public string? List { get; set; }
    /// <summary>Which zone answered.</summary>
    public string? Zone { get; set; }
    public ListingState State { get; set; }
    public string? Code { get; set; }
    /// <summary>The zone named this address residential or dynamic.</summary>
    public bool Residential { get; set; }
    public bool Wide { get; set; }
}
