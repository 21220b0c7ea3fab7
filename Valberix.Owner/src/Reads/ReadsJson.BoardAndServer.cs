using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Reads;

// ── What the Owner READS off the board and the server, and the asks it writes back.
//     Every shape is a member of this source-generated context: snake_case names,
//     strict numbers, unknown keys skipped. ─────────────────────────────────────────────
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    // METADATA, not the default mode: the records are built through their constructors
    // from the generated parameter metadata.
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ServerList))]
[JsonSerializable(typeof(MachineList))]
[JsonSerializable(typeof(TeamReading))]
[JsonSerializable(typeof(ServerJob))]
[JsonSerializable(typeof(MachineStatus))]
[JsonSerializable(typeof(MachineVerification))]
[JsonSerializable(typeof(JoinAsk))]
[JsonSerializable(typeof(JoinCode))]
[JsonSerializable(typeof(MoveAsk))]
[JsonSerializable(typeof(MoveReceipt))]
[JsonSerializable(typeof(RenameAsk))]
[JsonSerializable(typeof(RespellAsk))]
[JsonSerializable(typeof(RenameReceipt))]
[JsonSerializable(typeof(SignInAsk))]
[JsonSerializable(typeof(SignInCode))]
[JsonSerializable(typeof(MachineReceipt))]
[JsonSerializable(typeof(CheckAsk))]
[JsonSerializable(typeof(CheckReceipt))]
// The account-plane verbs — every request the Owner writes and every receipt it reads is a
// context member HERE.
[JsonSerializable(typeof(ActivationAsk))]
[JsonSerializable(typeof(ActivationReceipt))]
[JsonSerializable(typeof(AgentAsk))]
[JsonSerializable(typeof(AccountAgentAsk))]
// The server's agent plane — the Owner WRITES the ask and READS the receipt.
[JsonSerializable(typeof(ServerAgentReceipt))]
public sealed partial class ReadsJson : JsonSerializerContext { }
