/*
 * Declares what each operating system must supply so the shared checks can learn about the machine
 * they run on. That covers identity and hardware facts, network readings and a few actions the
 * checks can ask for. The checks then decide whether services can be hosted, using only what an
 * implementation reports.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaVik.Core.Net;

/// <summary>Everything the cross-platform code cannot read about its own machine without asking the OS.</summary>
public interface IPlatform
{
    DeviceKind Device { get; }
    /// <summary>What to call the device in report lines.</summary>
    string Name { get; }
    /// <summary>Put a link where the platform can share it. False when there is nowhere for it to go.</summary>
    bool ShareLink(string url, string title);
    /// <summary>Ask the OS to exit.</summary>
    void Quit();
    /// <summary>Whether the device has a battery; null when the OS will not say.</summary>
    bool? HasBattery { get; }

    string SystemName { get; }
    string Model { get; }
    /// <summary>
    /// A long holds byte counts above 2,147,483,647, the limit of an int, so memory of 4 GiB or
    /// more still fits.
    /// </summary>
    long MemoryBytes { get; }
    /// <summary>
    /// Synchronous, unlike ReadCellular, which must be awaited.
    /// </summary>
    LocalSnapshot ReadNetwork();
    /// <summary>
    /// Awaited and cancellable through ct; a null result carries no cellular report.
    /// </summary>
    Task<CellularReport?> ReadCellular(CancellationToken ct);
    /// <summary>Allows multicast until the returned object is disposed.</summary>
    IDisposable AllowMulticast();
    Stream OpenRegistry();
}
