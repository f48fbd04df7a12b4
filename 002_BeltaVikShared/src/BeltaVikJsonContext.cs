using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Shared;

// Build-time AOT JSON contract.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
[JsonSerializable(typeof(ViewInfo))]
[JsonSerializable(typeof(ViewIp))]
[JsonSerializable(typeof(ViewProbeTicket))]
[JsonSerializable(typeof(ProbeForm))]
[JsonSerializable(typeof(ViewProbe))]
[JsonSerializable(typeof(ViewRefusal))]
[JsonSerializable(typeof(ViewShared))]
[JsonSerializable(typeof(ViewKnowledge))]
public partial class BeltaVikJsonContext : JsonSerializerContext
{
}
