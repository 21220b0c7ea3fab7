/*
 * Supplies System.Text.Json source-generation metadata for two read-only types, VerificationItem
 * and TeamReading, on the partial ReadsJson context. The VerificationItem property caches the type
 * info that Options resolves for that type. Create_VerificationItem builds object metadata that
 * deserializes through a seven-argument constructor. TeamReadingPropInit and
 * TeamReadingCtorParamInit together describe TeamReading. Its nine properties are written through
 * getters. On read, JSON members are matched by name to eight constructor parameters, since the
 * setters of the init-only properties throw. Manager has no setter and no constructor parameter,
 * so it only goes out on write.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

public sealed partial class ReadsJson : JsonSerializerContext
{
    /// <summary>
    /// The ??= stores the first result of Options.GetTypeInfo in _VerificationItem, so later reads
    /// return the cached instance without asking the options again.
    /// </summary>
    public JsonTypeInfo<VerificationItem> VerificationItem
    {
        get => _VerificationItem ??= (JsonTypeInfo<VerificationItem>)Options.GetTypeInfo(typeof(VerificationItem));
    }

    /// <summary>
    /// Builds the metadata for VerificationItem. Any path that returns from here sets
    /// OriginatingResolver to this context.
    /// </summary>
    private JsonTypeInfo<VerificationItem> Create_VerificationItem(JsonSerializerOptions options)
    {
        // When the options register a runtime custom converter for VerificationItem, this call
        // supplies a type info built around that converter. The object metadata below is then
        // skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<VerificationItem>(options, out JsonTypeInfo<VerificationItem> jsonTypeInfo))
        {
            // ObjectCreator is null, so instances come only from the parameterized creator, which
            // casts args by index 0 to 6. The casts, the types array in
            // ConstructorAttributeProviderFactory and the positions in
            // VerificationItemCtorParamInit must all follow the same parameter order. A mismatch
            // fails with an InvalidCastException or binds values to the wrong parameter.
            JsonObjectInfoValues<VerificationItem> objectInfo = new JsonObjectInfoValues<VerificationItem>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = args => new VerificationItem((string)args[0], (string)args[1], (string)args[2], (string)args[3], (bool?)args[4], (JsonElement?)args[5], (JsonElement?)args[6]),
                PropertyMetadataInitializer = _ => VerificationItemPropInit(options),
                ConstructorParameterMetadataInitializer = VerificationItemCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(VerificationItem).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: [typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool?), typeof(JsonElement?), typeof(JsonElement?)], modifiers: null),
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<VerificationItem>(options, objectInfo);
            // Null leaves number handling to whatever the JsonSerializerOptions specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set in both branches, so even a converter-based type info is tied back to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Describes the nine TeamReading properties. Array order is the order in which members are
    /// written, since none of them carries an explicit JsonPropertyName.
    /// </summary>
    private static JsonPropertyInfo[] TeamReadingPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        // Db is init-only, so the setter throws if invoked. On read, Db arrives through
        // constructor parameter 0, which shares its name.
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Db,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Db",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Db", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // With both flags false, a null Db is rejected when the options respect nullable
        // annotations. Otherwise the flags have no effect.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Same init-only pattern as Db. Revision is filled from constructor parameter 1.
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Revision,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Revision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Same non-null marking as Db, applied to Revision.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Sha256 follows the same pattern and is filled from constructor parameter 2.
        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Sha256,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Sha256",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Sha256", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        // Same non-null marking, applied to Sha256.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Lines is a read-only list of TeamLine. Its elements use whatever metadata the options
        // resolve for TeamLine, because no converter is given here.
        var info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<TeamLine>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Lines,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Lines",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Lines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<TeamLine>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<TeamLine>>(options, info3);
        // Marked non-null like the string properties, so with nullable annotations respected, a
        // JSON null for Lines is rejected.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // OpenTasks maps string keys to long counts. With NumberHandling null, values must be JSON
        // numbers unless the options allow quoted numbers.
        var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).OpenTasks,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OpenTasks",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("OpenTasks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, long>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>(options, info4);
        // Non-null marking again. A missing OpenTasks on read still depends on
        // constructor-parameter handling, not on this flag.
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        // Accounts is a nullable JsonElement, so its JSON subtree is kept raw rather than bound to
        // a type.
        var info5 = new JsonPropertyInfoValues<JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Accounts,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Accounts",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Accounts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(JsonElement?), global::System.Array.Empty<global::System.Type>(), null),
        };

        // No nullability flags are set for Accounts, Machines or DefaultModels. This matches their
        // nullable constructor parameters, and null passes in both directions.
        properties[5] = JsonMetadataServices.CreatePropertyInfo<JsonElement?>(options, info5);

        // A new LenientMachinesConverter, passed through ExpandConverter with the options,
        // replaces the default dictionary handling for Machines on both read and write.
        var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, TeamMachine>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = ExpandConverter(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, TeamMachine>), new LenientMachinesConverter(), options, true),
            Getter = static obj => ((TeamReading)obj).Machines,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Machines",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Machines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, TeamMachine>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, TeamMachine>>(options, info6);

        // DefaultModels gets the same treatment, using a LenientDefaultModelsConverter instance
        // for the dictionary of ModelDefault values.
        var info7 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, ModelDefault>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = ExpandConverter(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, ModelDefault>), new LenientDefaultModelsConverter(), options, true),
            Getter = static obj => ((TeamReading)obj).DefaultModels,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DefaultModels",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("DefaultModels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, ModelDefault>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, ModelDefault>>(options, info7);

        // Manager has a null Setter and no matching entry in TeamReadingCtorParamInit. It is
        // serialized from its getter, and a Manager member in incoming JSON is not bound.
        var info8 = new JsonPropertyInfoValues<TeamLine>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(TeamReading),
            Converter = null,
            Getter = static obj => ((TeamReading)obj).Manager,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Manager",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(TeamReading).GetProperty("Manager", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(TeamLine), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[8] = JsonMetadataServices.CreatePropertyInfo<TeamLine>(options, info8);

        // The returned array is indexed 0 to 8 as filled above. The constructor parameters pair
        // with these entries by name, not by index.
        return properties;
    }

    /// <summary>
    /// Position values 0 to 7 must match the TeamReading constructor's parameter order, because the
    /// runtime places each value into the argument array at that index. The first five have no
    /// default and are marked non-nullable. Accounts, Machines and DefaultModels default to null,
    /// so leaving them out of the JSON yields null arguments.
    /// </summary>
    private static JsonParameterInfoValues[] TeamReadingCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // Db occupies argument slot 0. Renaming the constructor parameter or the property
            // without updating this name breaks the name match used on read.
            Name = "Db",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Revision",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Sha256",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Lines",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<TeamLine>),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "OpenTasks",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, long>),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Accounts",
            ParameterType = typeof(JsonElement?),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Machines",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, TeamMachine>),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new JsonParameterInfoValues
        {
            Name = "DefaultModels",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, ModelDefault>),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };
}
