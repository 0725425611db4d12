// Stand-in for Xamarin.Forms: Layout, Layout<T> and the plain layout pass used by all layouts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
	public abstract class Layout : View
	{
		public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
		public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness),
			propertyChanged: (b, o, n) => ((Layout)b).InvalidateLayout());

		protected Layout()
		{
			InternalChildren.CollectionChanged += OnInternalChildrenChanged;
		}

		internal ObservableCollection<Element> InternalChildren { get; } = new ObservableCollection<Element>();

		public IReadOnlyList<Element> Children => InternalChildren;

		public override IReadOnlyList<Element> LogicalChildren => InternalChildren;

		public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

		public event EventHandler LayoutChanged;

		readonly List<Element> _attached = new List<Element>();

		// Parent/ChildAdded/ChildRemoved for what came in or went out of InternalChildren (any change, Reset included).
		void OnInternalChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			for (int i = _attached.Count - 1; i >= 0; i--)
			{
				var child = _attached[i];
				if (InternalChildren.Contains(child))
					continue;
				_attached.RemoveAt(i);
				if (child is VisualElement ve)
				{
					ve.MeasureInvalidated -= OnChildMeasureInvalidated;
					ve.PropertyChanged -= OnChildPropertyChanged;
				}
				OnChildRemoved(child, i);
			}
			foreach (var child in InternalChildren.ToList())
			{
				if (_attached.Contains(child))
					continue;
				_attached.Add(child);
				if (child is VisualElement ve)
				{
					ve.MeasureInvalidated += OnChildMeasureInvalidated;
					ve.PropertyChanged += OnChildPropertyChanged;
				}
				OnChildAdded(child);
			}
			InvalidateLayout();
			InvalidateMeasure();
		}

		public void ForceLayout() => UpdateChildrenLayout();

		protected virtual void InvalidateLayout()
		{
			if (Width > 0 && Height > 0)
				UpdateChildrenLayout();
		}

		void OnChildMeasureInvalidated(object sender, EventArgs e) => OnChildMeasureInvalidated();

		void OnChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IsVisible))
				OnChildMeasureInvalidated();
		}

		// A child's requests/visibility/margins changed: lay out again and tell the parent our size may have changed.
		protected virtual void OnChildMeasureInvalidated()
		{
			InvalidateLayout();
			InvalidateMeasure();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			UpdateChildrenLayout();
		}

		protected void UpdateChildrenLayout()
		{
			var p = Padding;
			double w = Math.Max(0, (Width > 0 ? Width : 0) - p.Left - p.Right);
			double h = Math.Max(0, (Height > 0 ? Height : 0) - p.Top - p.Bottom);
			LayoutChildren(p.Left, p.Top, w, h);
			LayoutChanged?.Invoke(this, EventArgs.Empty);
		}

		protected abstract void LayoutChildren(double x, double y, double width, double height);

		/// <summary>
		/// Unlike Xamarin.Forms, which measures the child and places it by its HorizontalOptions
		/// and VerticalOptions, this stub only takes the margin off the region and gives the child
		/// all that is left, so every child fills its slot.
		/// </summary>
		public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region)
		{
			if (child == null)
				return;
			if (child is View v)
			{
				var m = v.Margin;
				region = new Rectangle(region.X + m.Left, region.Y + m.Top, Math.Max(0, region.Width - m.Left - m.Right), Math.Max(0, region.Height - m.Top - m.Bottom));
			}
			child.Layout(region);
		}

		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			double w = double.IsInfinity(widthConstraint) ? DesiredWidth(heightConstraint) : widthConstraint;
			var size = new Size(w, DesiredHeight(w));
			return new SizeRequest(size, size);
		}

		// Height the layout wants for a given width (no renderer: requests, children and a default row height).
		internal virtual double DesiredHeight(double width)
		{
			var p = Padding;
			double h = 0;
			foreach (var c in InternalChildren.OfType<View>())
				h = Math.Max(h, LayoutHelper.Height(c, width - p.Left - p.Right));
			return h + p.Top + p.Bottom;
		}

		internal virtual double DesiredWidth(double height)
		{
			var p = Padding;
			double w = 0;
			foreach (var c in InternalChildren.OfType<View>())
				w = Math.Max(w, LayoutHelper.Width(c, height));
			return w + p.Left + p.Right;
		}
	}

	[ContentProperty(nameof(Children))]
	public abstract class Layout<T> : Layout, IViewContainer<T> where T : View
	{
		readonly ElementList _children;

		protected Layout()
		{
			_children = new ElementList(this);
		}

		public new IList<T> Children => _children;

		protected virtual void OnAdded(T view) { }
		protected virtual void OnRemoved(T view) { }

		/// <summary>
		/// Xamarin.Forms leaves LayoutChildren abstract in Layout&lt;T&gt;; this stub fills it in,
		/// giving every child the same top-left corner and the full width, one on top of another,
		/// with only its own measured height (0 when hidden).
		/// </summary>
		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			foreach (var c in InternalChildren.OfType<View>())
				LayoutChildIntoBoundingRegion(c, new Rectangle(x, y, width, LayoutHelper.Height(c, width)));
		}

		internal void RaiseAdded(T view) => OnAdded(view);
		internal void RaiseRemoved(T view) => OnRemoved(view);

		internal class ElementList : IList<T>, INotifyCollectionChanged
		{
			readonly Layout<T> _owner;
			public ElementList(Layout<T> owner) { _owner = owner; }
			ObservableCollection<Element> Inner => _owner.InternalChildren;

			public event NotifyCollectionChangedEventHandler CollectionChanged
			{
				add => Inner.CollectionChanged += value;
				remove => Inner.CollectionChanged -= value;
			}

			public T this[int index]
			{
				get => (T)Inner[index];
				set { var old = (T)Inner[index]; Inner[index] = value; _owner.RaiseRemoved(old); _owner.RaiseAdded(value); }
			}
			public int Count => Inner.Count;
			public bool IsReadOnly => false;
			public void Add(T item) { if (item == null) throw new ArgumentNullException(nameof(item)); Inner.Add(item); _owner.RaiseAdded(item); }
			public void Insert(int index, T item) { Inner.Insert(index, item); _owner.RaiseAdded(item); }
			public bool Remove(T item) { if (!Inner.Remove(item)) return false; _owner.RaiseRemoved(item); return true; }
			public void RemoveAt(int index) { var old = (T)Inner[index]; Inner.RemoveAt(index); _owner.RaiseRemoved(old); }
			public void Clear() { var old = Inner.Cast<T>().ToList(); Inner.Clear(); foreach (var o in old) _owner.RaiseRemoved(o); }
			public bool Contains(T item) => Inner.Contains(item);
			public int IndexOf(T item) => Inner.IndexOf(item);
			public void CopyTo(T[] array, int arrayIndex) { foreach (var c in Inner) array[arrayIndex++] = (T)c; }
			public IEnumerator<T> GetEnumerator() => Inner.Cast<T>().ToList().GetEnumerator();
			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}
	}

	public interface IViewContainer<T> where T : VisualElement
	{
		IList<T> Children { get; }
	}

	// Rough sizes for views: no renderer measures text, so a view without requests gets core's default measure.
	internal static class LayoutHelper
	{
		public const double DefaultWidth = 80;

		public static double Height(View v, double width)
		{
			if (v == null || !v.IsVisible)
				return 0;
			var m = v.Margin;
			double w = double.IsNaN(width) || width < 0 ? double.PositiveInfinity : Math.Max(0, width - m.Left - m.Right);
			return v.Measure(w, double.PositiveInfinity).Request.Height + m.Top + m.Bottom;
		}

		public static double Width(View v, double height)
		{
			if (v == null || !v.IsVisible)
				return 0;
			var m = v.Margin;
			double h = double.IsNaN(height) || height < 0 ? double.PositiveInfinity : Math.Max(0, height - m.Top - m.Bottom);
			return v.Measure(double.PositiveInfinity, h).Request.Width + m.Left + m.Right;
		}
	}
}
