using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// A 4xx/5xx answer's JSON: the error, and where given the sign-in refusal
/// and the code of why something was refused.
/// </summary>
internal sealed record RefusalBody(
    [property: JsonPropertyName("error")] string Error = null,
    [property: JsonPropertyName("auth")] string Auth = null,
    [property: JsonPropertyName("code")] string Code = null);
