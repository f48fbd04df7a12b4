/*
 * Holds path types for labelling results; Unknown is first and so the default.
 */
namespace BeltaVik.Core.Net;

/// <summary>What the path is, for reading the results. Decides nothing by itself.</summary>
public enum LinkKind
{
    Unknown,
    Wifi,
    Cable,
    Mobile,
}
