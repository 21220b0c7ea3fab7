/*
 * Declares a System.Text.Json source-generated serializer context that supplies compile-time
 * metadata for the registered snapshot, page, receipt, record and kept-state types, so callers
 * read and write them through CoreJson. The source generator fills in the partial class body,
 * creating a JsonTypeInfo property per registered type to pass to the JsonSerializer overloads
 * that take one. A type not named in a JsonSerializable attribute has no metadata here, so a new
 * model type must be registered before this context can handle it. OwnerNeed[] and
 * MobileTaskHead[] are registered apart from their element types so that those arrays can also be
 * serialized as root values. Being internal and sealed, the context can only be used inside this
 * assembly, and because it implements IJsonTypeInfoResolver it can be given wherever serializer
 * options expect a resolver.
 */
namespace Valberix.Core
{
    // Metadata mode emits only type metadata, so reading and writing run through the serializer's
    // metadata-driven converters rather than through generated fast-path writers. The snake-case
    // policy lowercases names and joins words with underscores, so a property PendingRequest is
    // written and read as pending_request. Nullable annotations and required constructor
    // parameters are enforced: a null for a non-nullable member, or a missing constructor argument
    // that has no default, makes deserialization throw JsonException. Strict number handling
    // rejects numbers written as quoted strings, and JSON properties that match no member are
    // skipped without error.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileChatPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileTaskPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileEnrollment))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileDeviceList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KnowledgeFile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.WaitAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.SendReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.ControlReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.RefusalBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.PendingRequestRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.OutboxLaneRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.OutboxEnvelopeRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileAgent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.OwnerNeed))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.OwnerNeed[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.NeedAskedQuestion))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.NeedProposal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.NeedProposalChange))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.NeedProposalSent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileTaskHead))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileTaskHead[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MobileChatItem))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.MessageAttachment))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptChats))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptSeen))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptDrafts))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptHub))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.ComputerAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptStaged))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptLedger))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptLeftHubs))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.TaskEventPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.EndedReading))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.EndedBlockList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.EndedBlock))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.KeptEndedBlock))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Core.TaskPermission))]
    internal sealed partial class CoreJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
