using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>
/// System.Text.Json metadata for the model account writes of <see cref="ModelAccountsClient"/>, with
/// the wire rules of the other owner contexts.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(SaveAccountAsk))]
[JsonSerializable(typeof(DeleteAccountAsk))]
[JsonSerializable(typeof(ModelAccountReceipt))]
internal sealed partial class ModelAccountsJson : JsonSerializerContext;
