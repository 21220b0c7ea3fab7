/*
 * Describes three record types to System.Text.Json so they can be read and written without
 * reflection-driven discovery: per-property getters, constructor-parameter tables and
 * object-creation delegates. For MobilePreview and MobileSnapshot, a public property caches the
 * type info and gets it from Options.GetTypeInfo, which reaches a Create_ method. That method
 * either takes the info of a custom converter registered in the options or builds object metadata
 * from the matching PropInit and CtorParamInit helpers. Every property setter throws, so reading
 * JSON fills values only through the constructor, with each JSON member matched to a parameter by
 * name. MobileEnrollment is described by its property and parameter tables alone.
 */
#pragma warning disable CS9113 // Parameter is unread.
#nullable enable
#pragma warning disable CS8618

namespace Valberix.Core {
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using Valberix.Core;
    
    internal sealed partial class CoreJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns four descriptors in the order Device, Label, Key, Since. Without a
        /// JsonPropertyOrder, this array order is the order in which members are written. The
        /// options argument is passed to each CreatePropertyInfo call, so each property resolves
        /// its converter from the same options the caller is using.
        /// </summary>
        private static JsonPropertyInfo[] MobileEnrollmentPropInit(JsonSerializerOptions options)
        {
            // The getter casts the boxed object to MobileEnrollment, so handing it any other type
            // throws InvalidCastException. The setter throws instead of assigning. When reading,
            // Device matches the constructor parameter of the same name, so its value goes into
            // the constructor's argument array and the setter is not called. The attribute factory
            // looks up the property by reflection only when attributes are requested, searching
            // public and non-public instance members with a string return type.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobileEnrollment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobileEnrollment)obj).Device,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Device",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobileEnrollment).GetProperty("Device", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The JsonPropertyInfo is built from the values above and bound to these options.
            var property0 = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Device as non-nullable in both directions. These flags only take effect when
            // the options respect nullable annotations; in that mode, writing a null Device or
            // reading a JSON null for it fails.
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobileEnrollment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobileEnrollment)obj).Label,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobileEnrollment).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Label gets the same non-nullable treatment as Device.
            var property1 = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobileEnrollment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobileEnrollment)obj).Key,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobileEnrollment).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Key is also marked non-nullable for reading and writing.
            var property2 = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            
            // Since is a double? and its nullability flags are left at their defaults, so a JSON
            // null or a missing member is accepted and gives a null value.
            var info3 = new JsonPropertyInfoValues<global::System.Double?>
            {
                // Since has the same read-only shape as the string properties: the getter reads
                // the value, and reading JSON fills it through constructor position 3.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobileEnrollment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobileEnrollment)obj).Since,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Since",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobileEnrollment).GetProperty("Since", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Since is the only property here whose nullability flags are not set.
            var property3 = JsonMetadataServices.CreatePropertyInfo<global::System.Double?>(options, info3);
            // Returns the descriptors as a collection expression, in the same order as they were
            // built.
            return [property0, property1, property2, property3];
        }
        
        /// <summary>
        /// The Position values 0 to 3 are indexes into the argument array that a constructor
        /// delegate unpacks. Device, Label and Key have no default value. If one of them is absent
        /// from the JSON, the serializer supplies default(string), which is null, unless the
        /// options require constructor parameters to be present, in which case reading throws.
        /// Since is optional, and its DefaultValue of null is used when the member is missing.
        /// </summary>
        private static JsonParameterInfoValues[] MobileEnrollmentCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Name must match the constructor parameter name, because JSON members are paired
                // with parameters by name and not by position.
                Name = "Device",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Key",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Since",
                ParameterType = typeof(global::System.Double?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        
        /// <summary>
        /// The type info is cached in _MobilePreview. The first read resolves it through
        /// Options.GetTypeInfo and later reads return the cached object. The cast throws if the
        /// options return info for a different type.
        /// </summary>
        public JsonTypeInfo<global::Valberix.Core.MobilePreview> MobilePreview
        {
            get => _MobilePreview ??= (JsonTypeInfo<global::Valberix.Core.MobilePreview>)Options.GetTypeInfo(typeof(global::Valberix.Core.MobilePreview));
        }
        
        /// <summary>
        /// Runs when the resolver is asked for MobilePreview. The options argument is the instance
        /// being configured, which is why it is passed on to the property initializer and not read
        /// from the context.
        /// </summary>
        private JsonTypeInfo<global::Valberix.Core.MobilePreview> Create_MobilePreview(JsonSerializerOptions options)
        {
            // If the options register a custom converter for MobilePreview, the info from that
            // converter is used as is and the object metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.MobilePreview>(options, out JsonTypeInfo<global::Valberix.Core.MobilePreview> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valberix.Core.MobilePreview>
                {
                    // With no parameterless creator, every instance comes from the delegate, which
                    // unboxes args by position. For {"Ts":1.5,"Side":"L","Preview":"p"}, args is
                    // [1.5, "L", "p", null, null]: Hand and Runtime fall back to their null
                    // defaults. The constructor lookup lists the five parameter types in the same
                    // order, so that attributes are read from that exact overload.
                    // SerializeHandler is null, so writing goes through the property metadata.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Core.MobilePreview((double)args[0], (string)args[1], (string)args[2], (string?)args[3], (string?)args[4]),
                    PropertyMetadataInitializer = _ => MobilePreviewPropInit(options),
                    ConstructorParameterMetadataInitializer = MobilePreviewCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: [typeof(double), typeof(string), typeof(string), typeof(string), typeof(string)], modifiers: null),
                    SerializeHandler = null
                };
                
                // Builds the object metadata from the creator and the two initializers. The
                // initializers are invoked when the metadata needs them, not at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valberix.Core.MobilePreview>(options, objectInfo);
                // A null NumberHandling makes this type follow the NumberHandling setting of the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }
            
            // Both branches, including the converter one, record this context as the resolver that
            // produced the info, so the info stays tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        /// <summary>
        /// Builds five descriptors in the order Ts, Side, Preview, Hand, Runtime, which is also
        /// their write order. The nullability settings follow the declared types: Side and Preview
        /// are non-nullable, while Hand and Runtime are string? and keep the default flags.
        /// </summary>
        private static JsonPropertyInfo[] MobilePreviewPropInit(JsonSerializerOptions options)
        {
            // Ts is a double value type, so it can never be null and needs no nullability flags.
            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobilePreview),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobilePreview)obj).Ts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetProperty("Ts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Ts is the only property here that gets no nullability flags, because a double cannot
            // be null.
            var property0 = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);
            
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobilePreview),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobilePreview)obj).Side,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Side",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetProperty("Side", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Side must not be null on write, or on read, when the options enforce nullable
            // annotations.
            var property1 = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobilePreview),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobilePreview)obj).Preview,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Preview",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetProperty("Preview", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Preview follows the same non-nullable rule as Side.
            var property2 = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            
            // The reflection lookup uses typeof(string) even though the property is string?,
            // because nullable reference annotations do not produce a separate runtime type.
            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobilePreview),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobilePreview)obj).Hand,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hand",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetProperty("Hand", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Hand keeps the default nullability flags, so a null value is written and read
            // without error.
            var property3 = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
            
            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MobilePreview),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MobilePreview)obj).Runtime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runtime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MobilePreview).GetProperty("Runtime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Runtime is nullable in the same way as Hand.
            var property4 = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            // Returns the five descriptors in the order in which they are written.
            return [property0, property1, property2, property3, property4];
        }
        
        /// <summary>
        /// The positions 0 to 4 line up with the args indexes used by the MobilePreview creator
        /// delegate. Ts, Side and Preview have no default value. When the options do not require
        /// them, a missing Ts becomes 0 and a missing Side or Preview becomes null. Hand and
        /// Runtime are optional with a null default.
        /// </summary>
        private static JsonParameterInfoValues[] MobilePreviewCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Ts is the double at args[0]. It is unboxed with (double), which succeeds because
                // a missing value is filled with default(double) rather than null.
                Name = "Ts",
                ParameterType = typeof(double),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Side",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Preview",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Hand",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Runtime",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// MobileSnapshot is cached in _MobileSnapshot in the same way as MobilePreview: it is
        /// resolved once through the options and then reused.
        /// </summary>
        public JsonTypeInfo<global::Valberix.Core.MobileSnapshot> MobileSnapshot
        {
            get => _MobileSnapshot ??= (JsonTypeInfo<global::Valberix.Core.MobileSnapshot>)Options.GetTypeInfo(typeof(global::Valberix.Core.MobileSnapshot));
        }
        
        /// <summary>
        /// Follows the same steps as Create_MobilePreview: a registered converter takes priority,
        /// and otherwise object metadata is built from the creator and the initializers.
        /// </summary>
        private JsonTypeInfo<global::Valberix.Core.MobileSnapshot> Create_MobileSnapshot(JsonSerializerOptions options)
        {
            // A custom converter registered for MobileSnapshot in the options replaces the object
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.MobileSnapshot>(options, out JsonTypeInfo<global::Valberix.Core.MobileSnapshot> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Valberix.Core.MobileSnapshot>
                {
                    // The delegate reads sixteen slots. Slots 0 to 14 are passed to the
                    // fifteen-parameter constructor in order, and slot 15 is then assigned to Seq
                    // through an object initializer. The (long?) cast turns a null slot into a
                    // null Seq. The constructor lookup lists exactly the fifteen constructor
                    // types, which keeps that overload aligned with the delegate. SerializeHandler
                    // is null, so writing walks the property metadata.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Core.MobileSnapshot((long)args[0], (string)args[1], (double)args[2], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileAgent>)args[3], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.OwnerNeed>)args[4], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileTaskHead>)args[5], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileTaskHead>)args[6], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.TaskHold>)args[7], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.TaskOutcome>)args[8], (global::Valberix.Core.ManagerWarning?)args[9], (global::System.Collections.Generic.IReadOnlyList<string>)args[10], (global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.OwnerNeed>)args[11], (global::Valberix.Core.MobileCounts)args[12], (string?)args[13], (string?)args[14]) { Seq = (long?)args[15] },
                    PropertyMetadataInitializer = _ => MobileSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = MobileSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Core.MobileSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: [typeof(long), typeof(string), typeof(double), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileAgent>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.OwnerNeed>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileTaskHead>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.MobileTaskHead>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.TaskHold>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.TaskOutcome>), typeof(global::Valberix.Core.ManagerWarning), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Core.OwnerNeed>), typeof(global::Valberix.Core.MobileCounts), typeof(string), typeof(string)], modifiers: null),
                    SerializeHandler = null
                };
                
                // Builds the MobileSnapshot object metadata from the creator delegate and its
                // initializers.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Valberix.Core.MobileSnapshot>(options, objectInfo);
                // A null NumberHandling means the type uses the number handling set in the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }
            
            // The originating resolver is set on both branches, so even converter-backed info is
            // linked to this context.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns the info; the caller is expected to cache it, as the MobileSnapshot property
            // does.
            return jsonTypeInfo;
        }
    }
}
