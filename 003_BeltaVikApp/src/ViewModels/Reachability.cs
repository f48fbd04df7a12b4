namespace BeltaVik.App.ViewModels;

/// <summary>What the status line says of the connection; Unknown while it is still being checked.</summary>
public enum Reachability
{
    Unknown,
    Online,
    Offline,
    Captive,
}
