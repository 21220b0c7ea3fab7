/*
 * Gives System.Text.Json compile-time generated metadata for a fixed set of snapshot, page, record
 * and kept-state types, so they can be read and written without runtime reflection. The class body
 * is left empty because the source generator fills in the other half of this partial class. That
 * generated half includes a type-info property for each listed type, the two array types among
 * them. Each of these shares the options declared below.
 */
using System.Text.Json;

#nullable enable

namespace Valberix.Core;

// The options apply to every listed type. Property names are written in lower snake case, so a
// property called TaskHead becomes "task_head". Reading fails in three cases: a null lands on a
// non-nullable reference, a required constructor parameter is missing, or a number arrives as a
// JSON string such as "5". JSON properties that match no member are ignored. Metadata mode emits
// type metadata only, with no fast-path writer, so the serializer runs its general converters over
// that metadata in both directions.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
    GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileChatPage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileTaskPage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileEnrollment))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileDeviceList))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KnowledgeFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WaitAnswer))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SendReceipt))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlReceipt))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RefusalBody))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PendingRequestRecord))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OutboxLaneRecord))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OutboxEnvelopeRecord))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileAgent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OwnerNeed))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OwnerNeed[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NeedAskedQuestion))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NeedProposal))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NeedProposalChange))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NeedProposalSent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileTaskHead))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileTaskHead[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileChatItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MessageAttachment))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptChats))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptSeen))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptDrafts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptHub))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ComputerAnswer))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptStaged))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptLedger))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptLeftHubs))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TaskEventPage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EndedReading))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EndedBlockList))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EndedBlock))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KeptEndedBlock))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TaskPermission))]
internal sealed partial class CoreJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
}
