using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

// The wire context of the hub's owner-console shapes: the types the HubWire converters read and
// write through it.
[JsonSerializable(typeof(HubWireAccountProblem))]
[JsonSerializable(typeof(HubWireModelAccount))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(string))]
internal sealed partial class HubWireJsonContext : JsonSerializerContext;
