/*
 * Declares a System.Text.Json source-generated serializer context that provides compile-time type
 * metadata for the listed vault body types, a raw JsonDocument, and string-keyed dictionaries of
 * strings and of longs, so JsonSerializer can handle them without runtime reflection.
 */
namespace Valberix.Owner.Vault
{
    // Property names map to lower snake case (KeyId becomes "key_id"), null properties are left
    // out when writing, and numbers must be real JSON numbers, so a quoted "5" for a long fails.
    // Metadata mode generates type info only, not fast-path writers.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonDocument))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, long>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.AddBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.IntakeBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.SignedBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.GrantBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.AnswerBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Vault.RecoveryCopyBody))]
    internal sealed partial class VaultJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
