namespace BeltaVik.Core.Net;

public enum DeviceKind { Computer, Phone }
