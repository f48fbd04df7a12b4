namespace BeltaVik.Core.Net;

/// <summary>Everything about the device that the OS knows and a page cannot.</summary>
public interface IPlatform
{
    DeviceKind Device { get; }
    string Name { get; }
    bool ShareLink(string url, string title);
    /// <summary>Leave the application.</summary>
    void Quit();
    /// <summary>Does this device run on a battery? Null where it cannot be known.</summary>
    bool? HasBattery { get; }
    string SystemName { get; }
    string Model { get; }
    /// <summary>Installed memory in bytes, or 0 where it cannot be known.</summary>
    long MemoryBytes { get; }
    /// <summary>What the device's network stack reports, read now.</summary>
    LocalSnapshot ReadNetwork();
    /// <summary>What the OS reports about the mobile connection. Returns null where the
    /// OS does not report it at all.</summary>
    Task<CellularReport?> ReadCellular(CancellationToken ct);
    IDisposable AllowMulticast();
    Stream OpenRegistry();
}
