/*
 * Describes one provider usage window and derives display values from it: the remaining percent, a
 * validity check on the raw fields, whether the reset has passed, and short labels built from the
 * window length plus any parenthesised part of the label. UsageTime checks Unix-second timestamps.
 * It accepts a reported email only with a single inner '@', at most 254 characters, and no
 * whitespace, control or format characters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Agents;

/// <summary>One usage window read from a provider account.</summary>
public sealed partial record UsageWindow(
    string Id,
    string Label,
    double UsedPercent,
    double? ResetsAt = null,
    long? WindowMinutes = null)
{
    /// <summary>
    /// Floored at 0, so 120% used leaves 0. A non-finite UsedPercent also gives 0.
    /// </summary>
    [JsonIgnore] public double RemainingPercent => double.IsFinite(UsedPercent) ? Math.Max(0, 100 - UsedPercent) : 0;

    /// <summary>
    /// Requires a non-empty Id and Label, a finite percent from 0 to 1,000,000, a reset time that
    /// is absent or valid, and a positive length when one is given.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        !string.IsNullOrEmpty(Id)
        && !string.IsNullOrEmpty(Label)
        && double.IsFinite(UsedPercent)
        && UsedPercent is >= 0 and <= 1_000_000
        && UsageTime.IsValidOptional(ResetsAt)
        && WindowMinutes is null or > 0;

    /// <summary>
    /// False when the reset is missing or either time is not finite. A reset exactly at the given
    /// time counts as past.
    /// </summary>
    public bool ResetIsPast(double time)
        => ResetsAt is { } resetsAt && double.IsFinite(resetsAt) && double.IsFinite(time) && resetsAt <= time;

    /// <summary>
    /// Uses the largest whole unit: 10080 minutes gives "7 d", 300 gives "5 h", and 90 gives "90
    /// min". Without a positive length it falls back to Label.
    /// </summary>
    [JsonIgnore]
    public string ShortLabel => WindowMinutes switch
    {
        null or <= 0 => Label,
        { } minutes when minutes % 1440 == 0 => $"{(minutes / 1440).ToString(CultureInfo.InvariantCulture)} d",
        { } minutes when minutes % 60 == 0 => $"{(minutes / 60).ToString(CultureInfo.InvariantCulture)} h",
        { } minutes => $"{minutes.ToString(CultureInfo.InvariantCulture)} min"
    };

    /// <summary>
    /// Appends the first parenthesised part of the label, so a 10080-minute window labelled with
    /// "(x)" becomes "7 d (x)". Scoped windows then get their own column.
    /// </summary>
    [JsonIgnore]
    public string ShortTitle =>
        WindowMinutes is null or <= 0
            ? Label
            : Label is { Length: > 0 } label && ScopedModel().Match(label) is { Success: true } model
                ? $"{ShortLabel} {model.Value}"
                : ShortLabel;

    [JsonIgnore] public bool IsScoped => Label is { Length: > 0 } label && ScopedModel().IsMatch(label);

    /// <summary>
    /// At least 7 days long and not scoped by a parenthesised label part.
    /// </summary>
    [JsonIgnore] public bool IsWholeWeek => WindowMinutes is { } minutes && minutes >= 7 * 1440 && !IsScoped;

    /// <summary>
    /// Rounds seconds to the nearest whole minute with halves going up: 90 becomes 120 and 89
    /// becomes 60. Non-finite values pass through unchanged.
    /// </summary>
    public static double RoundResetMinute(double resetsAt)
        => double.IsFinite(resetsAt) ? Math.Round(resetsAt / 60, MidpointRounding.AwayFromZero) * 60 : resetsAt;

    [GeneratedRegex(@"\([^)]*\)", RegexOptions.CultureInvariant)]
    private static partial Regex ScopedModel();
}

internal static class UsageTime
{
    public const double MaxUnixTime = 32_503_680_000; // 3000-01-01, in seconds.

    /// <summary>
    /// Accepts only positive finite times below MaxUnixTime, so 0 and negative values are invalid.
    /// </summary>
    public static bool IsValid(double time) => double.IsFinite(time) && time > 0 && time < MaxUnixTime;

    public static bool IsValidOptional(double? time) => time is null || IsValid(time.Value);

    public static string? ReportedEmail(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Requires exactly one '@', placed neither first nor last.
        var atIndex = value.IndexOf('@');
        if (atIndex <= 0 || atIndex == value.Length - 1 || value.IndexOf('@', atIndex + 1) >= 0)
        {
            return null;
        }

        var characters = 0;
        // Walks by rune rather than by char, so a surrogate pair counts as one character toward
        // the 254 limit. An unpaired surrogate rejects the whole value.
        for (var index = 0; index < value.Length;)
        {
            if (!Rune.TryGetRuneAt(value, index, out var rune))
            {
                return null;
            }

            characters++;
            if (characters > 254 || IsDisallowedEmailRune(rune))
            {
                return null;
            }

            index += rune.Utf16SequenceLength;
        }

        return value;
    }

    /// <summary>
    /// Rejects a rune that fails any of three checks: the runtime's whitespace test, the listed
    /// code points, or the control, format and separator categories.
    /// </summary>
    private static bool IsDisallowedEmailRune(Rune rune)
        => Rune.IsWhiteSpace(rune)
           || rune.Value is 9 or 10 or 11 or 12 or 13 or 32 or 133 or 160 or 5760 or >= 8192 and <= 8203 or 8232 or 8233 or 8239 or 8287 or 12288
           || Rune.GetUnicodeCategory(rune) is UnicodeCategory.Control or UnicodeCategory.Format
               or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.SpaceSeparator;
}
