/*
 * Holds the states a check can report; an unset Outcome equals Waiting, the first member.
 */
namespace BeltaVik.Core.Checks;

public enum Outcome
{
    Waiting,
    Running,
    Good,
    Caution,
    Bad,
    Unknown,
    Info,
}
