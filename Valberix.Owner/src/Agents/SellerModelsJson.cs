using System.Text.Json.Serialization;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Agents;

/// <summary>
/// The served-list formats the seller's model door parses. The OpenAI-style
/// <c>data</c> list keys its rows by <c>id</c>; Ollama's native
/// <c>models</c> list keys them by <c>name</c>.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SellerDataList))]
[JsonSerializable(typeof(SellerOllamaList))]
internal sealed partial class SellerModelsJson : JsonSerializerContext;
