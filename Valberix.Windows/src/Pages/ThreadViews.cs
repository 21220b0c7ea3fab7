using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Valberix.Core;
using Windows.System;
using Valberix.Windows.Support;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI.WebUI;


namespace Valberix.Windows.Pages;

/// <summary>
/// One waiting main line and its mark for the ItemsRepeater.
/// </summary>
internal sealed record WaitingRow(ChatWaiting Line, MarkLook Mark);

/// <summary>
/// What the thread rows call back into: answering request cards, widening
/// earlier rows, and the output and child-tool overlays.
/// </summary>
internal interface IThreadContext : IAnswers
{
    /// <summary>Offers an answer; the card refreshes only when one is sent.</summary>
    bool CanSendAnswer(RequestCard card);

    /// <summary>
    /// Remembers a quotable text block so a drag can take its selected
    /// words. A no-op where the context has no overlay to quote into.
    /// </summary>
    public void AttachQuotable(TextBlock block) { }

    /// <summary>Reveals the row an Earlier marker stands for.</summary>
    void ShowEarlier() { }
    /// <summary>Widens the short activity behind an Earlier marker.</summary>
    void ShowEarlierActivity() { }

    /// <summary>Shows or hides a completed work step.</summary>
    void ToggleCheck() { }

    /// <summary>Lists one unit's outputs in the overlay.</summary>
    void ListOutputs() { }

    /// <summary>Opens one output verbatim in the overlay.</summary>
    void ViewOutput(ArtifactFile file) { }

    /// <summary>Returns the overlay to its contents.</summary>
    void CloseOutput() { }

    /// <summary>Opens or closes a mandatory card's rule overlay.</summary>
    void ToggleVerify() { }

    /// <summary>Shows or hides a collapsed row's full text without a jump.</summary>
    void ToggleFold(string key) { }

    /// <summary>Lays a child tool's whole conversation on the canvas.</summary>
    void OpenChild(ToolKey child) { }

    /// <summary>Closes an open child tool's overlay.</summary>
    void CloseChild() { }
}

/// <summary>
/// The user's own row and its file outputs as one tile set.
/// </summary>
internal sealed record OwnRow(ChatRow Row, ValueList<FileTile> Files);

/// <summary>
/// One thread as a flat list of rows: measurement, scrolling, loading,
/// and following the latest row over Microsoft.UI.Xaml.Controls.ItemsRepeater.
/// Rows sit in a single chat column.
/// </summary>
internal sealed class ThreadList
{
	/// <summary>
	/// Tracing is on only when the variable is exactly "1".
	/// </summary>
	static readonly bool Trace = Proofs.Variable("VALBERIX_THREAD_TRACE") == "1";

	readonly ItemsRepeater repeater;
	readonly KeyedItems<ThreadItem> items = new(
		item => item.Key,
		item => (int)item.Kind);
	readonly ThreadScroll scroll = new();
	bool measureQueued;

	// The last measurement, so the work behind the scrollbar runs only when
	// something moved.
	double offset = -1, extent = -1, room = -1;
	bool detached;

	// Folding request cards hold room below the rows; the floor and the kept
	// top decide when that room is given back.
	readonly FoldFloor fold = new();
	readonly TopKeep keep = new();
	readonly FloorPanel content;
	readonly double endRoom;

	public ThreadList(IThreadContext context, Thickness padding, double endRoom = 0)
	{
		this.endRoom = endRoom;
		// Thickness is a value type, so only this copy gains the end room. That room sits under
		// the last row and is left out of Rows.
		padding.Bottom += endRoom;
		repeater = new ItemsRepeater
		{
			Layout = new StackLayout { Spacing = 0 },
			ItemTemplate = new RowFactory(context, Shrinks, Grows),
			ItemsSource = items.Items,
			MaxWidth = 692,
			Margin = padding,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Top
		};
		// The shared column: the rows inside a panel that can hold room below them.
		content = new FloorPanel(new Grid { Children = { repeater }, Padding = new Thickness(23.5, 0, 23.5, 0) });
		// One vertical scroll view owns wheel, touchpad, drag and scrollbar;
		// keyboard scrolling stays enabled.
		Scroll = new ScrollViewer
		{
			Content = content,
			HorizontalScrollMode = ScrollMode.Disabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalAnchorRatio = 0,
			IsTabStop = false
		};
		Scroll.ViewChanged += (_, e) =>
		{
			if (detached) return;
			Measure();
			// Intermediate views only re-measure. The rest handling runs once the scroll comes to
			// rest.
			if (e.IsIntermediate) return;
			if (Trace) App.Note(FormattableString.Invariant($"thread {Environment.TickCount64 % 100000:D5} rested under {Under:F0} jumping {scroll.Jumping} taken {scroll.Taken}"));
			var rest = scroll.Rest();
			if (rest.Measure) End.Rested(Rows, rest.Retry);
			Changed();
		};
		// Within the request floor's slack the height changes with no scroll to
		// notice; a resize re-measures so the room tracks.
		Scroll.SizeChanged += (_, _) => { if (!detached) Measure(); };
		Scroll.ViewChanging += (_, e) =>
		{
			if (Trace) App.Note(FormattableString.Invariant($"thread {Environment.TickCount64 % 100000:D5} changing to {e.NextView.VerticalOffset:F0} final {e.FinalView.VerticalOffset:F0} inertial {e.IsInertial} jumping {scroll.Jumping}"));
			// An inertial scroll is the reader's own.
			if (e.IsInertial && !detached) Take();
		};
		// A press on the scroll bar takes the view away from the follow.
		Scroll.AddHandler(UIElement.PointerPressedEvent,
			new PointerEventHandler((_, e) =>
			{
				// Walks up from the pressed element and stops at this scroll view, so presses on
				// row content do not take the view.
				for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
				{
					if (d is ScrollBar) { Take(); return; }
					if (ReferenceEquals(d, Scroll)) return;
				}
			}),
			true);
		// A content size change re-measures once per burst of layout passes.
		content.SizeChanged += (_, _) =>
		{
			// Coalesces a burst of size changes into one queued measure.
			if (measureQueued) return;
			measureQueued = true;
			// Low priority so the measure runs after the pending layout passes.
			UiQueue.Enqueue(Scroll.DispatcherQueue, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
			{
				measureQueued = false;
				if (!detached) Measure();
			});
		};
		// Wheel notches, direct manipulation and the scrolling keys are the
		// reader's own scroll.
		Scroll.AddHandler(UIElement.PointerWheelChangedEvent,
			new PointerEventHandler((_, _) => Take()), true);
		Scroll.DirectManipulationStarted += (_, _) => Take();
		// handledEventsToo is true because the scroll view marks its own key and wheel input
		// handled.
		Scroll.AddHandler(UIElement.KeyDownEvent,
			new KeyEventHandler((_, e) =>
			{
				if (e.Key is VirtualKey.PageUp or VirtualKey.PageDown
					or VirtualKey.Home or VirtualKey.End or VirtualKey.Up or VirtualKey.Down)
					Take();
			}),
			true);
		// The floor follows the rows' measured height unless a close is walking.
		repeater.SizeChanged += (_, _) =>
		{
			// During a walk the floor is owned by the walk.
			if (closing == null && fold.LaidOut(Natural)) Floor();
		};
		// After each layout pass: a kept top stops any settling, and a pending
		// follow jumps to the end.
		Scroll.LayoutUpdated += (_, _) =>
		{
			// Cleared on every layout pass, so the landing window lasts until the next pass.
			closesNow = false;
			if (detached) return;
			// While a top is kept, settling toward the end would move it.
			if (keep.Keeps) scroll.StopSettling();
			if (scroll.Layout()) Jump(false);
		};
	}

	/// <summary>The scroll view that hosts the rows.</summary>
	public ScrollViewer Scroll { get; }
	public ChatEnd End { get; } = new();
	public event Action? EndChanged;
	public int Count => items.Items.Count;

	/// <summary>When set, held room is given back at once instead of animating.</summary>
	public bool ReduceMotion { get; set; }

	double Natural => repeater.DesiredSize.Height;
	/// <summary>
	/// Room the floor holds beyond the rows. A floor of 900 over rows of 750 gives 150; a floor
	/// below the rows gives 0.
	/// </summary>
	double FoldRoom => Math.Max(0, content.Least - Natural);
	double Under => Math.Max(0, Scroll.ExtentHeight - Scroll.VerticalOffset - Scroll.ViewportHeight);
	/// <summary>
	/// Distance to the last row, not to the bottom of the panel. With extent 2000, offset 1200 and
	/// viewport 600, Under is 200; with endRoom 80 and 50 of fold room, Rows is 70.
	/// </summary>
	double Rows => Math.Max(0, Under - endRoom - FoldRoom);

	void Measure()
	{
		double offset = Scroll.VerticalOffset,
			extent = Scroll.ExtentHeight,
			room = Scroll.ViewportHeight;
		// Nothing moved: nothing to decide.
		if (offset == this.offset && extent == this.extent && room == this.room) return;
		// Counts as the reader's move only when the offset changed while the extent and viewport
		// stayed the same, so content growth and resizes never count.
		bool moved = this.offset >= 0 && offset != this.offset
			&& extent == this.extent && room == this.room;
		bool shrank = this.room >= 0 && room < this.room;
		// Used only by the trace line.
		bool grew = this.extent >= 0 && extent > this.extent;
		(this.offset, this.extent, this.room) = (offset, extent, room);
		// A held floor re-measures against the rows, or closes its room when
		// the viewport shrank.
		if (fold.Least > 0 && closing == null)
		{
			// The non-short-circuit | runs both checks every time, so the floor sees both the new
			// row height and the new scroll position even when the first check already asks for a
			// Floor call.
			if (fold.LaidOut(Natural) | fold.Scrolled(Under, Natural)) Floor();
			else if (shrank) CloseRoom();
		}
		End.Stands(Rows, moved && scroll.Taken);
		// A half-pixel tolerance absorbs fractional layout offsets.
		if (Under <= 0.5)
		{
			scroll.AtEnd();
			keep.End();
		}
		// The follow below is tried only when the viewport shrank or the reader has not taken the
		// view.
		if (shrank || !scroll.Taken)
			// Follow the latest while there is room below the view.
			if (End.FollowsLatest && Under > 0.5 && keep.Follows(shrank))
				Follow(shrank);
		if (Trace) App.Note(FormattableString.Invariant($"thread {Environment.TickCount64 % 100000:D5} offset {offset:F0} extent {extent:F0} room {room:F0} under {Under:F0} moved {moved} grew {grew} jumping {scroll.Jumping} taken {scroll.Taken} follows {End.FollowsLatest}"));
		Changed();
	}

	// One follow per frame, not one per growing card. A viewport shrink joins
	// the coalesced follow.
	bool followQueued;
	bool followRoom;

	void Follow(bool room)
	{
		// A shrink that arrives while a follow is already queued still makes that follow jump.
		followRoom |= room;
		if (followQueued) return;
		followQueued = true;
		UiQueue.Enqueue(Scroll.DispatcherQueue, () =>
		{
			bool justRoom = followRoom;
			followQueued = followRoom = false;
			if (detached) return;
			if (!End.FollowsLatest || Under <= 0.5) return;
			// A follow raised by a viewport shrink jumps even when the reader has taken the view
			// or a top is kept.
			if (justRoom || (!scroll.Taken && !keep.Keeps)) Jump(false);
		});
	}

	/// <summary>The reader took the view away from the latest.</summary>
	void Take()
	{
		Taken();
		// A reader's scroll is more recent than the last content growth:
		// drop the kept top instead of replaying it behind the reader.
		keep.End();
		Changed();
	}

	void Grows()
	{
		if (!End.FollowsLatest) return;
		keep.Grows();
		// A growing card starts from a stopped scroll, not one still settling.
		scroll.StopSettling();
	}

	void Taken()
	{
		if (Trace) App.Note(FormattableString.Invariant($"thread {Environment.TickCount64 % 100000:D5} taken"));
		scroll.Take();
		End.Taken();
	}

	void Changed() { EndChanged?.Invoke(); }

	public void Show(IReadOnlyList<ThreadItem> next, bool opening)
	{
		// An open, or a reader at the latest, follows the new rows.
		bool follow = opening || End.FollowsLatest;
		if (opening) scroll.Release();
		bool height = Fold(next, opening, follow);
		// Only a first show of more than 32 rows counts as a cold open.
		bool batch = items.Items.Count == 0 && next.Count > 32;
		// The cold open: the source is detached while a large first batch
		// arrives, so the repeater takes it in one pass.
		if (batch) repeater.ItemsSource = null;
		items.Show(next);
		if (batch) repeater.ItemsSource = items.Items;
		// Following rows settle the scroll for a few passes, more on an open.
		if (follow && Count > 0 && keep.Follows(opening || height))
			scroll.SettleFor(opening ? 6 : 2);
	}

	/// <summary>
	/// Brings a row into view, centred, and takes the view from the latest.
	/// Does nothing for the last row while the reader follows the latest.
	/// </summary>
	public void Reveal(string key)
	{
		int index = -1;
		for (int i = 0; i < items.Items.Count; i++)
			if (items.Items[i].Item.Key == key) { index = i; break; }
		// The last row while following is already where the follow keeps it.
		if (index < 0 || (index == items.Items.Count - 1 && End.FollowsLatest)) return;
		var element = repeater.GetOrCreateElement(index);
		// Lays the element out before asking it into view, so its position is known.
		repeater.UpdateLayout();
		// Taken first so a follow does not pull the view back to the end.
		Taken();
		element.StartBringIntoView(new BringIntoViewOptions
		{
			VerticalAlignmentRatio = 0.5,
			AnimationDesired = false
		});
	}

	/// <summary>Brings a thread down to its latest row.</summary>
	public void Latest()
	{
		End.FollowsLatest = true;
		scroll.Release();
		// A new selection is a fresh job; the old kept top must not stop the
		// first layout from scrolling to the end.
		keep.End();
		// The previous selection's closing room must not outlive it.
		StopClosing();
		// Publishes the floor only when clearing changed it.
		if (fold.Clear()) Floor();
		Jump(true);
		Changed();
	}

	string? lastKey;
	HashSet<long> held = new();

	/// <summary>
	/// Folds the request cards into the floor: open cards hold room, folded
	/// ones may close it, and an answer landing at the end gives the room
	/// back. Returns whether a new last row landed or a held card was
	/// answered.
	/// </summary>
	bool Fold(IReadOnlyList<ThreadItem> next, bool opening, bool follow)
	{
		if (opening)
		{
			StopClosing();
			fold.Reset();
			Floor();
		}
		var off = new List<long>();
		var closeTo = new HashSet<long>();
		var heldNow = new HashSet<long>();
		foreach (var item in next)
			if (item.Kind == RowKind.Request && item.Model is ChatRow { Request: { } card })
			{
				if (card.Folded) closeTo.Add(card.Id);
				else off.Add(card.Id);
				if (card.Holds) heldNow.Add(card.Id);
			}
		int folds = fold.Folds;
		bool raised = fold.Look(off, closeTo, Natural, TopInView);
		// A fold count that moved while a close walks restarts the close
		// from the current height.
		if (closing != null && fold.Folds != folds)
		{
			StopClosing();
			// Holds at least the current height so the restarted close does not jump down.
			raised |= fold.Hold(Math.Max(content.Least, Natural));
		}
		if (raised) { StopClosing(); Floor(); }
		// A new last row while following means a response landed.
		string? key = next.Count > 0 ? next[^1].Key : null;
		bool lands = !opening && follow && lastKey != null && key != lastKey;
		lastKey = key;
		// Previous pass had held cards and this pass has none.
		bool baseline = held.Count > 0 && heldNow.Count == 0;
		bool stillHeld = baseline && held.Overlaps(closeTo);
		held = heldNow;
		// When a row lands, the landing shrink is ignored only if no card still holds. Otherwise
		// the last held cards were just released while following, and one of them is now folded.
		if (lands ? heldNow.Count == 0 : baseline && follow && stillHeld) closesNow = true;
		// The same split decides whether the held room is given back. A landing asks the floor
		// whether it moved. A release asks whether the answer reached the end.
		if (lands ? fold.Moved(heldNow.Count > 0) : baseline && follow && fold.AnswersEnd(stillHeld))
			CloseRoom();
		return lands || (baseline && follow && stillHeld);
	}

	/// <summary>Whether a card's row is laid out with its top inside the reading viewport.</summary>
	bool TopInView(long id)
	{
		for (int i = 0; i < items.Items.Count; i++)
			if (items.Items[i].Item.Model is ChatRow
				{
					Request: { } card
				} && card.Id == id)
			{
				var element = repeater.TryGetElement(i);
				return element != null && TopInView(element);
			}
		return false;
	}

	/// <summary>Whether a laid-out row's top edge sits inside the reading viewport, in the scroll view's own coordinates.</summary>
	bool TopInView(UIElement row)
	{
		var top = row.TransformToVisual(Scroll).TransformPoint(new Point(0, 0)).Y;
		return top >= 0 && top < Scroll.ViewportHeight;
	}

	// Set while an answer lands, until the next layout pass: rows shrinking
	// then are the landing itself, not a reason to move the floor.
	bool closesNow;

	void Shrinks(UIElement row)
	{
		// A shrink caused by a landing answer leaves the floor where it is.
		if (closesNow) return;
		bool top = TopInView(row);
		// Measures against the larger of the held floor and the rows, so a shrink never drops
		// below room already held.
		double natural = Math.Max(content.Least, Natural);
		// One close at a time: a shrink stops any walk in progress.
		StopClosing();
		if (fold.Shrinks(top, natural) ||
			// Publish the floor whenever the panel no longer shows it.
			content.Least != fold.Least) Floor();
	}

	void Floor() { content.Least = fold.Least; }

	EventHandler<object>? closing;

	/// <summary>
	/// The room gives back at a decelerating pace over 250ms, down to the
	/// plain natural layout. Starts off the current frame; a walk already in
	/// progress is left to finish.
	/// </summary>
	void CloseRoom()
	{
		if (closing != null) return;
		double from = content.Least, to = Natural;
		// A room already at its natural height is spent: nothing to walk.
		if (ReduceMotion || from <= to || !fold.Closing(to)) { fold.Clear(); Floor(); return; }
		var clock = Stopwatch.StartNew();
		EventHandler<object> walk = (_, _) =>
		{
			// Ease-out cubic over 250ms. At 125ms, progress is 0.5 and the walk has covered 0.875
			// of the distance, so a floor going from 900 to 750 stands at 768.75.
			double progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / 250);
			if (progress >= 1) { StopClosing(); fold.Clear(); Floor(); return; }
			content.Least = from + (to - from) * (1 - Math.Pow(1 - progress, 3));
		};
		closing = walk;
		CompositionTarget.Rendering += walk;
	}

	void StopClosing()
	{
		// Copies the handler so the same delegate is removed that was added.
		var walk = closing;
		if (walk == null) return;
		CompositionTarget.Rendering -= walk;
		closing = null;
	}

	void Jump(bool animate)
	{
		// Nothing to do when detached or already at the end.
		if (detached || Under <= 0.5) return;
		// disableAnimation is the inverse of animate. The result tells the scroll state whether
		// the jump was accepted.
		scroll.Jumped(Scroll.ChangeView(null, Scroll.ScrollableHeight, null, !animate));
	}

	// Queued dispatcher work reads closed-over fields; stopping the walk alone
	// does not stop handlers already queued.
	public void Detach()
	{
		// Queued follow and measure callbacks check this flag and do nothing once set.
		detached = true;
		StopClosing();
		scroll.StopSettling();
	}

	/// <summary>Space between consecutive rows.</summary>
	public static double GapAfter(RowKind? previous, double gap) =>
		previous is null or RowKind.Stamp ? 0 : gap;
}

internal sealed class FloorPanel : Panel
{
	readonly UIElement rows;
	double least;

	public FloorPanel(UIElement rows)
	{
		this.rows = rows;
		Children.Add(rows);
	}

	public double Least
	{
		get => least;
		// Invalidates only on a real change, because the walk sets this every frame.
		set { if (least != value) { least = value; InvalidateMeasure(); } }
	}

	protected override Size MeasureOverride(Size available)
	{
		rows.Measure(available);
		// Reports at least the floor, so the scroll extent keeps the held room.
		return new Size(rows.DesiredSize.Width, Math.Max(rows.DesiredSize.Height, least));
	}

	protected override Size ArrangeOverride(Size final)
	{
		// Rows arrange at their own height. Any floor beyond that is blank space below them.
		rows.Arrange(new Rect(0, 0, final.Width, rows.DesiredSize.Height));
		return final;
	}
}

/// <summary>
/// The rows ItemsRepeater recycles, pooled per row kind, with counts of
/// rows realized and rows made.
/// </summary>
internal sealed class RowFactory : IElementFactory
{
	/// <summary>
	/// Static, so the counts sum over every factory.
	/// </summary>
	public static int Realized, Made;
	readonly Dictionary<RowKind, Stack<RowView>> pool = new();
	readonly IThreadContext context;
	readonly Action<UIElement> shrinks;
	readonly Action grows;

	public RowFactory(IThreadContext context, Action<UIElement> shrinks, Action grows)
	{
		this.context = context;
		this.shrinks = shrinks;
		this.grows = grows;
	}

	public UIElement GetElement(ElementFactoryGetArgs args)
	{
		var holder = (Holder<ThreadItem>)args.Data;
		var kind = holder.Item.Kind;
		Realized++;
		// Views are pooled per kind because each view draws only its own kind.
		var element = pool.TryGetValue(kind, out var stack) && stack.Count > 0
			? stack.Pop() : Make(kind);
		element.Hold(holder);
		return element;
	}

	public void RecycleElement(ElementFactoryRecycleArgs args)
	{
		if (args.Element is not RowView row) return;
		(row as RequestRowView)?.Recycled();
		row.Hold(null);
		if (!pool.TryGetValue(row.Kind, out var stack)) pool[row.Kind] = stack = new();
		stack.Push(row);
	}

	RowView Make(RowKind kind)
	{
		Made++;
		return MakeView(kind);
	}

	RowView MakeView(RowKind kind) => kind switch
	{
		RowKind.Stamp => new StampRowView(),
		RowKind.Own => new OwnRowView(context),
		RowKind.Reply => new ReplyRowView(context),
		RowKind.Request => new RequestRowView(context, shrinks, grows),
		RowKind.Waiting => new WaitingRowView(),
		RowKind.Earlier => new EarlierRowView(context),
		RowKind.Rule => new RuleRowView(),
		RowKind.Check => new CheckRowView(context),
		RowKind.Detail => new DetailRowView(),
		RowKind.OutputFile => new OutputFileRowView(context),
		RowKind.OutputBox => new OutputBoxRowView(context),
		RowKind.Fold => new FoldRowView(context),
		RowKind.Step => new StepRowView(context),
		RowKind.Line => new LineRowView(),
		RowKind.Guidance => new GuidanceRowView(),
		RowKind.Plan => new PlanRowView(),
		RowKind.EarlierActivity => new EarlierActivityRowView(context),
		RowKind.ChildHead => new ChildHeadRowView(context),
		_ => new WhoRowView(),
	};
}

/// <summary>
/// A recyclable row: holds its current data, applies the gap above it as
/// top padding, and draws its kind of row.
/// </summary>
internal abstract class RowView : HeldView<ThreadItem>
{
    public abstract RowKind Kind { get; }

    protected override void Draw(ThreadItem item)
    {
        // The gap above a row is its top padding, so recycled views carry no margin.
        Padding = new Thickness(0, item.Gap, 0, 0);
        DrawRow(item);
    }

    protected abstract void DrawRow(ThreadItem item);
}
