/*
 * Declares a System.Text.Json source-generated serializer context that builds compile-time
 * metadata for the listed root types, so callers can use the typed properties on CoreJson.Default
 * instead of reflection. Nullable annotations are on for this file while nullable warnings are
 * off.
 */
#nullable enable annotations
#nullable disable warnings

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core
{
    // Metadata mode generates type contracts only, with no fast-path writers. Property names are
    // written and matched in lower snake case, so a property PendingCount maps to "pending_count".
    // Strict number handling rejects numbers sent as JSON strings, such as "5". Unknown JSON
    // properties are skipped rather than failing. When reading, a JSON null for a non-nullable
    // reference property or a missing required constructor parameter raises JsonException. The two
    // array entries get their own named context properties, such as OwnerNeedArray, so those
    // arrays can be serialized directly as roots.
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true)]
    [JsonSerializable(typeof(global::Valberix.Core.MobileSnapshot))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileChatPage))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileTaskPage))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileEnrollment))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileDeviceList))]
    [JsonSerializable(typeof(global::Valberix.Core.KnowledgeFile))]
    [JsonSerializable(typeof(global::Valberix.Core.WaitAnswer))]
    [JsonSerializable(typeof(global::Valberix.Core.SendReceipt))]
    [JsonSerializable(typeof(global::Valberix.Core.ControlReceipt))]
    [JsonSerializable(typeof(global::Valberix.Core.RefusalBody))]
    [JsonSerializable(typeof(global::Valberix.Core.PendingRequestRecord))]
    [JsonSerializable(typeof(global::Valberix.Core.OutboxLaneRecord))]
    [JsonSerializable(typeof(global::Valberix.Core.OutboxEnvelopeRecord))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileAgent))]
    [JsonSerializable(typeof(global::Valberix.Core.OwnerNeed))]
    [JsonSerializable(typeof(global::Valberix.Core.OwnerNeed[]))]
    [JsonSerializable(typeof(global::Valberix.Core.NeedAskedQuestion))]
    [JsonSerializable(typeof(global::Valberix.Core.NeedProposal))]
    [JsonSerializable(typeof(global::Valberix.Core.NeedProposalChange))]
    [JsonSerializable(typeof(global::Valberix.Core.NeedProposalSent))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileTaskHead))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileTaskHead[]))]
    [JsonSerializable(typeof(global::Valberix.Core.MobileChatItem))]
    [JsonSerializable(typeof(global::Valberix.Core.MessageAttachment))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptSnapshot))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptChats))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptSeen))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptDrafts))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptHub))]
    [JsonSerializable(typeof(global::Valberix.Core.ComputerAnswer))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptStaged))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptLedger))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptLeftHubs))]
    [JsonSerializable(typeof(global::Valberix.Core.TaskEventPage))]
    [JsonSerializable(typeof(global::Valberix.Core.EndedReading))]
    [JsonSerializable(typeof(global::Valberix.Core.EndedBlockList))]
    [JsonSerializable(typeof(global::Valberix.Core.EndedBlock))]
    [JsonSerializable(typeof(global::Valberix.Core.KeptEndedBlock))]
    [JsonSerializable(typeof(global::Valberix.Core.TaskPermission))]
    internal sealed partial class CoreJson : JsonSerializerContext
    {
    }
}
