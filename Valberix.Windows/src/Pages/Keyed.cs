using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages;

/// One slot of a keyed list; says when what it holds changes.
internal sealed class Holder<T> where T : class
{
	public T Item { get; private set; }
	public event Action? Changed;

	public Holder(T item) { Item = item; }

	public void Set(T item)
	{
		// Equal items raise no Changed, so unchanged rows are not redrawn.
		if (Item.Equals(item)) return;
		Item = item;
		Changed?.Invoke();
	}
}

/// A keyed list shown as an ObservableCollection that never rebuilds. Rows are
/// matched by key, moved or dropped and the rest are handed over in place.
internal sealed class KeyedItems<T> where T : class
{
	private readonly Func<T, string> key;
	private readonly Func<T, int> slot;
	public ObservableCollection<Holder<T>> Items { get; } = new();

	/// `slot` picks which view each row uses; a row whose slot changes is
	/// dropped and added anew.
	public KeyedItems(Func<T, string> key, Func<T, int>? slot = null)
	{
		this.key = key;
		this.slot = slot ?? (_ => 0);
	}

	/// <summary>
	/// Example: old [a,b,c] and next [c,a]. The first pass drops b, giving [a,c]. c is then moved
	/// to index 0 and a matches in place.
	/// </summary>
	public void Show(IReadOnlyList<T> next)
	{
		var items = Items;
		var wanted = new Dictionary<string, int>();
		foreach (var item in next) wanted[key(item)] = slot(item);

		// Runs from the end so removals do not shift indexes still to be visited. Rows whose slot
		// changed are removed so they get a view of the new kind.
		for (var i = items.Count - 1; i >= 0; i--)
		{
			if (!wanted.TryGetValue(key(items[i].Item), out var s) || s != slot(items[i].Item))
				items.RemoveAt(i);
		}

		for (var i = 0; i < next.Count; i++)
		{
			var item = next[i];
			var k = key(item);

			if (i < items.Count && key(items[i].Item) == k)
			{
				items[i].Set(item);
				continue;
			}

			var later = -1;
			for (var j = i + 1; j < items.Count; j++)
			{
				if (key(items[j].Item) != k) continue;
				later = j;
				break;
			}

			if (later >= 0)
			{
				// Moving keeps the holder, so the view bound to it stays and only Set redraws it.
				items.Move(later, i);
				items[i].Set(item);
			}
			else
			{
				items.Insert(i, new(item));
			}
		}

		while (items.Count > next.Count) items.RemoveAt(items.Count - 1);
	}
}

/// A row view that draws whatever its holder holds and redraws when that changes.
internal abstract class HeldView<T> : Grid where T : class
{
	private Holder<T>? holder;

	protected abstract void Draw(T item);

	public void Hold(Holder<T>? next)
	{
		// Unhooks the old holder first, so a reused view never redraws for a row it no longer
		// shows.
		if (holder != null) holder.Changed -= Redraw;
		holder = next;
		if (holder == null) return;
		holder.Changed += Redraw;
		Redraw();
	}

	private void Redraw()
	{
		Draw(holder!.Item);
	}
}

/// Hands out pooled row views to an ItemsRepeater and takes them back.
internal sealed class ViewFactory<T, TView> : IElementFactory where T : class where TView : HeldView<T>
{
	private readonly Func<TView> make;
	private readonly Stack<TView> free = new();

	public ViewFactory(Func<TView> make) { this.make = make; }

	public UIElement GetElement(ElementFactoryGetArgs args)
	{
		var view = free.Count > 0 ? free.Pop() : make();
		// ItemsSource must hold Holder<T> items, or this cast throws.
		view.Hold((Holder<T>)args.Data);
		return view;
	}

	public void RecycleElement(ElementFactoryRecycleArgs args)
	{
		// Elements of another type are not pooled.
		if (args.Element is not TView view) return;
		view.Hold(null);
		free.Push(view);
	}
}
