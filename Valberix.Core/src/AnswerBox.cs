using System;
using System.Collections.Generic;
using System.Linq;
using Valberix.Core;

namespace Valberix.Core;

/// <summary>
/// The answer area's tick. It redraws the sheet, puts a half-typed reply back,
/// and carries the two answers shown a moment ago across the brief gap while a card changes
/// pages. Nothing here touches the screen or the disk.
/// </summary>
public sealed record HeldAnswer(long Need, Uri Hub, string Database, CardAnswer Answer, PendingRequest Shown, long Number)
{
    /// <summary>
    /// A page the hub is walking out to answer with, so the keyboard can leave the empty box
    /// rather than wait behind the slow walk back. <see cref="HubRoute.Validate"/> still decides
    /// whether to keep it; nothing here writes the disk.
    /// </summary>
    public bool Leaving { get; init; }

    // The draft the held answer restores, scrubbed of the ticks the hub's own answer moved to.
    internal long DraftScrub { get; init; }

    /// <summary>
    /// Which page the drawing's Giving Up row is ticked on, so the ticks can be followed when
    /// that page moves. Left where the ticks are, <see cref="Page.MoveTickRows"/> would scrub
    /// them from a row that no longer holds this box's answer.
    /// </summary>
    public Page Place { get; init; }
}

/// <summary>
/// The answers given in this box and then undone, so the undo survives the clearing that follows
/// a page change.
/// </summary>
public sealed record UndoneAnswer(long Number, ValueList<int> Ticks);

/// <summary>Decides what an answer-area tick has to do with what is already on the drawing.</summary>
public sealed class AnswerBoxLoad
{
    /// <summary>
    /// Null until the first Show, so the first call always loads.
    /// </summary>
    private long? need;
    /// <summary>
    /// -1 marks that no question has been seen yet.
    /// </summary>
    private int question = -1;
    private long given;

    /// <summary>
    /// What a tick loads onto the answer area.
    /// </summary>
    /// <remarks>
    /// Nothing to do comes back empty, and whatever is already on the drawing is left where it
    /// is. Otherwise the text and ticks to load; the draft first, which the ticks then follow, so
    /// nothing reads them while that is going on.
    ///
    /// The ticks come from the card rather than from what the drawing last showed, because a
    /// page change clears the drawing and then lays this lot's ticks back down, and the ticks do
    /// not count as a change for that tick the way the draft does, so they had nowhere to land
    /// and the boxes went in empty. Both carry the card's id: a change of id when the page has
    /// not, as when one answer moves to another place, loads again; a page change is only ever a
    /// change of id.
    /// </remarks>
    public (string? Draft, IReadOnlyList<int>? Ticked) Show(long id,
        OptionsModel options, AnswerBoxModel box)
    {
        var held = this.need;
        if (held != id || this.question != options.Question)
        {
            this.need = id;
            this.question = options.Question;
            // Given is taken on this reload as well, so the next call with the same Given returns
            // nothing.
            this.given = box.Given;
            return (box.Draft, options.Ticked);
        }

        // Same card and question with Given unchanged since the last load means no new edit, so
        // nothing is loaded.
        if (box.Given == this.given) return (null, null);
        this.given = box.Given;
        // After an edit on the same card and question, an empty tick list comes back as null, so
        // the ticks already on the drawing stay. After a card or question change an empty list is
        // returned as is, and the boxes load empty.
        return (box.Draft, options.Ticked.Count > 0 ? options.Ticked : null);
    }
}
