/*
 * Supplies System.Text.Json metadata for the ReadingRuntime and ReadingSecurity types so the
 * ReadsJson context can read and write them without reflecting over their members at run time.
 * Each public property fetches its JsonTypeInfo from Options once and caches it. Each Create_
 * method describes the type's properties and constructor, unless the options already hold a custom
 * converter for that type. Reading builds each object through its parameterized constructor.
 * Writing reads values back through the property getters. The property setters throw because the
 * properties are init-only.
 */
using System;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;









namespace Valberix.Owner.Reads;

public sealed partial class ReadsJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The first access asks Options for the metadata and casts it to the typed form. The ??= then
    /// keeps that instance in _ReadingRuntime, so later reads return the cached object without
    /// another lookup.
    /// </summary>
    public JsonTypeInfo<ReadingRuntime> ReadingRuntime => _ReadingRuntime ??= (JsonTypeInfo<ReadingRuntime>)Options.GetTypeInfo(typeof(ReadingRuntime));

#nullable disable annotations // Marked nullable so derived partial can return null (see https://github.com/dotnet/runtime/issues/112896)
    /// <summary>
    /// Builds ReadingRuntime metadata bound to the given options. It returns either
    /// converter-backed info or object info assembled from the two local helpers below.
    /// </summary>
    private JsonTypeInfo<ReadingRuntime> Create_ReadingRuntime(JsonSerializerOptions options)
#nullable restore
    {
        // TryGetTypeInfoForRuntimeCustomConverter succeeds when the options' converter list
        // handles ReadingRuntime. In that case the converter controls reading and writing, and the
        // property and constructor descriptions below are never built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ReadingRuntime>(options, out JsonTypeInfo<ReadingRuntime> jsonTypeInfo))
        {
            // ObjectCreator is null, so there is no parameterless path and every read goes through
            // the two-argument constructor. The args array is indexed by parameter Position. For
            // example, {"Version":"1.2"} becomes new ReadingRuntime("1.2", null), because SignedIn
            // falls back to its null default. The property initializer captures the outer options
            // rather than using its own argument. SerializeHandler is null, so writing walks the
            // property metadata.
            JsonObjectInfoValues<ReadingRuntime> objectInfo = new JsonObjectInfoValues<ReadingRuntime>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ReadingRuntime((string?)args[0], (bool?)args[1]),
                PropertyMetadataInitializer = _ => ReadingRuntimePropInit(options),
                ConstructorParameterMetadataInitializer = ReadingRuntimeCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ReadingRuntime).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(bool?)}, null),
                SerializeHandler = null,
            };

            // Combines the creator, property and constructor descriptions into the final object
            // metadata for these options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ReadingRuntime>(options, objectInfo);
            // Leaves number handling unset at the type level, so the options' own
            // JsonNumberHandling setting applies to this type's members.
            jsonTypeInfo.NumberHandling = default;
        }

        // Runs on both branches, so converter-backed info is also tagged as coming from this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;

        // Fills a two-slot array whose order (Version, then SignedIn) sets the order in which
        // properties are written. Each getter casts the boxed object back to ReadingRuntime before
        // reading the value.
        static JsonPropertyInfo[] ReadingRuntimePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // The setter throws because Version is init-only, so a value can reach the object only
            // through constructor argument 0. With JsonPropertyName null, the JSON name is
            // "Version", or whatever the options' naming policy makes of it.
            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingRuntime),
                Converter = null,
                Getter = static obj => ((ReadingRuntime)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingRuntime).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 0 must describe Version, matching constructor position 0 and the parameter
            // named "Version" below.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            // SignedIn is a nullable bool, so a JSON null or a missing member yields null rather
            // than false.
            var info1 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingRuntime),
                Converter = null,
                Getter = static obj => ((ReadingRuntime)obj).SignedIn,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SignedIn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingRuntime).GetProperty("SignedIn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info1);

            return properties;
        }

        static JsonParameterInfoValues[] ReadingRuntimeCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // This name has to match the property name exactly, so that the constructor
                // argument and the property metadata refer to the same JSON member.
                Name = "Version",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SignedIn",
                ParameterType = typeof(bool?),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }
    /// <summary>
    /// Works the same way as the ReadingRuntime accessor: it gets the metadata from Options once,
    /// then serves the instance cached in _ReadingSecurity.
    /// </summary>
    public JsonTypeInfo<ReadingSecurity> ReadingSecurity => _ReadingSecurity ??= (JsonTypeInfo<ReadingSecurity>)Options.GetTypeInfo(typeof(ReadingSecurity));

#nullable disable annotations // Marked nullable so derived partial can return null (see https://github.com/dotnet/runtime/issues/112896)
    /// <summary>
    /// Builds ReadingSecurity metadata in the same two-branch way as Create_ReadingRuntime, but for
    /// a ten-argument constructor.
    /// </summary>
    private JsonTypeInfo<ReadingSecurity> Create_ReadingSecurity(JsonSerializerOptions options)
#nullable restore
    {
        // When a custom converter for ReadingSecurity is registered in the options, all of the
        // object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ReadingSecurity>(options, out JsonTypeInfo<ReadingSecurity> jsonTypeInfo))
        {
            // Argument order is fixed: UnattendedUpgrades, PendingSecurity (long?),
            // RebootRequired, Firewall (string), Tailscale, UpgradedAt (double?), SshKeysOnly,
            // NpmRule, MemoryGuard, RestartGuard. Every other argument is bool?. The type list
            // passed to GetConstructor must match that signature exactly, or the attribute
            // provider finds no constructor. Reordering constructor parameters therefore needs
            // matching changes in the creator casts, this type list and each parameter Position.
            JsonObjectInfoValues<ReadingSecurity> objectInfo = new JsonObjectInfoValues<ReadingSecurity>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ReadingSecurity((bool?)args[0], (long?)args[1], (bool?)args[2], (string?)args[3], (bool?)args[4], (double?)args[5], (bool?)args[6], (bool?)args[7], (bool?)args[8], (bool?)args[9]),
                PropertyMetadataInitializer = _ => ReadingSecurityPropInit(options),
                ConstructorParameterMetadataInitializer = ReadingSecurityCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ReadingSecurity).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(bool?), typeof(long?), typeof(bool?), typeof(string), typeof(bool?), typeof(double?), typeof(bool?), typeof(bool?), typeof(bool?), typeof(bool?)}, null),
                SerializeHandler = null,
            };

            // Assembles the final ReadingSecurity object metadata from the creator and the
            // initializers against these options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ReadingSecurity>(options, objectInfo);
            // Defers number handling to the options. This matters for PendingSecurity and
            // UpgradedAt, the only numeric members of this type.
            jsonTypeInfo.NumberHandling = default;
        }

        // Tags the result with this context on both branches, as for ReadingRuntime.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;

        static JsonPropertyInfo[] ReadingSecurityPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];

            // Every member here has a throwing setter because it is init-only. Values are supplied
            // only through the constructor, and the getters only read them for writing.
            var info0 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).UnattendedUpgrades,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UnattendedUpgrades",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("UnattendedUpgrades", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 0 holds UnattendedUpgrades, matching args[0].
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info0);
            // PendingSecurity is a nullable Int64. With default number handling, 3 reads as 3L,
            // while "3" or 3.5 makes reading fail unless the options allow numbers in strings or
            // the value is integral.
            var info1 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).PendingSecurity,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PendingSecurity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("PendingSecurity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 1 holds PendingSecurity, matching the (long?)args[1] cast.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long?>(options, info1);
            // RebootRequired, like the other bool? members, accepts only true, false or null from
            // JSON.
            var info2 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).RebootRequired,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RebootRequired",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("RebootRequired", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 2 holds RebootRequired, matching args[2].
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info2);
            // Firewall is the only text member of ReadingSecurity, so any JSON string is accepted
            // as-is and null stays null.
            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).Firewall,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Firewall",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("Firewall", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 3 holds Firewall, matching the (string?)args[3] cast.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
            // Tailscale maps to args[4] and is written fifth.
            var info4 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).Tailscale,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Tailscale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("Tailscale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 4 holds Tailscale.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info4);
            // UpgradedAt is a nullable double, so fractional JSON numbers such as 12.5 are kept
            // exactly as parsed, and integers are widened to double.
            var info5 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).UpgradedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UpgradedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("UpgradedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 5 holds UpgradedAt, matching the (double?)args[5] cast.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info5);
            // SshKeysOnly maps to args[6].
            var info6 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).SshKeysOnly,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SshKeysOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("SshKeysOnly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 6 holds SshKeysOnly.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info6);
            // NpmRule maps to args[7].
            var info7 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).NpmRule,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NpmRule",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("NpmRule", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 7 holds NpmRule.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info7);
            // MemoryGuard maps to args[8].
            var info8 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).MemoryGuard,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MemoryGuard",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("MemoryGuard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot 8 holds MemoryGuard.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info8);
            // RestartGuard is the last member and maps to args[9], the final constructor argument.
            var info9 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ReadingSecurity),
                Converter = null,
                Getter = static obj => ((ReadingSecurity)obj).RestartGuard,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RestartGuard",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ReadingSecurity).GetProperty("RestartGuard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Fills the final slot, so every index from 0 to 9 is set before the array is
            // returned.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);

            // The returned array fixes the write order of all ten ReadingSecurity members.
            return properties;
        }
    }
}
