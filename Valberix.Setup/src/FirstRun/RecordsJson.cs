namespace Valberix.Setup.FirstRun
{
    using System.Text.Json.Serialization;
    using Valberix.Setup.Install;

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
        UseStringEnumConverter = true,
        Converters = new[] { typeof(MillisecondsConverter) },
        GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(BuildRecord))]
    [JsonSerializable(typeof(InstallRecord))]
    public sealed partial class RecordsJson : JsonSerializerContext
    {
    }
}
