/*
 * Holds the fixed words the setup view shows itself, and two helpers that build its progress and
 * duration wording from numbers.
 */
namespace Valberix.Windows.Pages.FirstRun;

// SetupView's own words (its screens' are in the pages they're said on).
internal static class SetupViewWords
{
    public const string Back = "Back";
    public const string Server = "Server";
    public const string Hub = "Hub";
    public const string Agent = "Agent";
    /// <summary>
    /// The same words that ServerBoxes sets by hand as each server box's automation name.
    /// </summary>
    public const string AServer = "A server";
    public const string Slider = "Servers, from lower cost to more secure";
    public const string AnotherProvider = "Another provider";
    public const string AsksForToken = "asks for its token";
    public const string NewServer = "New server";
    public const string Copy = "Copy";
    public const string Copied = "Copied";
    public const string Guide = "Step-by-step guide ↗";
    public const string ChooseKeyTitle = "Choose the SSH private key for this server";
    public const string Done = "Done";
    public const string Failed = "Failed";
    public const string Waiting = "Waiting";
    public const string InstallStopped = "The install stopped";
    public const string Checks = "Checks";
    public const string Ready = "Ready";
    public const string NotReady = "Not ready";
    public const string NotChecked = "Not checked";
    public const string Warning = "Warning";
    public const string ChecksFooter = "Each failed check carries its own fix. Put it right, then check this server again from its page.";

    /// <summary>
    /// Current counts from zero, so current 2 of count 5 named "Install" gives "Step 3 of 5:
    /// Install.", while any current at or past count, such as 5 of 5, gives "All 5 steps are done."
    /// </summary>
    public static string Progress(int current, int count, string name) =>
        current >= count ? $"All {count} steps are done." : $"Step {current + 1} of {count}: {name}.";

    /// <summary>
    /// Only appends the unit, so 12 gives "12 min" and 1 gives "1 min"; there is no rounding or
    /// plural form.
    /// </summary>
    public static string Minutes(int minutes) => $"{minutes} min";
}
