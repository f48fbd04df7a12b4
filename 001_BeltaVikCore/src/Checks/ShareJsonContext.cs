using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Core.Checks;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    WriteIndented = true,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SharePayload))]
public partial class ShareJsonContext : JsonSerializerContext
{
}
