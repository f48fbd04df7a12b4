using BeltaVik.Shared;

namespace BeltaVik.App.Services;

/// <summary>This program's version, as System.Version reads it.</summary>
public static class AppVersion
{
    public const string Number = BuildInfo.Version;
}
