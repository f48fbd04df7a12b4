/*
 * Holds registry block statuses; Unknown comes first, so it is the default value.
 */
namespace BeltaVik.Core.Knowledge;

/// <summary>RPSL block status.</summary>
public enum BlockStatus
{
    Unknown,
    Allocated,
    Assigned,
    Reallocated,
    Reassigned,
}
