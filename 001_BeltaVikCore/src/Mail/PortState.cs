namespace BeltaVik.Core.Mail;

/// <summary>What a TCP connection to a port told us, which is three different things under one verb.</summary>
public enum PortState
{
    /// <summary>A banner came back. Mail can be delivered on this port outbound.</summary>
    Open,
    /// <summary>Refused or timed out at a normal pace. Speaks for the path, not for us.</summary>
    Blocked,
    /// <summary>Did not answer in time and could not be reached sooner. Not a fact about this port.</summary>
    Unknown,
}
