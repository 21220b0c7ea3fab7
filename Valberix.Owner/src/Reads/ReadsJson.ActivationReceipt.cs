/*
 * Supplies System.Text.Json metadata for ActivationReceipt and AgentAsk inside the ReadsJson
 * serializer context. Property tables give typed getters that the serializer uses to write each
 * member. Constructor-parameter tables tell it which JSON members become which constructor
 * arguments when reading. Every property setter throws, so reading works only through the
 * constructor path. The AgentAsk accessor caches type info resolved through Options, and
 * Create_AgentAsk builds that info with these tables as callbacks unless the options supply a
 * runtime converter for the type.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization.Metadata;
using System;
using System.CodeDom.Compiler;
using System.Reflection;

namespace Valberix.Owner.Reads
{
    public sealed partial class ReadsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per ActivationReceipt property against the given options.
        /// Each entry pairs a static getter with a setter that throws InvalidOperationException.
        /// The serializer can therefore write these values but never assign them after
        /// construction. Deserialized values reach the object only through the constructor
        /// arguments described in ActivationReceiptCtorParamInit.
        /// </summary>
        private static JsonPropertyInfo[] ActivationReceiptPropInit(JsonSerializerOptions options)
        {
            // The length 9 must match the nine slots filled below. An unfilled slot would leave a
            // null entry in the returned array. The order Ok, RequestId, Agent, Sha256, Revision,
            // Changed, UpdatesRequested, SettingsPending, Activation follows the constructor
            // parameter positions 0 to 8.
            var properties = new JsonPropertyInfo[9];
            // Ok is a non-nullable bool. Converter = null makes the options resolve the default
            // converter for bool, and NumberHandling = null lets the property inherit the
            // type-level or options setting.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Ok,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Ok", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
            };
            // CreatePropertyInfo binds the values above to these options. The getter, name and
            // converter lookup all come from info0, and PropertyName "Ok" is also the JSON name
            // because JsonPropertyName is null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            // RequestId is declared as a non-nullable string, unlike the three optional strings
            // that follow.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).RequestId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("RequestId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // The property info is stored first so that the two nullability flags below can be set
            // on the created object.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Marks the getter as never returning null. When the options enforce nullable
            // annotations, serializing a receipt whose RequestId is null fails instead of writing
            // a JSON null.
            properties[1].IsGetNullable = false;
            // Marks the value as non-nullable on the read side. With annotation checks on, a JSON
            // null for RequestId is rejected rather than passed to the constructor.
            properties[1].IsSetNullable = false;
            // Agent is a nullable string, so no nullability flags are set after creation. Null is
            // written as JSON null and accepted on reading.
            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Agent,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Agent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Agent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Stored without nullability flags, matching the string? declaration.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            // Sha256 follows the same nullable-string pattern as Agent. Its value is written as
            // is, with no format check at this level.
            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Sha256,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Sha256", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Stored without nullability flags, so a missing or null Sha256 is allowed.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
            // Revision is another nullable string. The getter casts obj to ActivationReceipt, so
            // passing any other object would throw InvalidCastException.
            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Revision,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Revision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Revision", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Stored without nullability flags, matching its string? declaration.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            // Changed is a Nullable<JsonElement>. It keeps an arbitrary JSON subtree as it
            // appeared, and it is null when the receipt carries no such value.
            var info5 = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
            {
                // Unlike the string properties, the reflection lookup for this member passes
                // typeof(JsonElement?), because a nullable value type is a distinct runtime type.
                // GetProperty only matches when that exact type is given.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Changed,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Changed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Changed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<Type>(), null),
            };
            // No nullability flags are needed, since Nullable<T> already carries the null case in
            // its type.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, info5);
            // UpdatesRequested is exposed as a read-only list interface. Writing it enumerates the
            // list into a JSON array of strings, and a null list is written as JSON null.
            var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
            {
                // The reflection lookup here uses typeof(IReadOnlyList<string>) without the
                // question mark. A nullable annotation on a reference type does not produce a
                // separate runtime type.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).UpdatesRequested,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UpdatesRequested",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("UpdatesRequested", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<Type>(), null),
            };
            // Stored without nullability flags, matching the nullable declaration.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>?>(options, info6);
            // SettingsPending is bool? so it can be absent, as distinct from false. A null value
            // writes JSON null, while true or false write the JSON literal.
            var info7 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).SettingsPending,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SettingsPending",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("SettingsPending", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<Type>(), null),
            };
            // Stored in slot 7, which lines up with constructor position 7.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info7);
            // Activation is a nested ActivationCheck object. With Converter = null, its contents
            // are read and written through whatever metadata the options resolve for
            // ActivationCheck.
            var info8 = new JsonPropertyInfoValues<global::Valberix.Owner.Reads.ActivationCheck?>
            {
                // The property is located by name, public or non-public instance binding, its
                // declared type and an empty index-parameter list. This excludes indexers.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ActivationReceipt),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ActivationReceipt)obj).Activation,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Activation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ActivationReceipt).GetProperty("Activation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Reads.ActivationCheck), global::System.Array.Empty<Type>(), null),
            };
            // The last slot completes the array that the constructor positions assume.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Reads.ActivationCheck?>(options, info8);
            // The library calls this initializer lazily through the type info's property callback,
            // not at context startup.
            return properties;
        }

        /// <summary>
        /// Describes ActivationReceipt's nine constructor parameters. When reading, a JSON member
        /// whose name matches a property is routed to the parameter with that name, and Position
        /// gives the argument index. The creator therefore receives args[0] to args[8] in the same
        /// order as the property array.
        /// </summary>
        private static JsonParameterInfoValues[] ActivationReceiptCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Ok and RequestId are the two parameters with no default value. If either is
                // absent from the JSON, the library supplies default(T): false for Ok and null for
                // RequestId. It throws instead only when the options require constructor
                // parameters to be present.
                Name = "Ok",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "RequestId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Agent",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Revision",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Changed",
                ParameterType = typeof(global::System.Text.Json.JsonElement?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "UpdatesRequested",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SettingsPending",
                ParameterType = typeof(bool?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Activation",
                ParameterType = typeof(global::Valberix.Owner.Reads.ActivationCheck),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        /// <summary>
        /// Typed accessor for AgentAsk metadata. On first access it asks Options for the type info,
        /// and later calls return the cached instance. Two threads racing on first access may each
        /// resolve it, and the last assignment is the one kept.
        /// </summary>
        public JsonTypeInfo<global::Valberix.Owner.Reads.AgentAsk> AgentAsk
        {
            // The cast is valid because GetTypeInfo for typeof(AgentAsk) yields a JsonTypeInfo
            // built for that type, either by Create_AgentAsk or from a runtime converter.
            get => _AgentAsk ??= (JsonTypeInfo<global::Valberix.Owner.Reads.AgentAsk>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Reads.AgentAsk));
        }

        /// <summary>
        /// Creates the AgentAsk type info for the given options. It first defers to any converter
        /// registered at runtime for AgentAsk; otherwise it describes the type as an object built
        /// through a five-string constructor.
        /// </summary>
        private JsonTypeInfo<global::Valberix.Owner.Reads.AgentAsk> Create_AgentAsk(JsonSerializerOptions options)
        {
            // When the options hold a custom converter for AgentAsk, that converter's info is
            // returned as is. None of the property or constructor tables below are used in that
            // case.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Reads.AgentAsk>(options, out JsonTypeInfo<global::Valberix.Owner.Reads.AgentAsk> jsonTypeInfo))
            {
                // ObjectCreator = null means there is no parameterless construction path. Every
                // AgentAsk read goes through the parameterized creator.
                var objectInfo = new JsonObjectInfoValues<global::Valberix.Owner.Reads.AgentAsk>
                {
                    // The creator casts args[0] to args[4] to string in order. The Position values
                    // in AgentAskCtorParamInit must therefore place BaseSha256, Agent, Runtime,
                    // Role and ReportsTo in the same slots as the constructor's parameters, or
                    // values would land in the wrong arguments.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Reads.AgentAsk(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (string)args[3],
                        (string)args[4]),
                    PropertyMetadataInitializer = _ => AgentAskPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentAskCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[]{typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = null
                };

                // CreateObjectInfo binds the creator and both initializer callbacks to these
                // options. The property callback ignores its context argument and closes over
                // options instead.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valberix.Owner.Reads.AgentAsk>(options, objectInfo);
                // Null leaves number handling to the options, which has no effect on these
                // all-string properties.
                jsonTypeInfo.NumberHandling = null;
            }
            // Runs on both branches, so even converter-backed info is marked as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            // The returned info is what Options caches and what the AgentAsk accessor stores.
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the five AgentAsk property infos in the order BaseSha256, Agent, Runtime, Role,
        /// ReportsTo. Each setter throws, so values enter only through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] AgentAskPropInit(JsonSerializerOptions options)
        {
            // Size 5 matches both the slots filled below and the five arguments the creator
            // unpacks.
            var properties = new JsonPropertyInfo[5];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.AgentAsk),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.AgentAsk)obj).BaseSha256,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetProperty("BaseSha256", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // BaseSha256 is created first, then flagged as non-nullable in both directions.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // With nullable annotations enforced, a null BaseSha256 fails serialization.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.AgentAsk),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.AgentAsk)obj).Agent,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Agent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetProperty("Agent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Agent is required to be non-null here, whereas ActivationReceipt.Agent allows null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.AgentAsk),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.AgentAsk)obj).Runtime,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runtime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetProperty("Runtime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Runtime gets the same non-null flags as BaseSha256 and Agent.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.AgentAsk),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.AgentAsk)obj).Role,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetProperty("Role", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Role is the last of the four properties flagged as non-nullable.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.AgentAsk),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.AgentAsk)obj).ReportsTo,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReportsTo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.AgentAsk).GetProperty("ReportsTo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // ReportsTo is created without setting IsGetNullable or IsSetNullable, so its
            // nullability stays at the library default rather than the explicit false used for the
            // other four.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            // The array is consumed by the property callback set in Create_AgentAsk.
            return properties;
        }
    }
}
