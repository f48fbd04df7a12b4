/*
 * Holds the verdicts on whether a use can be hosted; an unset verdict equals Possible.
 */
namespace BeltaVik.Core.Checks;

public enum UseVerdict
{
    Possible,
    Workaround,
    NotPossible,
    /// <summary>A check this one depends on did not conclude.</summary>
    CannotTell,
}
