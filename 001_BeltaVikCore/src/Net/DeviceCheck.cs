/*
 * Builds a snapshot of the device from the platform and the process, then adds the free space on
 * the drive that holds the given folder.
 */
namespace BeltaVik.Core.Net;

public class DeviceReport
{
    public DeviceKind Kind { get; set; }
    public string? System { get; set; }
    public string? Model { get; set; }
    public int Cores { get; set; }
    public long MemoryMb { get; set; }
    public long FreeDiskGb { get; set; }
    public bool? OnBattery { get; set; }
}

public static class DeviceCheck
{
    public static DeviceReport Read(IPlatform platform, string folder)
    {
        var report = new DeviceReport
        {
            Kind = platform.Device, System = platform.SystemName, Model = platform.Model,
            Cores = Environment.ProcessorCount, MemoryMb = platform.MemoryBytes / (1024 * 1024),
            OnBattery = platform.HasBattery,
        };
        try
        {
            // On Windows DriveInfo is given the drive root, and elsewhere the folder's full path;
            // any of the caught failures leaves FreeDiskGb at 0.
            var root = OperatingSystem.IsWindows() ? Path.GetPathRoot(Path.GetFullPath(folder))! : Path.GetFullPath(folder);
            // Integer division truncates, so 1.9 GiB free is reported as 1.
            report.FreeDiskGb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024 * 1024);
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
        return report;
    }
}
