#nullable disable annotations

namespace Valberix.Owner.Reads
{
    public sealed partial class ReadsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamPlacement> Create_TeamPlacement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<TeamPlacement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamPlacement> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<TeamPlacement> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<TeamPlacement>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Reads.TeamPlacement(((string?)args[0]), ((string?)args[1]), ((string?)args[2]), ((global::System.Collections.Generic.IReadOnlyList<string>?)args[3])),
                    PropertyMetadataInitializer = _ => TeamPlacementPropInit(options),
                    ConstructorParameterMetadataInitializer = TeamPlacementCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamPlacement).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, modifiers: null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<TeamPlacement>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TeamPlacementPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {

            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.TeamPlacement),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.TeamPlacement)obj).Machine,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Machine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamPlacement).GetProperty("Machine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.TeamPlacement),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.TeamPlacement)obj).Address,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Address",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamPlacement).GetProperty("Address", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.TeamPlacement),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.TeamPlacement)obj).Runtime,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runtime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamPlacement).GetProperty("Runtime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.TeamPlacement),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.TeamPlacement)obj).SharedWith,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SharedWith",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamPlacement).GetProperty("SharedWith", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>?>(options, info3);

            return properties;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TeamPlacementCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Machine",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Address",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Runtime",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SharedWith",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamReading> Create_TeamReading(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<TeamReading>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamReading> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<TeamReading> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<TeamReading>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Reads.TeamReading(((string?)args[0]), ((string?)args[1]), ((string?)args[2]), ((global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>?)args[3]), ((global::System.Collections.Generic.IReadOnlyDictionary<string, long>?)args[4]), ((global::System.Text.Json.JsonElement?)args[5]), ((global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.TeamMachine>?)args[6]), ((global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.ModelDefault>?)args[7])),
                    PropertyMetadataInitializer = _ => TeamReadingPropInit(options),
                    ConstructorParameterMetadataInitializer = TeamReadingCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamReading).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, long>), typeof(global::System.Text.Json.JsonElement?), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.TeamMachine>), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.ModelDefault>)}, modifiers: null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<TeamReading>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TeamLineCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Agent",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Role",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ReportsTo",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Active",
                ParameterType = typeof(bool?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Can",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SettingsPending",
                ParameterType = typeof(bool?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Placement",
                ParameterType = typeof(global::Valberix.Owner.Reads.TeamPlacement),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Account",
                ParameterType = typeof(global::System.Text.Json.JsonElement?),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Model",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Effort",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Screen",
                ParameterType = typeof(global::Valberix.Owner.Agents.ScreenSettingsInput),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ReportedModel",
                ParameterType = typeof(global::Valberix.Owner.Agents.ReportedModel),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ReportedScreenModel",
                ParameterType = typeof(global::Valberix.Owner.Agents.ReportedModel),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Vault",
                ParameterType = typeof(string),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "VaultGrant",
                ParameterType = typeof(global::Valberix.Owner.Agents.VaultGrant),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "VaultCreate",
                ParameterType = typeof(bool?),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "VaultCreateGrant",
                ParameterType = typeof(global::Valberix.Owner.Agents.VaultGrant),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RuntimeSwitch",
                ParameterType = typeof(global::Valberix.Owner.Agents.RuntimeSwitch),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Boxes",
                ParameterType = typeof(global::Valberix.Owner.Agents.AgentBoxes),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Expertise",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Spelling",
                ParameterType = typeof(string),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        /// <summary>Gets the JSON-serializable type metadata for <see cref="TeamPlacement"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamPlacement> TeamPlacement => _TeamPlacement ?? (_TeamPlacement = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamPlacement>)Options.GetTypeInfo(typeof(TeamPlacement)));

        /// <summary>Gets the JSON-serializable type metadata for <see cref="TeamReading"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamReading> TeamReading => _TeamReading ?? (_TeamReading = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TeamReading>)Options.GetTypeInfo(typeof(TeamReading)));
    }
}
#nullable restore
