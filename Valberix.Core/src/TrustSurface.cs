/*
 * Declares the source-generated System.Text.Json context for the types this assembly serializes,
 * along with the phone's device and enrollment records. The context is built in Metadata mode, so
 * a type gets its serializer metadata from CoreJson only if it is listed here or reached through a
 * listed type. MobileDeviceList holds MobileDevice rows and works out the current device from
 * their flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core;

/// <summary>The source-generated JSON context the whole assembly shares:
/// snake_case field names, strict numbers, unmapped members skipped, and
/// each frame's own field order.</summary>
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

/// <summary>The phone's device record.</summary>
public sealed record MobileDevice
{
    public string Device { get; init; }
    public string Label { get; init; }
    public string Address { get; init; }
    public bool? Key { get; init; }
    /// <summary>
    /// Since and LastSeen are nullable doubles, and strict number handling means they must arrive
    /// as JSON numbers, not quoted strings.
    /// </summary>
    public double? Since { get; init; }
    public double? LastSeen { get; init; }
    /// <summary>
    /// Null and false count the same here, because MobileDeviceList.ThisDevice only matches a value
    /// of exactly true.
    /// </summary>
    public bool? ThisDevice { get; init; }
    public string? Kind { get; init; }

    /// <summary>
    /// Parameter names match the property names, which lets the serializer bind each snake_case
    /// field through this constructor. Device, Label and Address have no defaults, so they must be
    /// present and, under nullable annotations, not null. The other five default to null when
    /// absent.
    /// </summary>
    public MobileDevice(
        string Device,
        string Label,
        string Address,
        bool? Key = null,
        double? Since = null,
        double? LastSeen = null,
        bool? ThisDevice = null,
        string? Kind = null)
    {
        this.Device = Device;
        this.Label = Label;
        this.Address = Address;
        this.Key = Key;
        this.Since = Since;
        this.LastSeen = LastSeen;
        this.ThisDevice = ThisDevice;
        this.Kind = Kind;
    }
}

/// <summary>The device list; the device rows the phone shows, with the
/// one marked as this device.</summary>
public sealed record MobileDeviceList
{
    public string Db { get; init; }
    public IReadOnlyList<MobileDevice> Devices { get; init; }
    /// <summary>
    /// Each read scans Devices and returns the first row flagged true, or null if there is none.
    /// For example, rows flagged null, false and true give the third row, and if two rows are true
    /// the earlier one wins.
    /// </summary>
    public MobileDevice? ThisDevice => Devices.FirstOrDefault(device => device.ThisDevice == true);

    public MobileDeviceList(
        string Db,
        IReadOnlyList<MobileDevice> Devices)
    {
        this.Db = Db;
        this.Devices = Devices;
    }
}

/// <summary>The pairing ceremony's enrollment.</summary>
public sealed record MobileEnrollment(string State, string Code, string? Machine, double? ReceivedAt);
