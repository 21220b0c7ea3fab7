using System.Text.Json.Serialization;
using Valberix.Core.Control;
using Valberix.Core.Staff;
using FleetTask = Valberix.Core.FleetParse.FleetTask;
using HeldComputer = Valberix.Core.Control.ComputerLink.HeldComputer;

namespace Valberix.Core;

/// <summary>The app's one serialization path (no reflection). The wire is
/// snake_case: wire-named record fields map by policy (agent_id, device_id,
/// sent_at…). Unknown fields are ignored on read; numbers are read strictly.</summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
// Deserialized surfaces.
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
// Composite disk routes.
[JsonSerializable(typeof(KeptSnapshot))]
[JsonSerializable(typeof(KeptChats))]
[JsonSerializable(typeof(KeptSeen))]
[JsonSerializable(typeof(KeptDrafts))]
[JsonSerializable(typeof(KeptHub))]
[JsonSerializable(typeof(ComputerAnswer))]
[JsonSerializable(typeof(KeptStaged))]
[JsonSerializable(typeof(KeptLedger))]
[JsonSerializable(typeof(KeptLeftHubs))]
// Fleet task reads.
[JsonSerializable(typeof(TaskEventPage))]
// Ended-block reads.
[JsonSerializable(typeof(EndedReading))]
[JsonSerializable(typeof(EndedBlockList))]
[JsonSerializable(typeof(EndedBlock))]
[JsonSerializable(typeof(KeptEndedBlock))]
[JsonSerializable(typeof(TaskPermission))]
internal sealed partial class CoreJson : JsonSerializerContext { }
