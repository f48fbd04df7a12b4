namespace BeltaVik.Core.Checks;

public enum ReachChoice
{
    OpenPorts,
    AsIs,
    Skip,
}
