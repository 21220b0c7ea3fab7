/*
 * Supplies System.Text.Json contract metadata, as part of the ReadsJson serializer context, for
 * three read models: the constructor parameters of MachineStatus, and the full object contracts of
 * MachineUpdate and MachineVerification. Each Create_ method builds a JsonTypeInfo for the given
 * options. It defers the property list and the constructor-parameter list to static PropInit and
 * CtorParamInit helpers, which the library reaches through delegates when it needs them. Objects
 * are read only through their constructors: JSON values are collected into an argument array by
 * parameter position and handed to a creator lambda. Objects are written through per-property
 * getters, and the public properties fetch this type info from Options and cache it in a backing
 * field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Valberix.Owner.Reads
{
    public sealed partial class ReadsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes the 25 constructor parameters of MachineStatus in signature order, and each
        /// Position must equal the parameter's index in that constructor because the deserializer
        /// stores each matched JSON value at args[Position] before creating the object. Parameters
        /// 0 to 6 have HasDefaultValue false and IsNullable false. Parameters 7 to 24 declare a
        /// null default and accept null, so an absent member leaves null in its slot. Security and
        /// Os are plain JsonElement and keep a raw JSON subtree, while the JsonElement? parameters
        /// from Runtimes onward can also come through as null.
        /// </summary>
        private static JsonParameterInfoValues[] MachineStatusCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Name ties this parameter to the MachineStatus property of the same name, whose
                // JSON name is then used to find the value, so renaming one without the other
                // breaks the link.
                Name = "Agent",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Machine",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Role",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Update",
                ParameterType = typeof(global::Valberix.Owner.Reads.MachineUpdate),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Security",
                ParameterType = typeof(JsonElement),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Runtime",
                ParameterType = typeof(global::Valberix.Owner.Reads.MachineRuntime),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Os",
                ParameterType = typeof(JsonElement),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Address",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Revision",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Check",
                ParameterType = typeof(global::Valberix.Owner.Reads.MachineCheck),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReportedAt",
                ParameterType = typeof(double?),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Stale",
                ParameterType = typeof(bool?),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Features",
                ParameterType = typeof(IReadOnlyList<string>),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "SettingsPending",
                ParameterType = typeof(bool?),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Verify",
                ParameterType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Login",
                ParameterType = typeof(global::Valberix.Owner.Reads.MachineLogin),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Runtimes",
                ParameterType = typeof(JsonElement?),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "SignInShared",
                ParameterType = typeof(IReadOnlyDictionary<string, IReadOnlyList<string>>),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReleaseRefused",
                ParameterType = typeof(bool?),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Access",
                ParameterType = typeof(JsonElement?),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Needs",
                ParameterType = typeof(JsonElement?),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Models",
                ParameterType = typeof(JsonElement?),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ScreenModels",
                ParameterType = typeof(JsonElement?),
                Position = 22,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Settings",
                ParameterType = typeof(JsonElement?),
                Position = 23,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Use",
                ParameterType = typeof(JsonElement?),
                Position = 24,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Valberix.Owner.Reads.MachineUpdate> MachineUpdate
        {
            // The first get resolves the MachineUpdate contract through Options.GetTypeInfo and
            // stores it in _MachineUpdate, and later gets return the cached instance. The cast
            // holds because the type info for typeof(MachineUpdate) is a
            // JsonTypeInfo<MachineUpdate>.
            get => _MachineUpdate ??= (JsonTypeInfo<global::Valberix.Owner.Reads.MachineUpdate>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Reads.MachineUpdate));
        }

        /// <summary>
        /// Builds the MachineUpdate contract for the given options, either around a converter
        /// registered in those options or from object metadata for the parameterized constructor
        /// and four properties. Either way, the result is stamped with this context as its
        /// originating resolver.
        /// </summary>
        private JsonTypeInfo<global::Valberix.Owner.Reads.MachineUpdate> Create_MachineUpdate(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for MachineUpdate, the library builds type
            // info around that converter and the object metadata below is skipped, so the PropInit
            // and CtorParamInit lists are not used for that options instance.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Reads.MachineUpdate>(options, out JsonTypeInfo<global::Valberix.Owner.Reads.MachineUpdate> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path and the creator lambda
                // casts args[0] and args[1] to string and args[2] and args[3] to double?. For
                // input {"State":"done"}, args[1..3] keep their null defaults, giving
                // MachineUpdate("done", null, null, null). The constructor lookup uses the same
                // four parameter types, so both must change together with the constructor.
                // SerializeHandler null means writing goes through the property getters.
                JsonObjectInfoValues<global::Valberix.Owner.Reads.MachineUpdate> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Reads.MachineUpdate((string)args[0], (string)args[1], (double?)args[2], (double?)args[3]),
                    PropertyMetadataInitializer = _ => MachineUpdatePropInit(options),
                    ConstructorParameterMetadataInitializer = MachineUpdateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineUpdate).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(double?), typeof(double?)], modifiers: null),
                    SerializeHandler = null
                };
                // The initializer delegates are stored in the object info and invoked by the
                // library when it needs the property and parameter lists, not at this call.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Leaving NumberHandling null for the type lets the options-level number handling
                // apply to RequestedAt and FinishedAt.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set in both branches, so converter-backed and metadata-backed type info alike report
            // this context as their resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the four MachineUpdate properties in the same order as the constructor
        /// parameters State, Detail, RequestedAt and FinishedAt. Each entry pairs a typed getter
        /// with a setter that throws InvalidOperationException because the properties are
        /// init-only. Reading therefore depends on every property having a same-named constructor
        /// parameter. A property added without one would reach the throwing setter whenever its
        /// JSON member is present.
        /// </summary>
        private static JsonPropertyInfo[] MachineUpdatePropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below, because an unfilled
            // slot would stay a null entry in the property list.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
            {
                // State is a string with no custom converter, so the options' string converter
                // handles it. IgnoreCondition null defers to the options' DefaultIgnoreCondition,
                // so a null State is written as JSON null unless the options ignore nulls.
                JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineUpdate),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineUpdate)obj).State,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "State",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineUpdate).GetProperty("State", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
                };
                // The index here sets write order only; incoming JSON members are matched by name,
                // so their order in the input does not matter.
                properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            {
                // Detail follows the State pattern. JsonPropertyName is null, meaning no explicit
                // JSON name, so the options' naming policy, if any, is applied to "Detail".
                JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineUpdate),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineUpdate)obj).Detail,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Detail",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineUpdate).GetProperty("Detail", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
                };
                properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            {
                // RequestedAt is double?, so either a JSON null or an absent member leaves it
                // null. Quoted numbers such as "12.5" are accepted only if the options allow
                // reading numbers from strings, since no per-property number handling is set.
                JsonPropertyInfoValues<double?> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineUpdate),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineUpdate)obj).RequestedAt,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RequestedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineUpdate).GetProperty("RequestedAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double?), Array.Empty<Type>(), modifiers: null),
                };
                properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            {
                // FinishedAt mirrors RequestedAt, as a double? with inherited number handling and
                // its JSON name derived from the naming policy.
                JsonPropertyInfoValues<double?> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineUpdate),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineUpdate)obj).FinishedAt,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "FinishedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineUpdate).GetProperty("FinishedAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double?), Array.Empty<Type>(), modifiers: null),
                };
                properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            // Serialization writes the members in this array order: State, Detail, RequestedAt,
            // FinishedAt.
            return properties;
        }

        /// <summary>
        /// All four MachineUpdate parameters declare a null default and accept null, so any subset
        /// may be missing, and an empty object {} yields MachineUpdate(null, null, null, null).
        /// Positions 0 to 3 are the args indexes the creator lambda casts, so reordering them
        /// without changing the lambda would feed values into the wrong arguments.
        /// </summary>
        private static JsonParameterInfoValues[] MachineUpdateCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Matches the State property, so the value read for "State" lands in args[0].
                Name = "State",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Detail",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "RequestedAt",
                ParameterType = typeof(double?),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "FinishedAt",
                ParameterType = typeof(double?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Valberix.Owner.Reads.MachineVerification> MachineVerification
        {
            // Uses the same resolve-once-and-cache pattern as MachineUpdate, with the result kept
            // in _MachineVerification.
            get => _MachineVerification ??= (JsonTypeInfo<global::Valberix.Owner.Reads.MachineVerification>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Reads.MachineVerification));
        }

        /// <summary>
        /// Builds the MachineVerification contract in the same way as Create_MachineUpdate, but
        /// around a five-argument constructor.
        /// </summary>
        private JsonTypeInfo<global::Valberix.Owner.Reads.MachineVerification> Create_MachineVerification(JsonSerializerOptions options)
        {
            // Uses the same converter check as for MachineUpdate: a converter registered in the
            // options takes precedence over the object metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Reads.MachineVerification>(options, out JsonTypeInfo<global::Valberix.Owner.Reads.MachineVerification> jsonTypeInfo))
            {
                // The creator lambda takes args[0] as long, args[1] as double, args[2] as string,
                // args[3] as IReadOnlyList<VerificationItem> and args[4] as bool?. The first two
                // slots are unboxed, so they must hold a boxed long and double of exactly those
                // types. The constructor lookup lists the same five types in the same order and
                // must change together with the lambda.
                JsonObjectInfoValues<global::Valberix.Owner.Reads.MachineVerification> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Reads.MachineVerification((long)args[0], (double)args[1], (string)args[2], (IReadOnlyList<global::Valberix.Owner.Reads.VerificationItem>)args[3], (bool?)args[4]),
                    PropertyMetadataInitializer = _ => MachineVerificationPropInit(options),
                    ConstructorParameterMetadataInitializer = MachineVerificationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(long), typeof(double), typeof(string), typeof(IReadOnlyList<global::Valberix.Owner.Reads.VerificationItem>), typeof(bool?)], modifiers: null),
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means Check and CheckedAt follow the options' number handling rather than a
                // type-level setting.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the five MachineVerification properties Check, CheckedAt, Revision, Items and
        /// Holds, in that order, which is also the order they are written. As with MachineUpdate,
        /// each setter throws, so values reach these init-only properties only through the
        /// constructor.
        /// </summary>
        private static JsonPropertyInfo[] MachineVerificationPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            {
                // Check is a non-nullable long, so a JSON null for it cannot be converted and
                // reading fails with a JsonException instead of yielding a value.
                JsonPropertyInfoValues<long> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineVerification)obj).Check,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Check",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetProperty("Check", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), Array.Empty<Type>(), modifiers: null),
                };
                properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            {
                // CheckedAt is a non-nullable double with no per-property number handling. Named
                // literals such as NaN are read or written only if the options allow them.
                JsonPropertyInfoValues<double> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineVerification)obj).CheckedAt,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CheckedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetProperty("CheckedAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), Array.Empty<Type>(), modifiers: null),
                };
                properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            {
                // Revision is a string whose JSON name comes from the CLR property name through
                // the options' naming policy.
                JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineVerification)obj).Revision,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Revision",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetProperty("Revision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
                };
                properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info);
                // Declares Revision non-nullable on both the read and the write side. The
                // serializer enforces this only when RespectNullableAnnotations is enabled in the
                // options; otherwise the flags have no effect.
                properties[2].IsGetNullable = false;
                properties[2].IsSetNullable = false;
            }
            {
                // Items is a read-only list of VerificationItem. With Converter null, the list and
                // element contracts come from the options.
                JsonPropertyInfoValues<IReadOnlyList<global::Valberix.Owner.Reads.VerificationItem>> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineVerification)obj).Items,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Items",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetProperty("Items", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(IReadOnlyList<global::Valberix.Owner.Reads.VerificationItem>), Array.Empty<Type>(), modifiers: null),
                };
                properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info);
                // Marks Items non-nullable on both sides, exactly as for Revision, under the same
                // RespectNullableAnnotations condition.
                properties[3].IsGetNullable = false;
                properties[3].IsSetNullable = false;
            }
            {
                // Holds is bool? and is not marked like Revision and Items, so null stays a valid
                // value for it when reading and writing.
                JsonPropertyInfoValues<bool?> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Valberix.Owner.Reads.MachineVerification),
                    Converter = null,
                    Getter = static obj => ((global::Valberix.Owner.Reads.MachineVerification)obj).Holds,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Holds",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.MachineVerification).GetProperty("Holds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool?), Array.Empty<Type>(), modifiers: null),
                };
                properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info);
            }
            return properties;
        }

    }
}
