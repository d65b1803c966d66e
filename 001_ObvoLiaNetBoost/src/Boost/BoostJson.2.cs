#pragma warning disable CS1591

namespace ObvoLia.NetBoost.Boost
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class BoostJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a BoostStart as one JSON object without reflection, in a fixed property order.
        /// </summary>
        private void BoostStartSerializeHandler(Utf8JsonWriter writer, global::ObvoLia.NetBoost.Boost.BoostStart? value)
        {
            // A null request is written as JSON null, not as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            {
                // Reference-typed members that are null are left out of the object entirely, so
                // the receiver sees a missing key rather than a null value.
                if (value.SessionId is { } value_SessionId)
                {
                    writer.WriteString(PropName_session_id, value_SessionId);
                }

                if (value.Game is { } value_Game)
                {
                    writer.WriteString(PropName_game, value_Game);
                }

                if (value.List is { } value_List)
                {
                    writer.WriteString(PropName_list, value_List);
                }

                // Value-typed members such as game_pid, renew_seconds, force, wifi and test_only
                // are always written, even when they hold their default of zero or false.
                writer.WriteNumber(PropName_game_pid, value.GamePid);
                if (value.PrivateKey is { } value_PrivateKey)
                {
                    writer.WriteString(PropName_private_key, value_PrivateKey);
                }

                if (value.Address is { } value_Address)
                {
                    writer.WriteString(PropName_address, value_Address);
                }

                if (value.RelayPublicKey is { } value_RelayPublicKey)
                {
                    writer.WriteString(PropName_relay_public_key, value_RelayPublicKey);
                }

                if (value.Endpoint is { } value_Endpoint)
                {
                    writer.WriteString(PropName_endpoint, value_Endpoint);
                }

                // An empty array is still written as [], so only a null list drops the key.
                if (value.Allowed is { } value_Allowed)
                {
                    writer.WritePropertyName(PropName_allowed);
                    StringArraySerializeHandler(writer, value_Allowed);
                }

                if (value.Targets is { } value_Targets)
                {
                    writer.WritePropertyName(PropName_targets);
                    StringArraySerializeHandler(writer, value_Targets);
                }

                if (value.TargetLabel is { } value_TargetLabel)
                {
                    writer.WriteString(PropName_target_label, value_TargetLabel);
                }

                if (value.AppVersion is { } value_AppVersion)
                {
                    writer.WriteString(PropName_app_version, value_AppVersion);
                }

                if (value.AppPath is { } value_AppPath)
                {
                    writer.WriteString(PropName_app_path, value_AppPath);
                }

                if (value.Api is { } value_Api)
                {
                    writer.WriteString(PropName_api, value_Api);
                }

                if (value.Session is { } value_Session)
                {
                    writer.WriteString(PropName_session, value_Session);
                }

                if (value.Device is { } value_Device)
                {
                    writer.WriteString(PropName_device, value_Device);
                }

                writer.WriteNumber(PropName_renew_seconds, value.RenewSeconds);
                writer.WriteBoolean(PropName_force, value.Force);
                if (value.ForceTarget is { } value_ForceTarget)
                {
                    writer.WriteString(PropName_force_target, value_ForceTarget);
                }

                // Prior latency readings are lists of nullable doubles, so an entry with no
                // reading is written as null inside the array and keeps its position.
                if (value.PriorDirect is { } value_PriorDirect)
                {
                    writer.WritePropertyName(PropName_prior_direct);
                    ListNullableDoubleSerializeHandler(writer, value_PriorDirect);
                }

                if (value.PriorBoosted is { } value_PriorBoosted)
                {
                    writer.WritePropertyName(PropName_prior_boosted);
                    ListNullableDoubleSerializeHandler(writer, value_PriorBoosted);
                }

                writer.WriteBoolean(PropName_wifi, value.Wifi);
                // Relays and route groups are written through their own handlers, so their field
                // names and null handling come from those handlers.
                if (value.Relays is { } value_Relays)
                {
                    writer.WritePropertyName(PropName_relays);
                    ListRelayInfoSerializeHandler(writer, value_Relays);
                }

                if (value.Groups is { } value_Groups)
                {
                    writer.WritePropertyName(PropName_groups);
                    ListRouteGroupSerializeHandler(writer, value_Groups);
                }

                if (value.ForceRelay is { } value_ForceRelay)
                {
                    writer.WriteString(PropName_force_relay, value_ForceRelay);
                }

                writer.WriteBoolean(PropName_test_only, value.TestOnly);
                if (value.Region is { } value_Region)
                {
                    writer.WriteString(PropName_region, value_Region);
                }
            }

            // Closes the object opened above; every path that writes a start also reaches this
            // end.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ObvoLia.NetBoost.Boost.BoostStatus> BoostStatus
        {
            // The metadata is fetched from Options once and cached in the field, so later reads
            // reuse the same instance.
            get => _BoostStatus ??= (JsonTypeInfo<global::ObvoLia.NetBoost.Boost.BoostStatus>)Options.GetTypeInfo(typeof(global::ObvoLia.NetBoost.Boost.BoostStatus));
        }

        private JsonTypeInfo<global::ObvoLia.NetBoost.Boost.BoostStatus> Create_BoostStatus(JsonSerializerOptions options)
        {
            // A converter registered at runtime for BoostStatus takes precedence, and the
            // generated object metadata below is then not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ObvoLia.NetBoost.Boost.BoostStatus>(options, out JsonTypeInfo<global::ObvoLia.NetBoost.Boost.BoostStatus> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ObvoLia.NetBoost.Boost.BoostStatus>
                {
                    // Deserialization needs a parameterless constructor, because no parameterized
                    // creator is supplied.
                    ObjectCreator = static () => new global::ObvoLia.NetBoost.Boost.BoostStatus(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BoostStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ObvoLia.NetBoost.Boost.BoostStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BoostStatusSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null here means no type-level number handling override, so the options' setting
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the source of the metadata in both branches, including when a
            // runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591
