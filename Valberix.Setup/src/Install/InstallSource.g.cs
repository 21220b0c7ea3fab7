namespace Valberix.Setup.Install
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Valberix.Setup.Install.VerifyCheck>))]
    internal sealed partial class InstallJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
