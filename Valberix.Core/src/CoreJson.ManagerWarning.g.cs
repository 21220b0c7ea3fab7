#nullable enable annotations

using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core
{
    internal sealed partial class CoreJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Valberix.Core.ManagerWarning> Create_ManagerWarning(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.ManagerWarning>(options, out JsonTypeInfo<global::Valberix.Core.ManagerWarning>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Valberix.Core.ManagerWarning> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ManagerWarning((string)args[0], (double)args[1]),
                    PropertyMetadataInitializer = _ => ManagerWarningPropInit(options),
                    ConstructorParameterMetadataInitializer = ManagerWarningCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ManagerWarning).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new Type[] { typeof(string), typeof(double) }, modifiers: null),
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ManagerWarningPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.ManagerWarning),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.ManagerWarning)obj).Kind,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.ManagerWarning).GetProperty("Kind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null)
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.ManagerWarning),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.ManagerWarning)obj).Since,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Since",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.ManagerWarning).GetProperty("Since", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), System.Array.Empty<Type>(), modifiers: null)
            });

            return properties;
        }

        private static JsonParameterInfoValues[] ManagerWarningCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Since",
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            }
        };

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<global::Valberix.Core.MessageAttachment> MessageAttachment
        {
            get => _MessageAttachment ??= (JsonTypeInfo<global::Valberix.Core.MessageAttachment>)Options.GetTypeInfo(typeof(global::Valberix.Core.MessageAttachment));
        }

        private JsonTypeInfo<global::Valberix.Core.MessageAttachment> Create_MessageAttachment(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Core.MessageAttachment>(options, out JsonTypeInfo<global::Valberix.Core.MessageAttachment>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Valberix.Core.MessageAttachment> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new MessageAttachment((long)args[0], (string)args[1], (string)args[2], (long)args[3], (string)args[4], (double)args[5], (AttachmentKept)args[6]),
                    PropertyMetadataInitializer = _ => MessageAttachmentPropInit(options),
                    ConstructorParameterMetadataInitializer = MessageAttachmentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(MessageAttachment).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new Type[] { typeof(long), typeof(string), typeof(string), typeof(long), typeof(string), typeof(double), typeof(AttachmentKept) }, modifiers: null),
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] MessageAttachmentPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[10];

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Id,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(long), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Name,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null)
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Mime,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Mime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null)
            });
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Size,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Size", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(long), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Sha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Sha256", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null)
            });
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Created,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Created",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Created", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::Valberix.Core.AttachmentKept>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Kept,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kept",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Kept", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(AttachmentKept), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).IsImage,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsImage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("IsImage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::Valberix.Core.FileSymbol>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).Symbol,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("Symbol", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(FileSymbol), System.Array.Empty<Type>(), modifiers: null)
            });

            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Core.MessageAttachment),
                Converter = null,
                Getter = static obj => ((global::Valberix.Core.MessageAttachment)obj).IsValid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsValid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Core.MessageAttachment).GetProperty("IsValid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), System.Array.Empty<Type>(), modifiers: null)
            });

            return properties;
        }

        private static JsonParameterInfoValues[] MessageAttachmentCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Mime",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Size",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Created",
                ParameterType = typeof(double),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null
                , IsNullable = false
            },
            new()
            {
                Name = "Kept",
                ParameterType = typeof(global::Valberix.Core.AttachmentKept),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null
                , IsNullable = true
            }
        };

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<global::Valberix.Core.MobileAgent> MobileAgent
        {
            get => _MobileAgent ??= (JsonTypeInfo<global::Valberix.Core.MobileAgent>)Options.GetTypeInfo(typeof(global::Valberix.Core.MobileAgent));
        }
    }
}
