using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

// What a shared report carries. A deliberately separate shape from run.json:
// the share request is diagnostic-only, and that is visible in the body
// rather than left to the server to assume from whichever keys are present.
public class SharePayload
{
    public string App { get; set; }

    // Which OS produced this, if any.
    public string? Platform { get; set; }

    public string Language { get; set; }

    public DateTimeOffset CheckedAt { get; set; }

    public List<Finding> Findings { get; set; } = new();

    public static SharePayload From(RunReport run, string app, string platform, string language) => new()
    {
        App = app,
        Platform = platform,
        Language = language,
        CheckedAt = run.StartedAt,

        // Ordered by check rather than by when each finished, so two sharers
        // with the same findings produce the same strings.
        Findings = run.Findings.OrderBy(f => f.Id).ToList(),
    };

    public string ToJson() => JsonSerializer.Serialize(this, ShareJsonContext.Default.SharePayload);
}
