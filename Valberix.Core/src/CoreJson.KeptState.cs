using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// The source-generated JSON context for the mobile, outbox and kept-state
/// types. Property names are written in lower snake case.
/// </summary>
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
internal sealed partial class CoreJson : JsonSerializerContext;
