namespace BeltaVik.Core.Router;

public enum Answer
{
    Silent,
    Answered,
    Refused,
}
