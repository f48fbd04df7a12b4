/*
 * Holds a measurement site's place, operator and host names, and derives an HTTPS base address
 * from each host.
 */
namespace BeltaVik.Shared;

public class MeasuringSite
{
    public string? Place { get; set; }
    public string? Host { get; set; }
    public string? HostV4 { get; set; }
    public string? HostV6 { get; set; }
    public string? Operator { get; set; }

    /// <summary>
    /// Never null despite the nullable type; a null Host interpolates as nothing, leaving only the
    /// scheme.
    /// </summary>
    public string? Base => $"https://{Host}";
    public string? BaseV4 => $"https://{HostV4}";
    public string? BaseV6 => $"https://{HostV6}";
}
