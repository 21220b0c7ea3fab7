/*
 * Describes what the settings page shows: get-only properties are fixed labels, while init
 * properties are filled in by object initializers or with-expressions.
 */
namespace Valberix.Core;

public sealed record SettingsModel
{
    public string Title { get; } = "Settings";
    public string HubHeading { get; } = "Hub";
    public string HubPlaceholder { get; init; } = "";
    public string HubAddress { get; init; } = "" ;
    public string ConnectWords { get; } = "Connect";
    public string? AddressError { get; init; }
    public string? LastReading { get; init; }
    public string LastReadingLabel { get; } = "Last reading";
    public string DeviceHeading { get; } = "This PC";
    public string KeyLabel { get; } = "Device key";
    public string KeyWords { get; init; } = "";
    public StateTone KeyTone { get; init; }
    public string? KeyDetail { get; init; }
    public bool ShowsUnlock { get; init; }
    public DeviceLine? Address { get; init; }
    public string AddWords { get; } = "Add this PC";
    public bool ShowsForget { get; init; }
    public string ForgetWords { get; } = "Forget the key";
    /// <summary>
    /// Pending and Credit stay null unless a caller sets them.
    /// </summary>
    public PendingSection? Pending { get; init; }
    public Credit? Credit { get; init; }
}
