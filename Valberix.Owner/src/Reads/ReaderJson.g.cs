namespace Valberix.Owner.Reads
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]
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
    public sealed partial class ReadsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
