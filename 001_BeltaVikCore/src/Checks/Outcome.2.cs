namespace BeltaVik.Core.Checks;

/// <summary>How a check came out.</summary>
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
