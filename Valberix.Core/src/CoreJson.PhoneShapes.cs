/*
 * Declares a source-generated System.Text.Json context whose generated metadata covers the phone's
 * wire messages, the field-change ladder shapes and the locally kept store shapes. Each listed
 * type, including the two root array types, is read and written through CoreJson with one shared
 * set of options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

// Snake-case naming maps a property such as TaskId to "task_id". A null in a non-nullable
// reference property fails on read or write. On read, a missing required constructor parameter
// throws JsonException, as does a quoted number like "5", because number handling is strict.
// Unknown JSON fields are skipped. Metadata mode generates type metadata only, with no generated
// fast-path serialization code.
[JsonSourceGenerationOptions(
  PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
  RespectNullableAnnotations = true,
  RespectRequiredConstructorParameters = true,
  NumberHandling = JsonNumberHandling.Strict,
  UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
  GenerationMode = JsonSourceGenerationMode.Metadata)]
// Phone wire shapes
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
// Field-change ladder shapes (PhoneCore)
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
// Kept-body + launch local store shapes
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
