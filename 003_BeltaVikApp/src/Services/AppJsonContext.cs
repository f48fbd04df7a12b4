/*
 * Supplies System.Text.Json metadata for six types: bool, string, Language, StoredSettings,
 * Dictionary<string, string> and List<Language>. A caller reads a typed property such as
 * StoredSettings. On first use, that property asks Options for the metadata, and the options route
 * the request to the explicit IJsonTypeInfoResolver.GetTypeInfo. That method picks the matching
 * Create_ method, and the typed property caches the result in its backing field. Each Create_
 * method first lets a converter registered in the options take over the whole type; otherwise it
 * builds value, object, list or dictionary metadata with property accessors and a direct writer.
 * The direct writers emit fixed camelCase names in a fixed order, and the list writer reuses the
 * Language writer for each element.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using BeltaVik.App.Services;

#nullable enable annotations

namespace BeltaVik.App.Services
{
    /// <summary>
    /// Web defaults mean camelCase property names, case-insensitive name matching on read and
    /// numbers accepted from JSON strings; WriteIndented spreads output over several lines. Callers
    /// serialize the three JsonSerializable roots directly, while bool and string are reached as
    /// member types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.Web, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(List<global::BeltaVik.App.Services.Language>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BeltaVik.App.Services.StoredSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    public class AppJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Per-instance caches for the typed properties below. Each stays null until its property
        /// is first read, so a context built with other options fills its own set.
        /// </summary>
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<global::BeltaVik.App.Services.Language>? _Language;
        private JsonTypeInfo<global::BeltaVik.App.Services.StoredSettings>? _StoredSettings;
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>? _DictionaryStringString;
        private JsonTypeInfo<List<global::BeltaVik.App.Services.Language>>? _ListLanguage;
        private JsonTypeInfo<string>? _String;
        
        public JsonTypeInfo<bool> Boolean
        {
            // Options.GetTypeInfo resolves through this context's explicit resolver, which calls
            // Create_Boolean; the cast holds because that method returns JsonTypeInfo<bool>.
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }
        
        /// <summary>
        /// A converter for bool registered in the options replaces the built-in one; otherwise the
        /// stock BooleanConverter reads and writes true and false.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
            // Records this context as the source of the metadata, on both the custom-converter
            // path and the built-in path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
        
        /// <summary>
        /// Template settings that match the class attribute, used by Default and
        /// GeneratedSerializerOptions. Default binds a copy rather than this instance, so attaching
        /// a resolver to the context's options leaves the template unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions s_defaultOptions = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        };

        /// <summary>
        /// The default <see cref="global::System.Text.Json.Serialization.JsonSerializerContext" /> associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions" /> instance.
        /// </summary>
        public static AppJsonContext Default { get; } = new AppJsonContext(new JsonSerializerOptions(s_defaultOptions));
        
        /// <summary>
        /// Exposes the settings the metadata is built for: Web defaults with indentation, the same
        /// instance as the template.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Passes no options, leaving the base class to provide Options.
        /// </summary>
        public AppJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Binds the given options to this context as their resolver; Default uses this constructor
        /// with a fresh copy of s_defaultOptions.
        /// </summary>
        public AppJsonContext(JsonSerializerOptions options) : base(options)
        {
        }
        
        /// <summary>
        /// Returns true with value metadata wrapping the converter when the options hold a
        /// converter for the type. The type is then handled as an opaque value, so the property
        /// metadata and direct writer built below are not used for it. Returns false with a null
        /// out value otherwise.
        /// </summary>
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
            // Converters are tried in list order, so when two accept the same type the earlier one
            // wins; null entries fail the == true test and are skipped.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just checked, so the expansion skips repeating it.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Turns a registered converter into one that handles the type itself. When
        /// validateCanConvert is true, a converter that rejects the type causes an
        /// InvalidOperationException.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert)
            {
                if (!converter.CanConvert(type))
                {
                    throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
                }
            }
            
            // A factory is asked for a concrete converter for the type. A null result or another
            // factory is rejected with InvalidOperationException, because the metadata needs a
            // converter that reads and writes the type directly.
            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }
            
            return converter;
        }
        
        /// <summary>
        /// TryGetTypeInfo reports a type this context cannot describe by returning false, so this
        /// override gives null instead of throwing as Options.GetTypeInfo would.
        /// </summary>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? ti);
            return ti;
        }
        
        /// <summary>
        /// Matches on exact type identity, so a subclass of Language or a type derived from
        /// List&lt;Language&gt; falls through to null, as does every type outside the six listed.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(global::BeltaVik.App.Services.Language))
            {
                return Create_Language(options);
            }
            if (type == typeof(global::BeltaVik.App.Services.StoredSettings))
            {
                return Create_StoredSettings(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
            {
                return Create_DictionaryStringString(options);
            }
            if (type == typeof(List<global::BeltaVik.App.Services.Language>))
            {
                return Create_ListLanguage(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }
        
        /// <summary>
        /// Property names encoded once for the direct writers. They are the camelCase forms the Web
        /// naming policy gives the CLR properties, for example Code becomes code.
        /// </summary>
        private static readonly JsonEncodedText PropName_code = JsonEncodedText.Encode("code");
        
        private static readonly JsonEncodedText PropName_name = JsonEncodedText.Encode("name");
        
        private static readonly JsonEncodedText PropName_english = JsonEncodedText.Encode("english");
        
        private static readonly JsonEncodedText PropName_rtl = JsonEncodedText.Encode("rtl");
        
        private static readonly JsonEncodedText PropName_status = JsonEncodedText.Encode("status");
        
        private static readonly JsonEncodedText PropName_isDraft = JsonEncodedText.Encode("isDraft");
        
        public JsonTypeInfo<global::BeltaVik.App.Services.Language> Language
        {
            // The first read resolves Language metadata through Create_Language; later reads
            // return the cached instance.
            get => _Language ??= (JsonTypeInfo<global::BeltaVik.App.Services.Language>)Options.GetTypeInfo(typeof(global::BeltaVik.App.Services.Language));
        }
        
        /// <summary>
        /// A custom converter for Language wins outright. Otherwise Language is described as an
        /// object built through its parameterless constructor, with its properties then set one by
        /// one from the JSON.
        /// </summary>
        private JsonTypeInfo<global::BeltaVik.App.Services.Language> Create_Language(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BeltaVik.App.Services.Language>(options, out JsonTypeInfo<global::BeltaVik.App.Services.Language> jsonTypeInfo))
            {
                // PropertyMetadataInitializer defers LanguagePropInit until the metadata needs its
                // property list. SerializeHandler supplies the direct writer used as a fast path
                // when writing.
                JsonObjectInfoValues<global::BeltaVik.App.Services.Language> objectInfo = new()
                {
                    ObjectCreator = static () => new global::BeltaVik.App.Services.Language(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LanguagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = LanguageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BeltaVik.App.Services.Language>(options, objectInfo);
                // Null leaves number handling to the options rather than fixing it for this type.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes Language's six public members. Each has a CLR PropertyName and no
        /// JsonPropertyName, so the options' naming policy derives the JSON name.
        /// </summary>
        private static JsonPropertyInfo[] LanguagePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];
            
            // The setter assigns with the null-forgiving operator, which adds no runtime check, so
            // a JSON null for code is stored as a null Code.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).Code,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.Language)obj).Code = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("Code", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            
            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).Name,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.Language)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            
            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).English,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.Language)obj).English = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "English",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("English", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            
            // Rtl is a bool; the null-forgiving operator on its setter has no effect on a value
            // type.
            JsonPropertyInfoValues<bool> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).Rtl,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.Language)obj).Rtl = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Rtl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("Rtl", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);
            
            JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).Status,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.Language)obj).Status = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("Status", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            
            // IsDraft has no setter here, so it is written on output, but any isDraft value in
            // incoming JSON is not applied to the object.
            JsonPropertyInfoValues<bool> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.Language),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.Language)obj).IsDraft,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsDraft",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.Language).GetProperty("IsDraft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            
            return properties;
        }
        /// <summary>
        /// Writes one Language straight to the writer without consulting the property metadata. For
        /// example, Code "fr", English "French", Rtl false and IsDraft false give
        /// {"code":"fr","name":…,"english":"French","rtl":false,"status":…,"isDraft":false}. A null
        /// string member is written as JSON null rather than left out.
        /// </summary>
        private void LanguageSerializeHandler(Utf8JsonWriter writer, global::BeltaVik.App.Services.Language? value)
        {
            // A null Language produces the JSON literal null and no object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_code, value.Code);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_english, value.English);
            writer.WriteBoolean(PropName_rtl, value.Rtl);
            writer.WriteString(PropName_status, value.Status);
            writer.WriteBoolean(PropName_isDraft, value.IsDraft);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Encoded names for StoredSettings' two members, in the same camelCase form the naming
        /// policy produces.
        /// </summary>
        private static readonly JsonEncodedText PropName_language = JsonEncodedText.Encode("language");
        
        private static readonly JsonEncodedText PropName_storySeen = JsonEncodedText.Encode("storySeen");
        
        public JsonTypeInfo<global::BeltaVik.App.Services.StoredSettings> StoredSettings
        {
            // The first read builds StoredSettings metadata through Create_StoredSettings and
            // caches it for this context.
            get => _StoredSettings ??= (JsonTypeInfo<global::BeltaVik.App.Services.StoredSettings>)Options.GetTypeInfo(typeof(global::BeltaVik.App.Services.StoredSettings));
        }
        
        /// <summary>
        /// Follows the same pattern as Create_Language: a registered converter for StoredSettings
        /// wins; otherwise the object is created empty and then filled from its two properties.
        /// </summary>
        private JsonTypeInfo<global::BeltaVik.App.Services.StoredSettings> Create_StoredSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BeltaVik.App.Services.StoredSettings>(options, out JsonTypeInfo<global::BeltaVik.App.Services.StoredSettings> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BeltaVik.App.Services.StoredSettings> objectInfo = new()
                {
                    ObjectCreator = static () => new global::BeltaVik.App.Services.StoredSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => StoredSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.StoredSettings).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = StoredSettingsSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BeltaVik.App.Services.StoredSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes Language as a nullable string and StorySeen as a bool; both have getters and
        /// setters, so both round-trip.
        /// </summary>
        private static JsonPropertyInfo[] StoredSettingsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            
            // Language is declared string?, so a JSON null is a legal value and is stored as null.
            JsonPropertyInfoValues<string?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.StoredSettings),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.StoredSettings)obj).Language,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.StoredSettings)obj).Language = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Language",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.StoredSettings).GetProperty("Language", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);
            
            JsonPropertyInfoValues<bool> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BeltaVik.App.Services.StoredSettings),
                Converter = null,
                Getter = static obj => ((global::BeltaVik.App.Services.StoredSettings)obj).StorySeen,
                Setter = static (obj, value) => ((global::BeltaVik.App.Services.StoredSettings)obj).StorySeen = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StorySeen",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BeltaVik.App.Services.StoredSettings).GetProperty("StorySeen", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            
            return properties;
        }
        /// <summary>
        /// For example, Language null and StorySeen true give {"language":null,"storySeen":true}; a
        /// null language is written out rather than omitted.
        /// </summary>
        private void StoredSettingsSerializeHandler(Utf8JsonWriter writer, global::BeltaVik.App.Services.StoredSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_language, value.Language);
            writer.WriteBoolean(PropName_storySeen, value.StorySeen);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            // Resolves metadata for string-to-string maps on first read and caches it.
            get => _DictionaryStringString ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        }
        
        /// <summary>
        /// Unless a converter for Dictionary&lt;string, string&gt; is registered, the map is
        /// described as a dictionary that starts empty and has entries added as keys are read.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>,string,string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes keys exactly as stored, with no naming policy applied, in the dictionary's
        /// enumeration order; an empty dictionary gives {}. For example, a map with key "title" and
        /// value "Hello" gives {"title":"Hello"}.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            foreach (KeyValuePair<string, string> entry in value)
            {
                // A null value for a key is written as JSON null.
                writer.WriteString(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }
        public JsonTypeInfo<List<global::BeltaVik.App.Services.Language>> ListLanguage
        {
            // Resolves the metadata for a list of languages, the form a language catalogue takes,
            // and caches it.
            get => _ListLanguage ??= (JsonTypeInfo<List<global::BeltaVik.App.Services.Language>>)Options.GetTypeInfo(typeof(List<global::BeltaVik.App.Services.Language>));
        }
        
        /// <summary>
        /// Unless a converter for List&lt;Language&gt; is registered, the list is described as a
        /// collection that starts empty, with each element read through Language's metadata.
        /// </summary>
        private JsonTypeInfo<List<global::BeltaVik.App.Services.Language>> Create_ListLanguage(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::BeltaVik.App.Services.Language>>(options, out JsonTypeInfo<List<global::BeltaVik.App.Services.Language>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::BeltaVik.App.Services.Language>> collectionInfo = new()
                {
                    ObjectCreator = static () => new List<global::BeltaVik.App.Services.Language>(),
                    SerializeHandler = ListLanguageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::BeltaVik.App.Services.Language>, global::BeltaVik.App.Services.Language>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes the array by calling LanguageSerializeHandler for each element in index order. A
        /// null element becomes null inside the array, an empty list gives [], and a null list
        /// gives null.
        /// </summary>
        private void ListLanguageSerializeHandler(Utf8JsonWriter writer, List<global::BeltaVik.App.Services.Language>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                LanguageSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }        
        
        public JsonTypeInfo<string> String
        {
            // Resolves string metadata on first read; it also backs the string members of Language
            // and StoredSettings.
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }
        
        /// <summary>
        /// A converter for string registered in the options replaces the stock StringConverter.
        /// </summary>
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }        
    }
}

namespace BeltaVik.App.Services
{
    /// <summary>
    /// The persisted settings shape. A new instance has Language null and StorySeen false, and this
    /// context maps it to an object with language and storySeen properties.
    /// </summary>
    public class StoredSettings
    {
        /// <summary>
        /// May be null; the direct writer then emits "language":null.
        /// </summary>
        public string? Language { get; set; }
        public bool StorySeen { get; set; }
    }
}
