using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ObvoLia.NetBoost.Boost;

/// <summary>JSON serialization context for the boost helper. Handles the snake_case session schema
/// and the pipe messages.</summary>
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(PipeMessage))]
[JsonSerializable(typeof(SessionRecord))]
[JsonSerializable(typeof(global::System.Collections.Generic.List<LiveBuckets.Bucket>))]
public sealed partial class BoostJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>Fast-path serializer for SessionRecord; null fields are omitted.</summary>
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void SessionRecordSerializeHandler(Utf8JsonWriter writer, global::ObvoLia.NetBoost.Boost.SessionRecord? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        string? __id_278 = value.Id;
        if (__id_278 != null)
        {
            writer.WriteString(PropName_id, __id_278);
        }

        string? __pool_279 = value.Pool;
        if (__pool_279 != null)
        {
            writer.WriteString(PropName_pool, __pool_279);
        }

        string? __game_280 = value.Game;
        if (__game_280 != null)
        {
            writer.WriteString(PropName_game, __game_280);
        }

        string? __list_281 = value.List;
        if (__list_281 != null)
        {
            writer.WriteString(PropName_list, __list_281);
        }

        string? __verdict_282 = value.Verdict;
        if (__verdict_282 != null)
        {
            writer.WriteString(PropName_verdict, __verdict_282);
        }

        writer.WriteNumber(PropName_started_at, value.StartedAt);
        writer.WriteNumber(PropName_ended_at, value.EndedAt);
        double? __directMs_283 = value.DirectMs;
        if (__directMs_283.HasValue)
        {
            writer.WritePropertyName(PropName_direct_ms);
            JsonSerializer.Serialize(writer, __directMs_283, NullableDouble);
        }

        double? __boostedMs_284 = value.BoostedMs;
        if (__boostedMs_284.HasValue)
        {
            writer.WritePropertyName(PropName_boosted_ms);
            JsonSerializer.Serialize(writer, __boostedMs_284, NullableDouble);
        }

        double? __directJitter_285 = value.DirectJitter;
        if (__directJitter_285.HasValue)
        {
            writer.WritePropertyName(PropName_direct_jitter);
            JsonSerializer.Serialize(writer, __directJitter_285, NullableDouble);
        }

        double? __boostedJitter_286 = value.BoostedJitter;
        if (__boostedJitter_286.HasValue)
        {
            writer.WritePropertyName(PropName_boosted_jitter);
            JsonSerializer.Serialize(writer, __boostedJitter_286, NullableDouble);
        }

        double? __directLoss_287 = value.DirectLoss;
        if (__directLoss_287.HasValue)
        {
            writer.WritePropertyName(PropName_direct_loss);
            JsonSerializer.Serialize(writer, __directLoss_287, NullableDouble);
        }

        double? __boostedLoss_288 = value.BoostedLoss;
        if (__boostedLoss_288.HasValue)
        {
            writer.WritePropertyName(PropName_boosted_loss);
            JsonSerializer.Serialize(writer, __boostedLoss_288, NullableDouble);
        }

        global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.LiveBuckets.Bucket>? __live_289 = value.Live;
        if (__live_289 != null)
        {
            writer.WritePropertyName(PropName_live);
            ListBucketSerializeHandler(writer, __live_289);
        }

        string? __rating_290 = value.Rating;
        if (__rating_290 != null)
        {
            writer.WriteString(PropName_rating, __rating_290);
        }

        string? __note_291 = value.Note;
        if (__note_291 != null)
        {
            writer.WriteString(PropName_note, __note_291);
        }

        string? __appVersion_292 = value.AppVersion;
        if (__appVersion_292 != null)
        {
            writer.WriteString(PropName_app_version, __appVersion_292);
        }

        string? __target_293 = value.Target;
        if (__target_293 != null)
        {
            writer.WriteString(PropName_target, __target_293);
        }

        writer.WriteBoolean(PropName_forced, value.Forced);
        string? __error_294 = value.Error;
        if (__error_294 != null)
        {
            writer.WriteString(PropName_error, __error_294);
        }

        global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.MatchSeen>? __matches_295 = value.Matches;
        if (__matches_295 != null)
        {
            writer.WritePropertyName(PropName_matches);
            ListMatchSeenSerializeHandler(writer, __matches_295);
        }

        writer.WriteBoolean(PropName_wifi, value.Wifi);
        writer.WriteNumber(PropName_tx_bytes, value.TxBytes);
        writer.WriteNumber(PropName_rx_bytes, value.RxBytes);
        writer.WriteNumber(PropName_stalls, value.Stalls);
        writer.WriteNumber(PropName_test_seconds, value.TestSeconds);
        double? __relayMs_296 = value.RelayMs;
        if (__relayMs_296.HasValue)
        {
            writer.WritePropertyName(PropName_relay_ms);
            JsonSerializer.Serialize(writer, __relayMs_296, NullableDouble);
        }

        double? __matchMs_297 = value.MatchMs;
        if (__matchMs_297.HasValue)
        {
            writer.WritePropertyName(PropName_match_ms);
            JsonSerializer.Serialize(writer, __matchMs_297, NullableDouble);
        }

        global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RouteResult>? __routes_298 = value.Routes;
        if (__routes_298 != null)
        {
            writer.WritePropertyName(PropName_routes);
            ListRouteResultSerializeHandler(writer, __routes_298);
        }

        string? __relay_299 = value.Relay;
        if (__relay_299 != null)
        {
            writer.WriteString(PropName_relay, __relay_299);
        }

        writer.WriteBoolean(PropName_uploaded, value.Uploaded);
        writer.WriteEndObject();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<double?>> ListNullableDouble => _ListNullableDouble ??= (JsonTypeInfo<List<double?>>)Options.GetTypeInfo(typeof(List<double?>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<double?>> Create_ListNullableDouble(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<double?>>(options, out JsonTypeInfo<List<double?>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<double?>> collectionInfo = new JsonCollectionInfoValues<List<double?>>
            {
                ObjectCreator = static () => new List<double?>(),
                SerializeHandler = ListNullableDoubleSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<double?>, double?>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListNullableDoubleSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<double?>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            JsonSerializer.Serialize(writer, value[__i], NullableDouble);
        }

        writer.WriteEndArray();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<LiveBuckets.Bucket>> ListBucket => _ListBucket ??= (JsonTypeInfo<List<LiveBuckets.Bucket>>)Options.GetTypeInfo(typeof(List<LiveBuckets.Bucket>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<LiveBuckets.Bucket>> Create_ListBucket(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<LiveBuckets.Bucket>>(options, out JsonTypeInfo<List<LiveBuckets.Bucket>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<LiveBuckets.Bucket>> collectionInfo = new JsonCollectionInfoValues<List<LiveBuckets.Bucket>>
            {
                ObjectCreator = static () => new List<LiveBuckets.Bucket>(),
                SerializeHandler = ListBucketSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<LiveBuckets.Bucket>, LiveBuckets.Bucket>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListBucketSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.LiveBuckets.Bucket>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            BucketSerializeHandler(writer, value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<MatchSeen>> ListMatchSeen => _ListMatchSeen ??= (JsonTypeInfo<List<MatchSeen>>)Options.GetTypeInfo(typeof(List<MatchSeen>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<MatchSeen>> Create_ListMatchSeen(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<MatchSeen>>(options, out JsonTypeInfo<List<MatchSeen>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<MatchSeen>> collectionInfo = new JsonCollectionInfoValues<List<MatchSeen>>
            {
                ObjectCreator = static () => new List<MatchSeen>(),
                SerializeHandler = ListMatchSeenSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<MatchSeen>, MatchSeen>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListMatchSeenSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.MatchSeen>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            MatchSeenSerializeHandler(writer, value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<RelayInfo>> ListRelayInfo => _ListRelayInfo ??= (JsonTypeInfo<List<RelayInfo>>)Options.GetTypeInfo(typeof(List<RelayInfo>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<RelayInfo>> Create_ListRelayInfo(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<RelayInfo>>(options, out JsonTypeInfo<List<RelayInfo>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<RelayInfo>> collectionInfo = new JsonCollectionInfoValues<List<RelayInfo>>
            {
                ObjectCreator = static () => new List<RelayInfo>(),
                SerializeHandler = ListRelayInfoSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<RelayInfo>, RelayInfo>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListRelayInfoSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RelayInfo>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            RelayInfoSerializeHandler(writer, value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<RouteGroup>> ListRouteGroup => _ListRouteGroup ??= (JsonTypeInfo<List<RouteGroup>>)Options.GetTypeInfo(typeof(List<RouteGroup>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<RouteGroup>> Create_ListRouteGroup(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<RouteGroup>>(options, out JsonTypeInfo<List<RouteGroup>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<RouteGroup>> collectionInfo = new JsonCollectionInfoValues<List<RouteGroup>>
            {
                ObjectCreator = static () => new List<RouteGroup>(),
                SerializeHandler = ListRouteGroupSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<RouteGroup>, RouteGroup>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListRouteGroupSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RouteGroup>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            RouteGroupSerializeHandler(writer, value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}" />.</summary>
    public JsonTypeInfo<List<RouteResult>> ListRouteResult => _ListRouteResult ??= (JsonTypeInfo<List<RouteResult>>)Options.GetTypeInfo(typeof(List<RouteResult>));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<List<RouteResult>> Create_ListRouteResult(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<RouteResult>>(options, out JsonTypeInfo<List<RouteResult>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<RouteResult>> collectionInfo = new JsonCollectionInfoValues<List<RouteResult>>
            {
                ObjectCreator = static () => new List<RouteResult>(),
                SerializeHandler = ListRouteResultSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<RouteResult>, RouteResult>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void ListRouteResultSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RouteResult>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Count; __i++)
        {
            RouteResultSerializeHandler(writer, value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>Defines the source generated JSON serialization contract for <see cref="int" />.</summary>
    public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>Defines the source generated JSON serialization contract for <see cref="long" />.</summary>
    public JsonTypeInfo<long> Int64 => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<long> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>Defines the source generated JSON serialization contract for <see cref="string" />.</summary>
    public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>Defines the source generated JSON serialization contract for <see cref="string" />[].</summary>
    public JsonTypeInfo<string[]> StringArray => _StringArray ??= (JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[]));
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private JsonTypeInfo<string[]> Create_StringArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out JsonTypeInfo<string[]> jsonTypeInfo))
        {
            JsonCollectionInfoValues<string[]> collectionInfo = new JsonCollectionInfoValues<string[]>
            {
                ObjectCreator = null,
                SerializeHandler = StringArraySerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<string>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    private void StringArraySerializeHandler(Utf8JsonWriter writer, string[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int __i = 0; __i < value.Length; __i++)
        {
            writer.WriteStringValue(value[__i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>The default serializer options used by this context.</summary>
    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
    /// <summary>Initializes the source generated JsonSerializerContext with default options.</summary>
    public BoostJson() : base(null)
    {
    }

    /// <summary>Initializes the source generated JsonSerializerContext with the provided options.</summary>
    /// <param name="options">The options to use for serialization and deserialization.</param>
    public BoostJson(JsonSerializerOptions? options) : base(options)
    {
    }

    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        JsonConverter? runtimeConverter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (runtimeConverter != null)
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, runtimeConverter);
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
            throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options)!;
            if (converter is null || converter is JsonConverterFactory)
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }

    /// <inheritdoc/>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        return Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo) ? typeInfo : null;
    }
    /// <inheritdoc/>
    [ExcludeFromCodeCoverage]
    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        if (type == typeof(bool?))
        {
            return Create_NullableBoolean(options);
        }

        if (type == typeof(double))
        {
            return Create_Double(options);
        }

        if (type == typeof(double?))
        {
            return Create_NullableDouble(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.BoostStart))
        {
            return Create_BoostStart(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.BoostStatus))
        {
            return Create_BoostStatus(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.LatencySummary))
        {
            return Create_LatencySummary(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.LatencySummary?))
        {
            return Create_NullableLatencySummary(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.LiveBuckets.Bucket))
        {
            return Create_Bucket(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.MatchSeen))
        {
            return Create_MatchSeen(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.PipeMessage))
        {
            return Create_PipeMessage(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.RelayInfo))
        {
            return Create_RelayInfo(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.RouteGroup))
        {
            return Create_RouteGroup(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.RouteResult))
        {
            return Create_RouteResult(options);
        }

        if (type == typeof(global::ObvoLia.NetBoost.Boost.SessionRecord))
        {
            return Create_SessionRecord(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::System.Nullable<global::System.Double>>))
        {
            return Create_ListNullableDouble(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.LiveBuckets.Bucket>))
        {
            return Create_ListBucket(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.MatchSeen>))
        {
            return Create_ListMatchSeen(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RelayInfo>))
        {
            return Create_ListRelayInfo(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RouteGroup>))
        {
            return Create_ListRouteGroup(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::ObvoLia.NetBoost.Boost.RouteResult>))
        {
            return Create_ListRouteResult(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(long))
        {
            return Create_Int64(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        if (type == typeof(string[]))
        {
            return Create_StringArray(options);
        }

        return null;
    }
}
