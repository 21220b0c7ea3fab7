#pragma warning disable CS0162
#nullable disable annotations
#nullable disable warnings
namespace Valberix.Core
{
    internal sealed partial class CoreJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] KeptFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).RequestId;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RequestId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("RequestId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).Name;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).Mime;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Mime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("Mime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).Size;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("Size", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Valberix.Core.MessageAttachment> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Valberix.Core.MessageAttachment>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).File;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "File",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("File", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Valberix.Core.MessageAttachment), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).Failure;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Failure",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("Failure", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).AppZip;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AppZip",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("AppZip", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptFile),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptFile)obj).Place;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Place",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptFile).GetProperty("Place", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] KeptFileCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RequestId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Mime",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Size",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "File",
                ParameterType = typeof(global::Valberix.Core.MessageAttachment),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Failure",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AppZip",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Place",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptHub> KeptHub
        {
            get => _KeptHub ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptHub>)Options.GetTypeInfo(typeof(global::Valberix.Core.KeptHub));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptHub> Create_KeptHub(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.KeptHub>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptHub> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Core.KeptHub> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Core.KeptHub>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Core.KeptHub((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => KeptHubPropInit(options),
                    ConstructorParameterMetadataInitializer = KeptHubCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptHub).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(string) }, null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Valberix.Core.KeptHub>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] KeptHubPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptHub),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptHub)obj).Hub;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Hub",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptHub).GetProperty("Hub", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.KeptHub),
                Converter = null,
                Getter = static obj =>
                {
                    return ((global::Valberix.Core.KeptHub)obj).Role;
                }
                ,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                }
                ,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptHub).GetProperty("Role", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] KeptHubCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Hub",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Role",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptLedger> KeptLedger
        {
            get => _KeptLedger ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptLedger>)Options.GetTypeInfo(typeof(global::Valberix.Core.KeptLedger));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptLedger> Create_KeptLedger(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.KeptLedger>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Core.KeptLedger> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Core.KeptLedger> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Core.KeptLedger>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Core.KeptLedger((global::System.Collections.Generic.Dictionary<string, long>)args[0], (global::System.Collections.Generic.Dictionary<string, string>)args[1]),
                    PropertyMetadataInitializer = _ => KeptLedgerPropInit(options),
                    ConstructorParameterMetadataInitializer = KeptLedgerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Core.KeptLedger).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Collections.Generic.Dictionary<string, long>), typeof(global::System.Collections.Generic.Dictionary<string, string>) }, null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Valberix.Core.KeptLedger>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#nullable restore
