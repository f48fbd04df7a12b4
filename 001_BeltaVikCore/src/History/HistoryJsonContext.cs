using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Core.History;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(List<HistoryEntry>))]
public partial class HistoryJsonContext : JsonSerializerContext
{
}
