/*
 * Compile-time string constants for the version, commit and build time.
 */
namespace BeltaVik.Shared;

public static class BuildInfo
{
    public const string Version = "0.17.0";

    public const string Commit = "5f23306f";

    public const string BuiltAt = "2026-12-10T18:54:48Z";
}
