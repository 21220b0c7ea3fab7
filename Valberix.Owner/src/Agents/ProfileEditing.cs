using System.Globalization;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>One owner-reachable place in a profile. The second copy under a repeated key has
/// its own number, so it can be chosen and saved like any other place.</summary>
/// <remarks>Everything else about a place — its name, its meaning line, whether it is required — is derived
/// from the key through <see cref="ProfileGuide"/>.</remarks>
public sealed record ProfileSectionEntry(ProfileSectionID Id, ProfileSection Section)
{
    /// <summary>The guide's name for this place, given its own title.</summary>
    public string Name => ProfileGuide.Name(Section.Key, Section.Title);

    /// <summary>The one line that says what a place is for.</summary>
    public string Description => ProfileGuide.Description(Section.Key);

    /// <summary>A place every profile has once; it cannot be deleted.</summary>
    public bool IsRequired => ProfileGuide.Required.Contains(Section.Key);

    /// <summary>Required places and <c>other</c> places are rules.</summary>
    public bool IsRule => IsRequired || Section.Key == "other";

    /// <summary>Every place of a profile, each with its own number when its key meets again.</summary>
    public static IReadOnlyList<ProfileSectionEntry> Entries(IReadOnlyList<ProfileSection> sections)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<ProfileSectionEntry>(sections.Count);

        foreach (var section in sections)
        {
            if (section is null) continue;
            // Numbers start at 0 for each key. Keys other, role, other give (other,0), (role,0)
            // and (other,1). A null section is skipped and takes no number.
            var n = seen.GetValueOrDefault(section.Key);
            seen[section.Key] = n + 1;
            result.Add(new ProfileSectionEntry(new ProfileSectionID(section.Key, n), section));
        }
        return result;
    }
}

/// <summary>A short prefix of one place's text, for the picker.</summary>
public sealed record ProfilePreview
{
    /// <summary>The first nonblank lines, each cut to the width.</summary>
    public ValueList<string> Lines { get; }

    /// <summary>How many nonblank lines the place has beyond <see cref="Lines"/>.</summary>
    public int More { get; }

    /// <summary>Set when a line was shortened to fit.</summary>
    public bool Cut { get; }

    /// <summary>Keeps the first nonblank lines and shortens each that is wider than the width.</summary>
    public ProfilePreview(string text, int lines = 4, int width = 240)
    {
        // A negative line count shows no lines. A width below 1 is raised to 1.
        var limit = Math.Max(0, lines);
        var room = Math.Max(1, width);
        // Only "\r\n" is turned into "\n". A line of spaces counts as blank: it is neither shown
        // nor counted in More.
        var all = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Where(line => line.Trim().Length > 0).ToList();
        var shown = all.Take(limit).ToList();

        var cut = false;
        var kept = new List<string>(shown.Count);
        foreach (var line in shown)
        {
            if (line.Length <= room) { kept.Add(line); continue; }
            cut = true;
            // A high surrogate is half a character and would draw as an empty box.
            var end = room - 1;
            if (end > 0 && char.IsHighSurrogate(line[end - 1])) end--;
            kept.Add(line[..end] + "…");
        }
        Lines = new ValueList<string>(kept);
        More = all.Count - shown.Count;
        Cut = cut;
    }
}

/// <summary>One place as it is being edited in an owner screen.</summary>
/// <remarks>
/// A place in a profile has a key, a title and text. An <b>other</b> place keeps the title the
/// owner typed, without its closing full stop; every other key keeps the title it was saved with.
/// Nothing is written until the profile built by <see cref="Input"/> is saved.
/// </remarks>
public sealed partial class ProfileSectionEdit
{
    /// <summary>The agent the edit was opened for, for a screen that owns several.</summary>
    public string Agent { get; }

    /// <summary>The place itself — its key and its own number. An add is in <c>other</c>.</summary>
    public ProfileSectionID Id { get; private set; }

    /// <summary>The hash of the profile this edit started from.</summary>
    public string BaseSha256 { get; private set; }

    /// <summary>Every place of the profile the edit started from, so a save keeps the others as they are.</summary>
    public IReadOnlyList<ProfileSection> Sections { get; private set; }

    /// <summary>Not saved yet — the place is added at the end of the profile when it is saved.</summary>
    public bool IsNew { get; private set; }

    /// <summary>The title as typed.</summary>
    public string Title { get; set; }

    /// <summary>The text as typed.</summary>
    public string Text { get; set; }

    private ProfileSectionEdit(string agent, ProfileSectionID id, string baseSha256,
        IReadOnlyList<ProfileSection> sections, bool isNew, string title, string text)
    {
        Agent = agent;
        Id = id;
        BaseSha256 = baseSha256;
        Sections = sections;
        IsNew = isNew;
        Title = title;
        Text = text;
    }

    /// <summary>Opens one place of a profile; <see langword="null"/> when the profile has no such place.</summary>
    public static ProfileSectionEdit Open(AgentProfile profile, ProfileSectionID id)
    {
        // Open returns null when no entry has this key and number.
        var entry = profile.Entries.FirstOrDefault(e => e.Id == id);
        return entry is null ? null : new ProfileSectionEdit(
            profile.Agent, id, profile.Sha256, profile.Sections.ToList(), false, entry.Section.Title, entry.Section.Text);
    }

    /// <summary>A new place in <c>other</c>, added after every place the profile has.
    /// Its title and text start empty.</summary>
    public static ProfileSectionEdit NewRule(AgentProfile profile) => new(
        profile.Agent, NextOther(profile.Sections), profile.Sha256, profile.Sections.ToList(), true, "", "");

    /// <summary>An independent copy, so a screen can tell whether it has unsaved changes while it is being edited.</summary>
    public ProfileSectionEdit Clone() => new(Agent, Id, BaseSha256, Sections.ToList(), IsNew, Title, Text);

    /// <summary>The next free number in <c>other</c>: the count of <c>other</c> places.</summary>
    private static ProfileSectionID NextOther(IReadOnlyList<ProfileSection> sections)
        => new("other", sections.Count(s => s.Key == "other"));

    /// <summary>Where this place is in <see cref="ProfileSectionEntry.Entries"/> — each place has
    /// its own number, so the place chosen in a picker is found again even when an earlier place
    /// has the same key.</summary>
    /// <remarks>Meaningless for a new place, which has none yet.</remarks>
    private int? Index
    {
        get
        {
            // Entries are rebuilt from Sections on every read.
            if (IsNew) return null;
            var entries = ProfileSectionEntry.Entries(Sections);
            for (var i = 0; i < entries.Count; i++)
                if (entries[i].Id == Id) return i;
            return null;
        }
    }

    /// <summary>The place as an earlier load returned it; <see langword="null"/> when it is no longer there.</summary>
    public ProfileSection Saved => Index is { } index ? Sections[index] : null;

    /// <summary>The guide's name for this place.</summary>
    public string Name => ProfileGuide.Name(Id.Key, NormalizedTitle);

    /// <summary>Required places cannot be deleted.</summary>
    public bool CanDelete => !ProfileGuide.Required.Contains(Id.Key);

    /// <summary>The title as it will be saved: an <c>other</c> title trimmed and without its closing full stop;
    /// any other place keeps its saved title.</summary>
    public string NormalizedTitle
    {
        get
        {
            // A place that is no longer saved falls back to the typed title.
            if (Id.Key != "other") return Saved?.Title ?? Title;
            var title = Title.Trim();
            // Only one closing full stop goes: " Hours . " becomes "Hours", but "Hours.." keeps
            // one.
            if (title.EndsWith('.')) title = title[..^1].Trim();
            return title;
        }
    }

    /// <summary>The text as it will be saved: with "\n" line endings, trimmed at both ends.</summary>
    public string NormalizedText => Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    /// <summary>Whether the place is new or its title or text differ from the saved ones.</summary>
    public bool IsChanged => IsNew || (Saved is { } saved && (saved.Title != NormalizedTitle || saved.Text != NormalizedText));

    /// <summary>The profile upload with this place typed over the profile: added at the end of the
    /// ones the profile has, replaced where it was, or removed when it is <paramref name="deleting"/>.</summary>
    public ProfileInput Input(bool deleting = false)
    {
        var sections = Sections.ToList();
        var section = new ProfileSection(Id.Key, NormalizedTitle, NormalizedText);

        if (IsNew)
        {
            // Deleting a place that was never saved leaves the profile as loaded. The appended
            // place's number is the count of other places, which is exactly the number Entries
            // gives the last one.
            if (!deleting) sections.Add(section);
        }
        else if (Index is { } index)
        {
            if (deleting) sections.RemoveAt(index);
            else sections[index] = section;
        }

        return new ProfileInput(sections);
    }

    /// <summary>The profile upload as text.</summary>
    public string Payload(bool deleting = false) => Input(deleting).Payload();

    /// <summary>One sentence for why this edit cannot be saved, or <see langword="null"/> when it can.</summary>
    /// <remarks>A knowledge-files place may name only paths in <paramref name="catalog"/> when one is given.</remarks>
    public string Problem(bool deleting = false, IReadOnlySet<string> catalog = null)
    {
        // This comes first, so even a delete of a vanished place asks for a reload.
        if (!IsNew && Saved is null) return "This section is not in the profile now. Reload the profile.";

        if (deleting)
        {
            if (!CanDelete) return Name + " cannot be deleted. Every profile has it once.";
        }
        else
        {
            // The title is written as a bold line (`**Title.**`), so it has one line and no "*".
            if (Id.Key == "other")
            {
                var title = NormalizedTitle;
                // Characters are counted as runes, so an emoji made of a surrogate pair counts
                // once.
                if (TextRunes.RuneCount(title) is > 80 or 0) return "A title has 1 to 80 characters.";
                // Next line, line separator and paragraph separator also break a line.
                if (title.IndexOfAny(['\n', '\r', '\u0085', '\u2028', '\u2029']) >= 0) return "A title has one line only.";
                if (title.Contains('*')) return "A title cannot contain *.";
                if (ProfileGuide.Key(title) != "other")
                    return "“" + title + "” is the title of another section. Use another title.";
            }

            var text = NormalizedText;
            if (text.Length == 0)
                return IsNew
                    ? "Write the text of this rule."
                    : CanDelete ? "Write a text, or delete this section." : "Write a text. This section cannot be empty.";

            var size = TextRunes.RuneCount(text);
            if (size > 8000)
                return "A text has at most " + 8000.ToString("N0", CultureInfo.InvariantCulture)
                    + " characters. This text has " + size.ToString("N0", CultureInfo.InvariantCulture) + ".";

            // Lines are split on "\n" only. The pattern is anchored at the start of each line, so
            // "**Hours.**" at the start of any line is refused.
            if (text.Split('\n').FirstOrDefault(line => SectionLineShape().IsMatch(line)) is { } heading)
            {
                // The quote is cut to 40 UTF-16 units. A trailing high surrogate is dropped only
                // when the line was actually cut.
                var prefix = heading[..Math.Min(heading.Length, 40)];
                if (prefix.Length > 0 && prefix.Length < heading.Length && char.IsHighSurrogate(prefix[^1]))
                    prefix = prefix[..^1];
                return "A line cannot start like a section title: “" + prefix + "”.";
            }

            if (Id.Key == "knowledge_files")
            {
                var paths = ProfileGuide.KnowledgePaths(text);
                if (paths is null) return "Each line names one file, for example “- knowledge/services.md”.";
                // Duplicates are compared ordinally, so paths differing only in case count as
                // different.
                if (paths.Count is < 1 or > 32
                    || paths.Distinct(StringComparer.Ordinal).Count() != paths.Count)
                    return "Select 1 to 32 different files.";
                // Without a catalog, any well-formed path passes.
                if (catalog is not null && paths.FirstOrDefault(p => !catalog.Contains(p)) is { } unknown)
                    return unknown + " is not in the knowledge catalog. Clear it before you save.";
            }
        }

        // The whole-profile checks run on the profile exactly as it would be uploaded. A section
        // this edit never touched can still block the save.
        var input = Input(deleting);

        // A title the guide reads as another key would come back under that key on the next load.
        if (input.Sections.FirstOrDefault(s => ProfileGuide.Key(s.Title) != s.Key) is { } crafted)
            return "The section “" + crafted.Title + "” has the title of another section. The hub cannot save this profile until that title changes.";
        if (input.WireSize > 32000)
            return "The whole profile must stay under 32 KiB. Make this text shorter.";
        if (!input.IsValid)
            return "Another section of this profile breaks a hub rule. Check the profile file.";

        return null;
    }

    /// <summary>
    /// Brings an open edit up to a newer profile of the same agent, and says whether the place is
    /// still there and still the same.
    /// </summary>
    public ProfileRebase Rebase(AgentProfile profile)
    {
        // An edit for another agent is left untouched.
        if (profile.Agent != Agent) return ProfileRebase.Gone;

        if (IsNew)
        {
            // Another operator may have added a place meanwhile, so the next free number moves with the profile.
            Id = NextOther(profile.Sections);
            BaseSha256 = profile.Sha256;
            Sections = profile.Sections.ToList();
            return ProfileRebase.Unchanged;
        }

        if (Saved is not { } before) return ProfileRebase.Gone;

        // An other place may have moved when an earlier one was added or removed, so it is found
        // again by its title too; any other place by its number alone.
        var place = Id.Key == "other"
            ? profile.Entries.FirstOrDefault(e => e.Id == Id && e.Section.Title == before.Title)
                ?? profile.Entries.FirstOrDefault(e => e.Section.Key == "other" && e.Section.Title == before.Title)
                ?? profile.Entries.FirstOrDefault(e => e.Id == Id)
            : profile.Entries.FirstOrDefault(e => e.Id == Id);
        if (place is null) return ProfileRebase.Gone;

        Id = place.Id; BaseSha256 = profile.Sha256; Sections = profile.Sections.ToList();
        // Which of the two records counts as a change decides between Unchanged and
        // SectionChanged. The typed Title and Text are kept in either case, so the owner's edits
        // survive the rebase.
        return place.Section == before ? ProfileRebase.Unchanged : ProfileRebase.SectionChanged;
    }

    /// <summary>After a save: the accepted profile stands in for the typed one.</summary>
    public void Update(ProfileSectionEdit after, string sha256)
    {
        // The sections come from the typed-over profile, not from a new load. Title and Text are
        // left as they are.
        Id = after.Id; BaseSha256 = sha256; Sections = after.Input().Sections.ToList(); IsNew = false;
    }

    /// <summary>The shape the hub refuses as a line inside a section’s text, named for owners.</summary>
    [GeneratedRegex(@"\A\*\*[^*\n]+?\.\*\*", RegexOptions.CultureInvariant)]
    private static partial Regex SectionLineShape();
}

/// <summary>What a save came to, for the screen that asked for it.</summary>
public sealed record ProfileSaveOutcome(
    ProfileSaveOutcomeKind Kind, string Words = null, ProfileReceipt Receipt = null, AgentProfile Current = null)
{
    public static ProfileSaveOutcome Saved(ProfileReceipt receipt = null)
        => new(ProfileSaveOutcomeKind.Saved, Receipt: receipt);

    public static ProfileSaveOutcome ChangedMeanwhile(string words)
        => new(ProfileSaveOutcomeKind.ChangedMeanwhile, words);

    public static ProfileSaveOutcome ChangedElsewhere(AgentProfile current, string words = null)
        => new(ProfileSaveOutcomeKind.ChangedElsewhere, words, Current: current);

    public static ProfileSaveOutcome Gone(string words = null)
        => new(ProfileSaveOutcomeKind.Gone, words);

    public static ProfileSaveOutcome Refused(string words)
        => new(ProfileSaveOutcomeKind.Refused, words);

    public static ProfileSaveOutcome Waiting(string words = null)
        => new(ProfileSaveOutcomeKind.Waiting, words);

    public static ProfileSaveOutcome GenerationChanged() => new(ProfileSaveOutcomeKind.GenerationChanged);

    /// <summary>Classifies a hub failure.</summary>
    public static ProfileSaveOutcome FromException(HubException error) => error switch
    {
        { IsGenerationChanged: true } => GenerationChanged(),
        { Kind: HubErrorKind.Refusal, Status: 409 } => ChangedMeanwhile(error.HubWords ?? error.Message),
        { Kind: HubErrorKind.Refusal } => Refused(error.HubWords ?? error.Message),
        _ => Waiting(error.Message)
    };
}

internal static class TextRunes
{
    /// <summary>How many characters a text has, a surrogate pair counted once.</summary>
    public static int RuneCount(string text)
    {
        var count = 0;
        // A lone surrogate is enumerated as one replacement rune, so it also counts once.
        foreach (var _ in text.EnumerateRunes()) count++;
        return count;
    }
}
