/*
 * Fixed build identity strings: version, commit and UTC build timestamp.
 */
namespace BeltaVik.Shared;

public static class BuildInfo
{
    public const string Version = "0.14.1";
    public const string Commit = "50eaf7d0";
    public const string BuiltAt = "2026-10-17T00:12:46Z";
}
