namespace BeltaVik.Shared {
    // Build-time AOT JSON contract.
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(System.Text.Json.JsonSerializerDefaults.Web, UseStringEnumConverter=true)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewInfo))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewIp))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewProbeTicket))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ProbeForm))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewProbe))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewRefusal))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewShared))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ViewKnowledge))]
    public partial class BeltaVikJsonContext : System.Text.Json.Serialization.JsonSerializerContext {
    }
}
