using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

// One typed context for every JSON boundary the core speaks: mobile
// snapshots, mobile/computer wire bodies, ledgers, the request/outbox sets,
// the agent-lane packets. Source-generated so serialization is
// non-reflection and, crucially, publish-safe.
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
