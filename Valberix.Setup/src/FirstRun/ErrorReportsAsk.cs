using System.Text.Json.Serialization;

namespace Valberix.Setup.FirstRun;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ErrorReportsAsk))]
[JsonSerializable(typeof(ErrorReportsReceipt))]
public sealed partial class SetupJson : JsonSerializerContext { }

// What we send and what we hear back. The receipt names what the hub did —
// sent, or not — so the screen never announces a send that never happened.
public sealed record ErrorReportsAsk(bool Send);

/// <summary>
/// Read with snake_case keys (ok, request_id, send); all three must be present and request_id
/// non-null, or deserialization throws.
/// </summary>
public sealed record ErrorReportsReceipt(bool Ok, string RequestId, bool Send);
