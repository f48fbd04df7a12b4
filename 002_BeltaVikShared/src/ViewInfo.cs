/*
 * Build details as plain strings, which BuildInfo's constants can fill.
 */
namespace BeltaVik.Shared;

public class ViewInfo
{
    public string Version { get; set; } = string.Empty;

    public string Commit { get; set; } = string.Empty;

    public string BuiltAt { get; set; } = string.Empty;
}
