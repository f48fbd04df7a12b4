/*
 * Results of a reachability check: the chosen option, listening port, per-family probe results and
 * refusal reasons, retry delay, hairpin result and mapping attempts.
 */
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

public class ReachReport
{
    public ReachChoice? Choice { get; set; }
    public int ListenPort { get; set; }
    public ViewProbe? V4 { get; set; }
    public ViewProbe? V6 { get; set; }
    public string? V4Refusal { get; set; }
    public string? V6Refusal { get; set; }
    public int RetryAfterSeconds { get; set; }
    public bool? Hairpin { get; set; }
    public List<MappingAttempt> Mappings { get; set; } = [];
}
