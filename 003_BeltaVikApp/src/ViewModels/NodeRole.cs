namespace BeltaVik.App.ViewModels;

/// <summary>The part a node plays on the path from this device to the internet.</summary>
public enum NodeRole
{
    Device,
    Router,
    Provider,
    Internet,
    /// <summary>Another router or a shared gateway found between the router and the provider.</summary>
    Extra,
}
