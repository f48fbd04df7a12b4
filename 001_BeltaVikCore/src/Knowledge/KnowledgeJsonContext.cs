using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Core.Knowledge;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ProviderProfile))]
[JsonSerializable(typeof(List<Carrier>))]
[JsonSerializable(typeof(List<ObservedNetwork>))]
public partial class KnowledgeJsonContext : JsonSerializerContext;
