/*
 * Declares a source-generated System.Text.Json context that supplies serialization metadata for
 * the listed snapshot, chat, task, outbox, kept-state, need and ended-block types. Callers can
 * pass its generated type info to JsonSerializer so these types are handled without
 * reflection-based metadata.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

// Property names become lowercase snake_case, for example a property named SentAt would be written
// as sent_at. During reading, a null in a non-nullable member or a missing required constructor
// parameter throws, quoted numbers are rejected, and unknown JSON properties are skipped. Metadata
// mode generates type info only, with no fast-path serialization code.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(MobileSnapshot))]
[JsonSerializable(typeof(MobileChatPage))]
[JsonSerializable(typeof(MobileTaskPage))]
[JsonSerializable(typeof(MobileEnrollment))]
[JsonSerializable(typeof(MobileDeviceList))]
[JsonSerializable(typeof(KnowledgeFile))]
[JsonSerializable(typeof(WaitAnswer))]
[JsonSerializable(typeof(SendReceipt))]
[JsonSerializable(typeof(ControlReceipt))]
[JsonSerializable(typeof(RefusalBody))]
[JsonSerializable(typeof(PendingRequestRecord))]
[JsonSerializable(typeof(OutboxLaneRecord))]
[JsonSerializable(typeof(OutboxEnvelopeRecord))]
[JsonSerializable(typeof(MobileAgent))]
[JsonSerializable(typeof(OwnerNeed))]
[JsonSerializable(typeof(OwnerNeed[]))]
[JsonSerializable(typeof(NeedAskedQuestion))]
[JsonSerializable(typeof(NeedProposal))]
[JsonSerializable(typeof(NeedProposalChange))]
[JsonSerializable(typeof(NeedProposalSent))]
[JsonSerializable(typeof(MobileTaskHead))]
[JsonSerializable(typeof(MobileTaskHead[]))]
[JsonSerializable(typeof(MobileChatItem))]
[JsonSerializable(typeof(MessageAttachment))]
[JsonSerializable(typeof(KeptSnapshot))]
[JsonSerializable(typeof(KeptChats))]
[JsonSerializable(typeof(KeptSeen))]
[JsonSerializable(typeof(KeptDrafts))]
[JsonSerializable(typeof(KeptHub))]
[JsonSerializable(typeof(ComputerAnswer))]
[JsonSerializable(typeof(KeptStaged))]
[JsonSerializable(typeof(KeptLedger))]
[JsonSerializable(typeof(KeptLeftHubs))]
[JsonSerializable(typeof(TaskEventPage))]
[JsonSerializable(typeof(EndedReading))]
[JsonSerializable(typeof(EndedBlockList))]
[JsonSerializable(typeof(EndedBlock))]
[JsonSerializable(typeof(KeptEndedBlock))]
[JsonSerializable(typeof(TaskPermission))]
internal sealed partial class CoreJson : JsonSerializerContext
{
}
