using System.Net.Sockets;
using System.Text.Json.Serialization;
using Valberix.Core.Http;

namespace Valberix.Owner.Reads;

// Reads fail on a JSON null for a non-nullable member, a missing constructor parameter, or a
// number sent as a string, while fields the shapes lack are ignored. Wire names are lower
// snake_case, so a property like JoinCode maps to join_code and renaming one changes the JSON
// name. Metadata mode pre-generates type info used by both reads and writes.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ServerList))]
[JsonSerializable(typeof(MachineList))]
[JsonSerializable(typeof(TeamReading))]
[JsonSerializable(typeof(ServerJob))]
[JsonSerializable(typeof(MachineStatus))]
// The same engines.v1.* shapes, minus owner_id — /owner never sends one.
[JsonSerializable(typeof(MachineVerification))]
[JsonSerializable(typeof(JoinAsk))]
[JsonSerializable(typeof(JoinCode))]
[JsonSerializable(typeof(MoveAsk))]
[JsonSerializable(typeof(MoveReceipt))]
// The team-name iteration, minus owner_id — /owner never sends one.
[JsonSerializable(typeof(RenameAsk))]
[JsonSerializable(typeof(RespellAsk))]
[JsonSerializable(typeof(RenameReceipt))]
// The engines.v1.team_runtime_sign_in shapes, minus owner_id — /owner
// never sends one.
[JsonSerializable(typeof(SignInAsk))]
[JsonSerializable(typeof(SignInCode))]
// The approval receipts, minus owner_id — /owner never sends one.
[JsonSerializable(typeof(MachineReceipt))]
// The manual re-check (machine.check).
[JsonSerializable(typeof(CheckAsk))]
[JsonSerializable(typeof(CheckReceipt))]
// The engine-disable toggle (machine.activation).
[JsonSerializable(typeof(ActivationAsk))]
[JsonSerializable(typeof(ActivationReceipt))]
// The two agent reads round-trip, minus owner_id — /owner never sends
// one. The share's verdict lives on the status shape: enabled, scheduled,
// and a per-runtime map mirroring the local machine read's.
[JsonSerializable(typeof(AgentAsk))]
[JsonSerializable(typeof(AccountAgentAsk))]
[JsonSerializable(typeof(ServerAgentReceipt))]
public sealed partial class ReadsJson : JsonSerializerContext;
