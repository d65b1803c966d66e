using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObvoLia.NetBoost.Boost;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(SessionRecord))]
[JsonSerializable(typeof(List<LiveBuckets.Bucket>))]
[JsonSerializable(typeof(PipeMessage))]
public sealed partial class BoostJson : JsonSerializerContext;
