using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Owner.Reads;

/// <summary>
/// AOT-safe JSON source generation context for Valberix.Owner.Reads.
/// </summary>
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.ServerList))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MachineList))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.TeamReading))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.ServerJob))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MachineStatus))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MachineVerification))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.JoinAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.JoinCode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MoveAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MoveReceipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.RenameAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.RespellAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.RenameReceipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.SignInAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.SignInCode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.MachineReceipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.CheckAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.CheckReceipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.ActivationAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.ActivationReceipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.AgentAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.AccountAgentAsk))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.ServerAgentReceipt))]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
public sealed partial class ReadsJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    private static JsonPropertyInfo[] TeamLinePropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[25];
        var property1_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Agent,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Agent",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Agent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property1_init);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var property2_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Role,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Role",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Role", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property2_init);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var property3_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).ReportsTo,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReportsTo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("ReportsTo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property3_init);
        var property4_init = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Active,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Active",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, property4_init);
        var property5_init = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Can,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Can",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Can", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, property5_init);
        var property6_init = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).SettingsPending,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SettingsPending",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("SettingsPending", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, property6_init);
        var property7_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Title,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Title",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Title", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property7_init);
        var property8_init = new JsonPropertyInfoValues<global::Valberix.Owner.Reads.TeamPlacement>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Placement,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Placement",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Placement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Reads.TeamPlacement), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Reads.TeamPlacement>(options, property8_init);
        var property9_init = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Account,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Account",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Account", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, property9_init);
        var property10_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Model,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Model",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Model", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property10_init);
        var property11_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Effort,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Effort",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Effort", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property11_init);
        var property12_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.ScreenSettingsInput>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Screen,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Screen",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Screen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.ScreenSettingsInput), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.ScreenSettingsInput>(options, property12_init);
        var property13_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.ReportedModel>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).ReportedModel,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReportedModel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("ReportedModel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.ReportedModel), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.ReportedModel>(options, property13_init);
        var property14_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.ReportedModel>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).ReportedScreenModel,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReportedScreenModel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("ReportedScreenModel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.ReportedModel), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.ReportedModel>(options, property14_init);
        var property15_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Vault,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Vault",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Vault", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property15_init);
        var property16_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.VaultGrant>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).VaultGrant,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "VaultGrant",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("VaultGrant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.VaultGrant), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.VaultGrant>(options, property16_init);
        var property17_init = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).VaultCreate,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "VaultCreate",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("VaultCreate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, property17_init);
        var property18_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.VaultGrant>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).VaultCreateGrant,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "VaultCreateGrant",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("VaultCreateGrant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.VaultGrant), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.VaultGrant>(options, property18_init);
        var property19_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.RuntimeSwitch>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).RuntimeSwitch,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RuntimeSwitch",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("RuntimeSwitch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.RuntimeSwitch), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.RuntimeSwitch>(options, property19_init);
        var property20_init = new JsonPropertyInfoValues<global::Valberix.Owner.Agents.AgentBoxes>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Boxes,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Boxes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Boxes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Valberix.Owner.Agents.AgentBoxes), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Agents.AgentBoxes>(options, property20_init);
        var property21_init = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Expertise,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Expertise",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Expertise", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, property21_init);
        var property22_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = static obj => ((global::Valberix.Owner.Reads.TeamLine)obj).Spelling,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Spelling",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("Spelling", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property22_init);
        var property23_init = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AccountId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("AccountId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, property23_init);
        var property24_init = new JsonPropertyInfoValues<object>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Identity",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => null,
        };
        properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object>(options, property24_init);
        properties[23].IsGetNullable = false;
        var property25_init = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Valberix.Owner.Reads.TeamLine),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SharesMachine",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.TeamLine).GetProperty("SharesMachine", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, property25_init);
        return properties;
    }
}
