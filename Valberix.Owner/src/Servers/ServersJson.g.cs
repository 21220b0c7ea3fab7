using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Owner.Servers
{
    internal sealed partial class ServersJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] CapacityReportPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CapacityReport),
                Converter = null,
                Getter = static obj => ((CapacityReport)obj).Db,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                NumberHandling = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                PropertyName = "Db",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CapacityReport).GetProperty("Db", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CapacityReport),
                Converter = null,
                Getter = static obj => ((CapacityReport)obj).Time,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                NumberHandling = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                PropertyName = "Time",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CapacityReport).GetProperty("Time", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CapacityReport),
                Converter = null,
                Getter = static obj => ((CapacityReport)obj).StaleAfter,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                NumberHandling = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                PropertyName = "StaleAfter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CapacityReport).GetProperty("StaleAfter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<IReadOnlyList<CapacityAccount>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CapacityReport),
                Converter = null,
                Getter = static obj => ((CapacityReport)obj).Accounts,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                NumberHandling = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                PropertyName = "Accounts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CapacityReport).GetProperty("Accounts", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<CapacityAccount>), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<IReadOnlyList<CapacityAgent>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CapacityReport),
                Converter = null,
                Getter = static obj => ((CapacityReport)obj).Agents,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                NumberHandling = default,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                PropertyName = "Agents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CapacityReport).GetProperty("Agents", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<CapacityAgent>), Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            return properties;
        }

        private static JsonParameterInfoValues[] CapacityReportCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Db",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Time",
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "StaleAfter",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Accounts",
                ParameterType = typeof(IReadOnlyList<CapacityAccount>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Agents",
                ParameterType = typeof(IReadOnlyList<CapacityAgent>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary />
        public JsonTypeInfo<CapacityRoute> CapacityRoute
        {
            get => _CapacityRoute ??= (JsonTypeInfo<CapacityRoute>)Options.GetTypeInfo(typeof(CapacityRoute));
        }

        private JsonTypeInfo<CapacityRoute> Create_CapacityRoute(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CapacityRoute>(options, out JsonTypeInfo<CapacityRoute> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<CapacityRoute>
                {
                    ObjectWithParameterizedConstructorCreator = static args => new CapacityRoute(
                        (string)args[0],
                        (bool)args[1],
                        (string)args[2],
                        (string)args[3],
                        (string)args[4],
                        (double?)args[5],
                        (string)args[6],
                        (double?)args[7],
                        (double?)args[8],
                        (string)args[9],
                        (double?)args[10]),
                    PropertyMetadataInitializer = _ => CapacityRoutePropInit(options),
                    ConstructorParameterMetadataInitializer = CapacityRouteCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(CapacityRoute).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[]{typeof(string), typeof(bool), typeof(string), typeof(string), typeof(string), typeof(double?), typeof(string), typeof(double?), typeof(double?), typeof(string), typeof(double?)}, null),
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CapacityRoute>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
