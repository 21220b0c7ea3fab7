using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Valberix.Core.Members;

/// <summary>
/// An agent's full name, in its two parts: the name and the role.
/// When the role already says the name, the title drops the duplicate
/// rather than printing it twice; otherwise the role is shown as the
/// grey half beside the name. An empty role leaves the bare name.
/// </summary>
public sealed record SharedAgentName
{
    /// <summary>
    /// Role is read through Length, so it must not be null. RoleSaysName is worked out afresh on
    /// every read of Title or Grey.
    /// </summary>
    public string Name { get; init; }
    public string Role { get; init; }

    /// <summary>
    /// True when the role already carries the name — `forget`, `Forget`,
    /// `FORGET` all match `forget` — so the title needn't echo it.
    /// This is an equality on alphanumeric tokens — any run of letters
    /// and numbers — rather than a prefix test: a word that merely starts
    /// with the name (say "forgettable job") must not be taken to repeat it.
    /// </summary>
    private bool RoleSaysName
    {
        get
        {
            // An empty role never carries the name, so Title falls back to Name.
            if (Role.Length == 0)
            {
                return false;
            }

            // The name is lowered whole, not split. A name such as "Forget Me" can never equal one
            // token, so with role "Forget Me" the title stays the name.
            var lowered = Name.ToLowerInvariant();

            // Splitting on anything that is neither a letter nor a
            // number handles every separator — punctuation as well as
            // whitespace — without writing them down one by one.
            var tokens = new List<string>();
            var builder = new StringBuilder();
            // Both sides are lowered with the invariant culture, and runes keep letters outside
            // the BMP whole. Combining marks count as separators, so a decomposed accent splits a
            // word.
            foreach (var rune in Role.ToLowerInvariant().EnumerateRunes())
            {
                // LetterNumber and OtherNumber are added because IsLetterOrDigit keeps only
                // decimal digits. "Ⅻ" and "²" stay inside a token.
                if (Rune.IsLetterOrDigit(rune)
                    || Rune.GetUnicodeCategory(rune) is UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber)
                {
                    builder.Append(rune.ToString());
                }
                else if (builder.Length > 0)
                {
                    tokens.Add(builder.ToString());
                    builder.Clear();
                }
            }

            // Flushes the last token. Without it, "Agent forget" would miss its final word.
            if (builder.Length > 0)
            {
                tokens.Add(builder.ToString());
            }

            // Role "Forget, the archivist" gives [forget, the, archivist], so name "Forget"
            // matches. The title becomes the role and Grey is null.
            return tokens.Contains(lowered, StringComparer.Ordinal);
        }
    }

    public SharedAgentName(string Name, string Role)
    {
        this.Name = Name;
        this.Role = Role;
    }

    public void Deconstruct(out string Name, out string Role)
    {
        Name = this.Name;
        Role = this.Role;
    }

    /// <summary>
    /// The bold heading: the role when it already carries the name,
    /// otherwise the name.
    /// </summary>
    public string Title => RoleSaysName ? Role : Name;

    /// <summary>
    /// The grey half of the title — the role when the heading is the
    /// name — or null when the role is empty or already is the heading.
    /// </summary>
    public string? Grey =>
        Role.Length == 0 || RoleSaysName ? null : Role;

    /// <summary>
    /// The single-line form of an agent — title · role — or the bare
    /// title when there is no grey half.
    /// </summary>
    public string Line =>
        Grey is { } role
            ? $"{Title} \u00b7 {role}"
            : Title;

    /// The form used inside a sentence: the grey half in parentheses.
    public string Sentence =>
        Grey is { } role
            ? $"{Title} ({role})"
            : Title;

    /// Always prints `Name = ...` even for null values.
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SharedAgentName");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing nests deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Name = ");
        builder.Append((object)Name);
        builder.Append(", Role = ");
        builder.Append((object)Role);
        builder.Append(", Title = ");
        builder.Append((object)Title);
        builder.Append(", Grey = ");
        // A null Grey appends nothing, so the text reads "Grey = , Line = ...".
        builder.Append((object?)Grey);
        builder.Append(", Line = ");
        builder.Append((object)Line);
        builder.Append(", Sentence = ");
        builder.Append((object)Sentence);
        return true;
    }
}
