/*
 * Builds the expandable "ended" and "later" sections and the row views that draw their items.
 * EndedView always shows a list of lines, plus a button that folds open a second list built from
 * day groups; LaterView folds a single list open under a clock button. Each list is a KeyedItems
 * collection bound to an ItemsRepeater, whose ViewFactory hands out pooled HeldView rows that
 * redraw when their Holder's item changes. Both views store the latest data first and fill the
 * folding list only while it is open, clearing it again on close.
 */
using System;
using System.Collections.Generic;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace Valberix.Windows.Pages;

internal sealed class EndedView : StackPanel
{
	/// <summary>
	/// Lines shown whether or not the section is open, matched by Key so a new Show updates
	/// existing rows in place.
	/// </summary>
	private readonly KeyedItems<EndedLine> always;
	/// <summary>
	/// Items for the folding list; Show fills it while open and DrawRest clears it on close.
	/// </summary>
	private readonly KeyedItems<EndedItem> rest;
	private readonly ItemsRepeater restList;
	private readonly Button more;
	private readonly TextBlock moreWords;
	private readonly ContentControl chevron;
	/// <summary>
	/// Keys of lines whose runs are expanded; both repeaters toggle the same set, so a click in
	/// either list changes what Items() builds for the folding list.
	/// </summary>
	private readonly HashSet<string> opened = [];
	private bool open;
	/// <summary>
	/// Last day groups passed to Show, kept so the folding list can be rebuilt on open or on a
	/// toggle without fresh data.
	/// </summary>
	private IReadOnlyList<(string Day, IReadOnlyList<EndedLine> Lines)> days = [];

	public EndedView(Action<long> openRow)
	{
		always = new(line => line.Key);
		rest = new(item => item.Key);
		moreWords = Look.Words("", 14, 20, Look.Muted, false, false);
		chevron = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };

		moreWords.VerticalAlignment = VerticalAlignment.Center;
		more = new()
		{
			Style = (Style)Application.Current.Resources["QuietButtonStyle"],
			HorizontalAlignment = HorizontalAlignment.Left,
			Content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				MinHeight = 32,
				Padding = new Thickness(10, 0, 0, 0),
				Children = { moreWords, chevron },
			},
		};
		// Stays hidden until Show receives a non-null moreText.
		more.Visibility = Visibility.Collapsed;
		more.Click += (_, _) =>
		{
			// open flips before ExpansionChanged fires, so a handler reading IsOpen sees the new
			// state; DrawRest then fills or clears the list to match.
			open = !open;
			ExpansionChanged?.Invoke();
			DrawRest();
		};

		Children.Add(new ItemsRepeater
		{
			Layout = new StackLayout { Spacing = 0 },
			ItemTemplate = new ViewFactory<EndedLine, EndedLineView>(() => new(line =>
			{
				// A line without Runs opens its row by Id. Otherwise Remove returns false when the
				// key is absent, so the key is added: a first click on key "a" adds it, a second
				// click removes it.
				if (line.Runs == null) openRow(line.Id);
				else
				{
					if (!opened.Remove(line.Key)) opened.Add(line.Key);
					rest.Show(Items());
				}
			})),
			ItemsSource = always.Items,
		});
		Children.Add(more);
		restList = new ItemsRepeater
		{
			Layout = new StackLayout { Spacing = 0 },
			ItemTemplate = new ViewFactory<EndedItem, EndedItemView>(() => new(line =>
			{
				if (line.Runs == null) openRow(line.Id);
				else
				{
					if (!opened.Remove(line.Key)) opened.Add(line.Key);
					rest.Show(Items());
				}
			})),
			ItemsSource = rest.Items,
		};
		Children.Add(restList);
		// open starts false, so this first draw collapses the folding list and shows the
		// right-pointing chevron.
		DrawRest();
	}

	public Action? ExpansionChanged { get; set; }
	public bool IsOpen => open;

	public void Show(IReadOnlyList<EndedLine> first, string? moreText,
		IReadOnlyList<(string Day, IReadOnlyList<EndedLine> Lines)> byDay)
	{
		always.Show(first);

		moreWords.Text = moreText ?? "";
		AutomationProperties.SetName(more, moreText ?? "");
		// Only null hides the button; an empty string still shows it with no words.
		more.Visibility = moreText == null ? Visibility.Collapsed : Visibility.Visible;

		days = byDay;
		// While closed, the groups are only stored; DrawRest reads them on the next open.
		if (open) rest.Show(Items());
	}

	private void DrawRest()
	{
		chevron.Content = Icons.Of(open ? Icons.ChevronDown : Icons.ChevronRight, Look.Muted, 12);
		if (open)
		{
			rest.Show(Items());
			restList.Visibility = Visibility.Visible;
		}
		else
		{
			restList.Visibility = Visibility.Collapsed;
			// Clearing the holders lets the repeater recycle their views; the next open inserts
			// every item anew through KeyedItems.Show.
			rest.Items.Clear();
		}
	}

	private List<EndedItem> Items()
	{
		return EndedRows.Items(days, opened);
	}
}

internal sealed class LaterView : StackPanel
{
	private readonly KeyedItems<LaterRowModel> rows;
	private readonly ItemsRepeater list;
	private readonly Border rule;
	private readonly Button more;
	private readonly TextBlock moreWords;
	private readonly ContentControl chevron;
	/// <summary>
	/// Latest rows, kept while closed so opening can show them without another Show call.
	/// </summary>
	private IReadOnlyList<LaterRowModel> shown = [];

	public LaterView(Action<long> openRow, Action closed)
	{
		rows = new(row => row.Key);
		moreWords = Look.Words("", 14, 20, Look.Muted, false, false);
		chevron = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
		moreWords.VerticalAlignment = VerticalAlignment.Center;

		var clock = Icons.Of(Icons.Clock, Look.Muted, 14);
		clock.VerticalAlignment = VerticalAlignment.Center;
		more = new()
		{
			Style = (Style)Application.Current.Resources["QuietButtonStyle"],
			HorizontalAlignment = HorizontalAlignment.Left,
			Content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				MinHeight = 32,
				Padding = new Thickness(10, 0, 0, 0),
				Children = { clock, moreWords, chevron },
			},
		};
		more.Click += (_, _) =>
		{
			IsOpen = !IsOpen;
			Draw();
			// The closed callback runs only when folding shut, after Draw has cleared the rows.
			if (!IsOpen) closed();
		};
		Children.Add(more);

		list = new ItemsRepeater
		{
			Layout = new StackLayout { Spacing = 0 },
			ItemTemplate = new ViewFactory<LaterRowModel, LaterItemView>(() => new(row => openRow(row.Id))),
			ItemsSource = rows.Items,
		};
		rule = new()
		{
			Margin = new Thickness(8, 2, 0, 6),
			BorderBrush = Look.CardEdge,
			BorderThickness = new Thickness(1, 0, 0, 0),
			Padding = new Thickness(4, 0, 0, 0),
			Child = list,
		};
		Children.Add(rule);
		// The whole view, button included, stays hidden until Show receives non-null words.
		Visibility = Visibility.Collapsed;
		Draw();
	}

	public bool IsOpen { get; private set; }

	public void Show(string? words, IReadOnlyList<LaterRowModel> next)
	{
		moreWords.Text = words ?? "";
		AutomationProperties.SetName(more, words ?? "");
		// Unlike EndedView, a null text hides the entire view rather than only the button.
		Visibility = words == null ? Visibility.Collapsed : Visibility.Visible;
		shown = next;
		// Rows are only stored while closed; Draw shows them on open.
		if (IsOpen) rows.Show(shown);
	}

	private void Draw()
	{
		chevron.Content = Icons.Of(IsOpen ? Icons.ChevronDown : Icons.ChevronRight, Look.Muted, 12);
		// Reports the fold state to assistive tools alongside the chevron change.
		AutomationProperties.SetItemStatus(more, FoldWords.State(IsOpen));
		if (IsOpen)
		{
			rows.Show(shown);
			rule.Visibility = Visibility.Visible;
		}
		else
		{
			rule.Visibility = Visibility.Collapsed;
			rows.Items.Clear();
		}
	}
}

internal sealed class LaterItemView : HeldView<LaterRowModel>
{
	private readonly Grid face;
	private readonly Button button;
	/// <summary>
	/// Model from the last Draw; a click before any Draw is ignored.
	/// </summary>
	private LaterRowModel? row;
	private readonly TextBlock title = Look.Words("", 14, 20, null, false, true);
	private readonly TextBlock line = Look.Words("", 12, 16, Look.Muted, false, false);
	private readonly FrameworkElement hourglass = Icons.Of(Icons.Hourglass, Look.Orange, 12);

	public LaterItemView(Action<LaterRowModel> press)
	{
		title.MaxLines = 2;
		title.TextTrimming = TextTrimming.CharacterEllipsis;

		// Hit-testable so the wait tip can pop.
		hourglass.VerticalAlignment = VerticalAlignment.Center;
		hourglass.IsHitTestVisible = true;

		var status = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children = { line, hourglass },
		};
		face = new()
		{
			Padding = new Thickness(6, 5, 6, 5),
			CornerRadius = new CornerRadius(4),
		};
		face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		face.Children.Add(title);
		Grid.SetRow(status, 1);
		face.Children.Add(status);

		button = new()
		{
			Style = (Style)Application.Current.Resources["QuietButtonStyle"],
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Content = face,
		};
		button.PointerEntered += (_, _) => title.TextDecorations = TextDecorations.Underline;
		button.PointerExited += (_, _) => title.TextDecorations = TextDecorations.None;
		button.Click += (_, _) => { if (row != null) press(row); };
		Children.Add(button);
	}

	protected override void Draw(LaterRowModel item)
	{
		row = item;
		title.Text = item.Title;
		line.Text = item.Line;
		// The hourglass and its tooltip both follow WaitWords: null hides the icon and sets a null
		// tooltip.
		hourglass.Visibility = item.WaitWords == null ? Visibility.Collapsed : Visibility.Visible;
		ToolTipService.SetToolTip(hourglass, item.WaitWords);
		// Rows marked InView get a faint white background; others have none.
		face.Background = item.InView ? Look.Brush(Look.White(0.06)) : null;
		AutomationProperties.SetName(button, item.Spoken);
		// The automation id is built from the Id, so Id 42 gives "needs-later-42".
		AutomationProperties.SetAutomationId(button, "needs-later-" + item.Id);
	}
}

/// <summary>
/// Shared row face for both ended lists; the owning view adds Button to its own children.
/// </summary>
internal sealed class EndedRowFace
{
	private readonly AgentGlyph mark = new() { Side = 16, VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock title = Look.Words("", 14, 20, null, false, false);
	private readonly TextBlock note = Look.Words("", 12, 16, Look.Muted, false, false);
	private readonly TextBlock badge = Look.Words("", 12, 16, Look.Brush(Look.Rgb(255, 107, 107)), true, false);
	private readonly Border capsule;
	/// <summary>
	/// Line from the last Show; a click before any Show is ignored.
	/// </summary>
	private EndedLine? line;

	public Button Button { get; }

	public EndedRowFace(Action<EndedLine> press)
	{
		var face = new Grid
		{
			MinHeight = 36,
			Padding = new Thickness(10, 0, 10, 0),
			ColumnSpacing = 8,
		};
		face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		face.Children.Add(mark);
		title.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(title, 1);
		face.Children.Add(title);

		capsule = new Border
		{
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(7, 2, 7, 2),
			Background = Look.Brush(global::Windows.UI.Color.FromArgb(0x29, 0xFF, 0x3B, 0x30)),
			VerticalAlignment = VerticalAlignment.Center,
			Child = badge,
		};
		Grid.SetColumn(capsule, 2);
		face.Children.Add(capsule);

		note.VerticalAlignment = VerticalAlignment.Center;
		// Note shares column 2 with the badge capsule; Show makes at most one of them visible.
		Grid.SetColumn(note, 2);
		face.Children.Add(note);

		Button = new()
		{
			Style = (Style)Application.Current.Resources["QuietButtonStyle"],
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Content = face,
		};
		Button.Click += (_, _) => { if (line != null) press(line); };
	}

	public void Show(EndedLine next)
	{
		line = next;
		mark.Mark = next.Mark;
		// An indented line hides its mark, is shifted 16 to the right and drawn muted.
		mark.Visibility = next.Indent ? Visibility.Collapsed : Visibility.Visible;
		title.Text = next.Title;
		title.Foreground = next.Indent ? Look.Muted : Look.Text;
		title.Margin = new Thickness(next.Indent ? 16 : 0, 0, 0, 0);

		badge.Text = next.Badge ?? "";
		capsule.Visibility = next.Badge == null ? Visibility.Collapsed : Visibility.Visible;
		// The badge takes precedence over the note. Badge "3" shows the capsule and hides the
		// note; Badge null with Note "2h" shows the note; with both null neither shows.
		note.Text = next.Badge == null ? next.Note ?? "" : "";
		note.Visibility = next.Badge == null && next.Note != null ? Visibility.Visible : Visibility.Collapsed;
		AutomationProperties.SetName(Button, next.Title);
		// A line without Runs cannot fold, so it reports an empty status instead of an open or
		// closed state.
		AutomationProperties.SetItemStatus(Button, next.Runs == null ? "" : FoldWords.State(next.Opened));
	}
}

internal sealed class EndedLineView : HeldView<EndedLine>
{
	private readonly EndedRowFace face;

	public EndedLineView(Action<EndedLine> press)
	{
		face = new EndedRowFace(press);
		Children.Add(face.Button);
	}

	/// <summary>
	/// Runs on Hold and again whenever the holder's Set receives an item that is not Equal to the
	/// current one.
	/// </summary>
	protected override void Draw(EndedLine item)
	{
		face.Show(item);
	}
}

internal sealed class EndedItemView : HeldView<EndedItem>
{
	private readonly Grid heading;
	private readonly EndedRowFace face;
	private readonly TextBlock day = Look.Words("", 12, 16, Look.Muted, true, false);

	public EndedItemView(Action<EndedLine> press)
	{
		day.VerticalAlignment = VerticalAlignment.Bottom;
		heading = new Grid
		{
			MinHeight = 28,
			Padding = new Thickness(10, 0, 0, 0),
			Children = { day },
		};
		face = new EndedRowFace(press);
		Children.Add(heading);
		Children.Add(face.Button);
	}

	protected override void Draw(EndedItem item)
	{
		// An item with a null Line is a day heading: the heading shows and the button collapses,
		// and the reverse for a line. Pooled views can switch between the two kinds, so both
		// visibilities are set on every draw.
		heading.Visibility = item.Line == null ? Visibility.Visible : Visibility.Collapsed;
		face.Button.Visibility = item.Line == null ? Visibility.Collapsed : Visibility.Visible;

		if (item.Line is { } line)
		{
			face.Show(line);
			return;
		}

		// A null Day leaves the heading blank.
		day.Text = item.Day ?? "";
	}
}
