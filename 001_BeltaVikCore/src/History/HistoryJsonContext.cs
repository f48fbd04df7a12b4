namespace BeltaVik.Core.History
{
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
    [JsonSerializable(typeof(List<HistoryEntry>))]
    public partial class HistoryJsonContext : JsonSerializerContext
    {
    }
}
