#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Dereference of a possibly null reference
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types.
#pragma warning disable CS9113 // Parameter is unread.

namespace BeltaVik.Core.Router
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serialization context.
    /// </summary>
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<Mapping>))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    public class MappingJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::BeltaVik.Core.Router.Mapping>? _Mapping;
        private JsonTypeInfo<global::BeltaVik.Core.Router.MapVia>? _MapVia;
        private JsonTypeInfo<global::System.Collections.Generic.List<Mapping>>? _ListMapping;
        private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<string>? _String;

        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
        };

        /// <summary>
        /// The default <see cref="JsonSerializerOptions"/> and <see cref="MappingJsonContext"/> instance, with all contained
        /// <see cref="JsonSerializerOptions"/> options initialized according to the values specified on the
        /// <see cref="JsonSourceGenerationOptionsAttribute"/>.
        /// </summary>
        public static MappingJsonContext Default { get; } = new MappingJsonContext(new JsonSerializerOptions(s_defaultOptions));

        /// <inheritdoc/>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        private const System.Reflection.BindingFlags InstanceMemberBindingFlags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Initializes a new instance of the source generation context using the default run-time options.
        /// </summary>
        public MappingJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the source generation context using the provided run-time options.
        /// </summary>
        /// <param name="options">The runtime options used by the context.</param>
        public MappingJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Gets metadata for the <see cref="global::BeltaVik.Core.Router.Mapping"/> type.
        /// </summary>
        public JsonTypeInfo<global::BeltaVik.Core.Router.Mapping> Mapping
        {
            get => _Mapping ??= (JsonTypeInfo<global::BeltaVik.Core.Router.Mapping>)Options.GetTypeInfo(typeof(global::BeltaVik.Core.Router.Mapping));
        }

        private JsonTypeInfo<global::BeltaVik.Core.Router.Mapping> Create_Mapping(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BeltaVik.Core.Router.Mapping>(options, out JsonTypeInfo<global::BeltaVik.Core.Router.Mapping> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::BeltaVik.Core.Router.Mapping>
                {
                    ObjectCreator = static () => new global::BeltaVik.Core.Router.Mapping(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MappingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MappingSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BeltaVik.Core.Router.Mapping>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] MappingPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info1 = new JsonPropertyInfoValues<global::BeltaVik.Core.Router.MapVia>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Via,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Via = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Via",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Via", InstanceMemberBindingFlags, null, typeof(global::BeltaVik.Core.Router.MapVia), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::BeltaVik.Core.Router.MapVia>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Gateway,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Gateway = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Gateway",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Gateway", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).ExternalPort,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).ExternalPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExternalPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("ExternalPort", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).InternalPort,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).InternalPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InternalPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("InternalPort", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).InternalClient,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).InternalClient = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InternalClient",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("InternalClient", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Control,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Control = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Control",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Control", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Service,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Service = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Service",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Service", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Nonce,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Nonce = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nonce",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Nonce", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            var info9 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.Core.Router.Mapping),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.Core.Router.Mapping)obj).Until,
                Setter = static (obj, value) => ((global::BeltaVik.Core.Router.Mapping)obj).Until = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Until",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.Core.Router.Mapping).GetProperty("Until", InstanceMemberBindingFlags, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info9);

            return properties;
        }

        private static readonly global::System.Text.Json.JsonEncodedText PropName_via = global::System.Text.Json.JsonEncodedText.Encode("via");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_gateway = global::System.Text.Json.JsonEncodedText.Encode("gateway");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_externalPort = global::System.Text.Json.JsonEncodedText.Encode("externalPort");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_internalPort = global::System.Text.Json.JsonEncodedText.Encode("internalPort");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_internalClient = global::System.Text.Json.JsonEncodedText.Encode("internalClient");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_control = global::System.Text.Json.JsonEncodedText.Encode("control");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_service = global::System.Text.Json.JsonEncodedText.Encode("service");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_nonce = global::System.Text.Json.JsonEncodedText.Encode("nonce");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_until = global::System.Text.Json.JsonEncodedText.Encode("until");

        private void MappingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, Mapping? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_via);
            JsonSerializer.Serialize(writer, value.Via, MapVia);
            writer.WriteString(PropName_gateway, value.Gateway);
            writer.WriteNumber(PropName_externalPort, value.ExternalPort);
            writer.WriteNumber(PropName_internalPort, value.InternalPort);
            writer.WriteString(PropName_internalClient, value.InternalClient);
            writer.WriteString(PropName_control, value.Control);
            writer.WriteString(PropName_service, value.Service);
            writer.WriteString(PropName_nonce, value.Nonce);
            writer.WriteString(PropName_until, value.Until);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Gets metadata for the <see cref="global::BeltaVik.Core.Router.MapVia"/> type.
        /// </summary>
        public JsonTypeInfo<global::BeltaVik.Core.Router.MapVia> MapVia
        {
            get => _MapVia ??= (JsonTypeInfo<global::BeltaVik.Core.Router.MapVia>)Options.GetTypeInfo(typeof(global::BeltaVik.Core.Router.MapVia));
        }

        private JsonTypeInfo<global::BeltaVik.Core.Router.MapVia> Create_MapVia(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BeltaVik.Core.Router.MapVia>(options, out JsonTypeInfo<global::BeltaVik.Core.Router.MapVia> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::BeltaVik.Core.Router.MapVia), new JsonStringEnumConverter<global::BeltaVik.Core.Router.MapVia>(), options, validateCanConvert: true);

                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::BeltaVik.Core.Router.MapVia>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets metadata for the <see cref="global::System.Collections.Generic.List{Mapping}"/> type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<Mapping>> ListMapping
        {
            get => _ListMapping ??= (JsonTypeInfo<global::System.Collections.Generic.List<Mapping>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<Mapping>));
        }

        private JsonTypeInfo<global::System.Collections.Generic.List<Mapping>> Create_ListMapping(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<Mapping>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<Mapping>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<Mapping>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<Mapping>(),
                    SerializeHandler = ListMappingSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<Mapping>, global::BeltaVik.Core.Router.Mapping>(options,(JsonCollectionInfoValues<global::System.Collections.Generic.List<Mapping>>)collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListMappingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::BeltaVik.Core.Router.Mapping>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                this.MappingSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Gets metadata for the <see cref="global::System.DateTimeOffset"/> type.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets metadata for the <see cref="int"/> type.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets metadata for the <see cref="string"/> type.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(global::BeltaVik.Core.Router.Mapping))
            {
                return Create_Mapping(options);
            }
            if (type == typeof(global::BeltaVik.Core.Router.MapVia))
            {
                return Create_MapVia(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<Mapping>))
            {
                return Create_ListMapping(options);
            }
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }
    }
}
