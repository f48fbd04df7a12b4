/*
 * Builds the shareable summary from a finished run and serializes it with the source-generated
 * ShareJsonContext. From copies the findings in CheckId order and stamps the run's start time. The
 * caller passes the result of ToJson to ServerProbe.Share.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BeltaVik.Shared;

namespace BeltaVik.Core.Checks;

/// <summary>
///     <para>
///         The user's own summary of their own run, offered to our server with an explicit choice.
///     </para>
///     <para>
///         Conclusions rather than raw material: the application assembles this from the findings it already
///         holds — never collected a second time for the purpose.
///     </para>
/// </summary>
public class SharePayload
{
    /// <summary>
    /// App, Platform and Language are set by From; the null! defaults are not checked anywhere.
    /// </summary>
    public string App { get; set; } = null!;

    public string Platform { get; set; } = null!;

    public string Language { get; set; } = null!;

    /// <summary>The findings of the finished run, in the <see cref="CheckId" /> order.</summary>
    public List<Finding> Findings { get; set; } = [];

    public DateTimeOffset CheckedAt { get; set; }

    /// <summary>
    /// OrderBy builds a new sorted list, so the run's own Findings list keeps its order.
    /// </summary>
    public static SharePayload From(RunReport run, string app, string platform, string language) => new()
    {
        App = app, Platform = platform, Language = language, CheckedAt = run.StartedAt,
        Findings = [..run.Findings.OrderBy(f => f.Id)],
    };

    /// <summary>The payload as JSON, ready to be shared.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, ShareJsonContext.Default.SharePayload);
}
