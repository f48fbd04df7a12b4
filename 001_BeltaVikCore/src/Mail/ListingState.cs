namespace BeltaVik.Core.Mail;

/// <summary>What it means for a sending machine to be on a DNSBL.</summary>
public enum ListingState
{
    /// <summary>Not on the list. What the owner wants, and what mail needs.</summary>
    Clean,
    /// <summary>On the list. Mail sent from this address is heavily penalised.</summary>
    Listed,
    /// <summary>The list's server refused to answer for this type of client, so nothing is known.</summary>
    CannotTell,
}
