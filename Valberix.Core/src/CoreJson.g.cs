namespace Valberix.Core;

internal sealed partial class CoreJson : System.Text.Json.Serialization.JsonSerializerContext
{
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ControlReceiptPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Ok,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Ok",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null),
        };
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).RequestId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "RequestId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("RequestId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), [], null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Client,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Client",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Client", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), [], null),
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Replayed,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Replayed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Replayed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);
        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Changed,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Changed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Changed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), [], null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, info4);
        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Valberix.Core.TaskSteer>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Steer,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Steer",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Steer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Valberix.Core.TaskSteer), [], null),
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Valberix.Core.TaskSteer>(options, info5);
        var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Valberix.Core.TaskHold>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Hold,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Hold",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Hold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Valberix.Core.TaskHold), [], null),
        };
        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Valberix.Core.TaskHold>(options, info6);
        var info7 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Need,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Need",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Need", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long?), [], null),
        };
        properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info7);
        var info8 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<Valberix.Core.NeedMessage>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = static obj => ((Valberix.Core.ControlReceipt)obj).Talk,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Talk",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("Talk", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<Valberix.Core.NeedMessage>), [], null),
        };
        properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<Valberix.Core.NeedMessage>>(options, info8);
        var info9 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Valberix.Core.ControlReceipt),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "ChangedFlag",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Valberix.Core.ControlReceipt).GetProperty("ChangedFlag", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean?), [], null),
        };
        properties[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);
        return properties;
    }
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ControlReceiptCtorParamInit()
    {
        return [
            new()
            {
                Name = "Ok",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RequestId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Client",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Replayed",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Changed",
                ParameterType = typeof(global::System.Text.Json.JsonElement?),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Steer",
                ParameterType = typeof(Valberix.Core.TaskSteer),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Hold",
                ParameterType = typeof(Valberix.Core.TaskHold),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Need",
                ParameterType = typeof(long?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Talk",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<Valberix.Core.NeedMessage>),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }];
    }
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Valberix.Core.EndedBlock> EndedBlock { get => _EndedBlock ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<Valberix.Core.EndedBlock>)Options.GetTypeInfo(typeof(Valberix.Core.EndedBlock)); }
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Valberix.Core.EndedBlock> Create_EndedBlock(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Valberix.Core.EndedBlock>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<Valberix.Core.EndedBlock> jsonTypeInfo))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Valberix.Core.EndedBlock>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new Valberix.Core.EndedBlock((string)args[0], (long)args[1], (string)args[2], (global::System.Collections.Generic.IReadOnlyList<Valberix.Core.MobileTaskHead>)args[3]),
                PropertyMetadataInitializer = _ => EndedBlockPropInit(options),
                ConstructorParameterMetadataInitializer = EndedBlockCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(Valberix.Core.EndedBlock).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [typeof(string), typeof(long), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<Valberix.Core.MobileTaskHead>)], null),
                SerializeHandler = null
            };

            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Valberix.Core.EndedBlock>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
