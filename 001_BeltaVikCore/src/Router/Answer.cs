/*
 * Holds the ways a router can respond; default(Answer) is Silent, the first member.
 */
namespace BeltaVik.Core.Router;

/// <summary>What the router did about being asked, which is three different things.</summary>
public enum Answer
{
    Silent,
    Answered,
    /// <summary>Sent an explicit denial.</summary>
    Refused,
}
