using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLia.NetBoost.Boost;

// The records a session leaves behind, the live latency buckets and the pipe messages,
// all exchanged as snake_case JSON. The source generator supplies the serialization
// code and the static Default instance; the attributes below set its options.

[JsonSerializable(typeof(SessionRecord))]
[JsonSerializable(typeof(List<LiveBuckets.Bucket>))]
[JsonSerializable(typeof(PipeMessage))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed partial class BoostJson : JsonSerializerContext { }
