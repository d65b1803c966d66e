using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace ObvoLia.NetBoost.Boost
{
    /// <summary>
    /// Source-generated, trim-safe serialization context for NetBoost.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ObvoLia.NetBoost.Boost.PipeMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ObvoLia.NetBoost.Boost.SessionRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<LiveBuckets.Bucket>))]
    public sealed partial class BoostJson : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
