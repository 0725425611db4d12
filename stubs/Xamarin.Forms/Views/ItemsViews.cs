// Stand-in for Xamarin.Forms: ItemsView, StructuredItemsView, SelectableItemsView, CollectionView,
// CarouselView, IndicatorView, items layouts and their enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
	/// <summary>
	/// Item lists are realized as ordinary child elements. ItemsView turns each ItemsSource item
	/// into an element through ItemTemplate, or into a Label of its text, and keeps them in Rows.
	/// Sync then sets the leading elements, the rows (or else the empty view) and the trailing
	/// elements as logical children and lays them out. An Add or Remove with a usable index edits
	/// Rows in place. Any other collection change rebuilds them all, as does setting the source, a
	/// template, the empty view, the header or the footer. StructuredItemsView places children by
	/// its items layout, and CarouselView gives each one the full area.
	/// </summary>
	public enum ItemsLayoutOrientation { Vertical, Horizontal }
	public enum SnapPointsType { None, Mandatory, MandatorySingle }
	public enum SnapPointsAlignment { Start, Center, End }
	public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
	public enum SelectionMode { None, Single, Multiple }
	public enum ItemsUpdatingScrollMode { KeepItemsInView = 0, KeepScrollOffset, KeepLastItemInView }

	public interface IItemsLayout : INotifyPropertyChanged { }

	public abstract class ItemsLayout : BindableObject, IItemsLayout
	{
		public static readonly BindableProperty SnapPointsAlignmentProperty = BindableProperty.Create(nameof(SnapPointsAlignment), typeof(SnapPointsAlignment), typeof(ItemsLayout), SnapPointsAlignment.Start);
		public static readonly BindableProperty SnapPointsTypeProperty = BindableProperty.Create(nameof(SnapPointsType), typeof(SnapPointsType), typeof(ItemsLayout), SnapPointsType.None);

		// Bindable here (get-only in Xamarin.Forms) so that XAML can set it on the parameterless constructors below.
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ItemsLayoutOrientation), typeof(ItemsLayout), ItemsLayoutOrientation.Vertical);

		protected ItemsLayout(ItemsLayoutOrientation orientation) { SetValue(OrientationProperty, orientation); }

		public ItemsLayoutOrientation Orientation => (ItemsLayoutOrientation)GetValue(OrientationProperty);
		public SnapPointsAlignment SnapPointsAlignment { get => (SnapPointsAlignment)GetValue(SnapPointsAlignmentProperty); set => SetValue(SnapPointsAlignmentProperty, value); }
		public SnapPointsType SnapPointsType { get => (SnapPointsType)GetValue(SnapPointsTypeProperty); set => SetValue(SnapPointsTypeProperty, value); }
	}

	public class LinearItemsLayout : ItemsLayout
	{
		public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
		public static readonly IItemsLayout Horizontal = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
		public static readonly IItemsLayout CarouselVertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { SnapPointsType = SnapPointsType.MandatorySingle, SnapPointsAlignment = SnapPointsAlignment.Center };
		public static readonly IItemsLayout CarouselDefault = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal) { SnapPointsType = SnapPointsType.MandatorySingle, SnapPointsAlignment = SnapPointsAlignment.Center };
		public static readonly BindableProperty ItemSpacingProperty = BindableProperty.Create(nameof(ItemSpacing), typeof(double), typeof(LinearItemsLayout), 0d);

		public LinearItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
		public LinearItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }

		public double ItemSpacing { get => (double)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
	}

	public class GridItemsLayout : ItemsLayout
	{
		public static readonly BindableProperty SpanProperty = BindableProperty.Create(nameof(Span), typeof(int), typeof(GridItemsLayout), 1, validateValue: (b, v) => (int)v >= 1);
		public static readonly BindableProperty VerticalItemSpacingProperty = BindableProperty.Create(nameof(VerticalItemSpacing), typeof(double), typeof(GridItemsLayout), 0d);
		public static readonly BindableProperty HorizontalItemSpacingProperty = BindableProperty.Create(nameof(HorizontalItemSpacing), typeof(double), typeof(GridItemsLayout), 0d);

		public GridItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
		public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
		public GridItemsLayout(int span, ItemsLayoutOrientation orientation) : base(orientation) { Span = span; }

		public int Span { get => (int)GetValue(SpanProperty); set => SetValue(SpanProperty, value); }
		public double VerticalItemSpacing { get => (double)GetValue(VerticalItemSpacingProperty); set => SetValue(VerticalItemSpacingProperty, value); }
		public double HorizontalItemSpacing { get => (double)GetValue(HorizontalItemSpacingProperty); set => SetValue(HorizontalItemSpacingProperty, value); }
	}

	public class ItemsLayoutTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			var s = (value ?? "").Trim();
			if (s == "VerticalList")
				return LinearItemsLayout.Vertical;
			if (s == "HorizontalList")
				return LinearItemsLayout.Horizontal;
			var parts = s.Split(',').Select(p => p.Trim()).ToArray();
			int span = parts.Length > 1 ? int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 1;
			if (parts[0] == "VerticalGrid")
				return new GridItemsLayout(span, ItemsLayoutOrientation.Vertical);
			if (parts[0] == "HorizontalGrid")
				return new GridItemsLayout(span, ItemsLayoutOrientation.Horizontal);
			throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(IItemsLayout)}");
		}
	}

	public abstract class ItemsView : View
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty EmptyViewProperty = BindableProperty.Create(nameof(EmptyView), typeof(object), typeof(ItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.Create(nameof(EmptyViewTemplate), typeof(DataTemplate), typeof(ItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ItemsView), ScrollBarVisibility.Default);
		public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ItemsView), ScrollBarVisibility.Default);
		public static readonly BindableProperty RemainingItemsThresholdProperty = BindableProperty.Create(nameof(RemainingItemsThreshold), typeof(int), typeof(ItemsView), -1);
		public static readonly BindableProperty RemainingItemsThresholdReachedCommandProperty = BindableProperty.Create(nameof(RemainingItemsThresholdReachedCommand), typeof(ICommand), typeof(ItemsView), null);
		public static readonly BindableProperty RemainingItemsThresholdReachedCommandParameterProperty = BindableProperty.Create(nameof(RemainingItemsThresholdReachedCommandParameter), typeof(object), typeof(ItemsView), null);
		public static readonly BindableProperty ItemsUpdatingScrollModeProperty = BindableProperty.Create(nameof(ItemsUpdatingScrollMode), typeof(ItemsUpdatingScrollMode), typeof(ItemsView), ItemsUpdatingScrollMode.KeepItemsInView);

		internal static void Rerealize(BindableObject b, object o, object n) => ((ItemsView)b).Realize();

		readonly ItemsSourceObserver _observer;
		// Realized rows in order: (item, element).
		internal readonly List<Row> Rows = new List<Row>();
		Element _emptyElement;

		internal sealed class Row
		{
			public object Item;
			public Element Element;
		}

		protected ItemsView()
		{
			_observer = new ItemsSourceObserver(OnCollectionChanged);
		}

		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public object EmptyView { get => GetValue(EmptyViewProperty); set => SetValue(EmptyViewProperty, value); }
		public DataTemplate EmptyViewTemplate { get => (DataTemplate)GetValue(EmptyViewTemplateProperty); set => SetValue(EmptyViewTemplateProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
		public int RemainingItemsThreshold { get => (int)GetValue(RemainingItemsThresholdProperty); set => SetValue(RemainingItemsThresholdProperty, value); }
		public ICommand RemainingItemsThresholdReachedCommand { get => (ICommand)GetValue(RemainingItemsThresholdReachedCommandProperty); set => SetValue(RemainingItemsThresholdReachedCommandProperty, value); }
		public object RemainingItemsThresholdReachedCommandParameter { get => GetValue(RemainingItemsThresholdReachedCommandParameterProperty); set => SetValue(RemainingItemsThresholdReachedCommandParameterProperty, value); }
		public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get => (ItemsUpdatingScrollMode)GetValue(ItemsUpdatingScrollModeProperty); set => SetValue(ItemsUpdatingScrollModeProperty, value); }

		public event EventHandler RemainingItemsThresholdReached;

		// Host entry points: the user scrolled near the end / scrolled.
		public void SendRemainingItemsThresholdReached()
		{
			RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty);
			var cmd = RemainingItemsThresholdReachedCommand;
			if (cmd != null && cmd.CanExecute(RemainingItemsThresholdReachedCommandParameter))
				cmd.Execute(RemainingItemsThresholdReachedCommandParameter);
		}


		internal Element CreateElement(DataTemplate template, object item)
		{
			if (template == null)
				return new Label { Text = item?.ToString(), BindingContext = item };
			var content = ItemsRealizer.Create(template, item, this);
			if (content is ViewCell vc)
				return vc.View;
			return content as Element;
		}

		/// <summary>
		/// An element is built for every item at once. The Xamarin.Forms CollectionView and
		/// CarouselView virtualize instead and create only the items near the visible area.
		/// </summary>
		internal virtual void BuildRows(IEnumerable source)
		{
			foreach (var item in source)
				Rows.Add(new Row { Item = item, Element = CreateElement(ItemTemplate, item) });
		}

		internal virtual IEnumerable<Element> LeadingElements => Enumerable.Empty<Element>();
		internal virtual IEnumerable<Element> TrailingElements => Enumerable.Empty<Element>();

		internal void Realize()
		{
			if (_observer == null)
				return;
			_observer.Watch(ItemsSource, false);
			Rows.Clear();
			if (ItemsSource != null)
				BuildRows(ItemsSource);
			_emptyElement = null;
			Sync();
		}

		void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0 && e.NewStartingIndex <= Rows.Count)
			{
				int i = e.NewStartingIndex;
				foreach (var item in e.NewItems)
					Rows.Insert(i++, new Row { Item = item, Element = CreateElement(ItemTemplate, item) });
				Sync();
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= Rows.Count)
			{
				Rows.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
				Sync();
			}
			else
				Realize();
		}

		Element EmptyElement()
		{
			if (_emptyElement != null)
				return _emptyElement;
			var empty = EmptyView;
			if (empty is Element e)
				_emptyElement = e;
			else if (EmptyViewTemplate != null)
			{
				_emptyElement = ItemsRealizer.Create(EmptyViewTemplate, empty, this) as Element;
				if (_emptyElement != null && empty == null)
					_emptyElement.ClearValue(BindingContextProperty);
			}
			else if (empty != null)
				_emptyElement = new Label { Text = empty.ToString() };
			return _emptyElement;
		}

		internal void Sync()
		{
			var desired = new List<Element>(LeadingElements.Where(e => e != null));
			if (Rows.Count == 0)
			{
				var empty = EmptyElement();
				if (empty != null)
					desired.Add(empty);
			}
			else
				desired.AddRange(Rows.Where(r => r.Element != null).Select(r => r.Element));
			desired.AddRange(TrailingElements.Where(e => e != null));
			ItemsRealizer.SyncLogicalChildren(this, desired);
			OnRowsChanged();
			LayoutItems();
			InvalidateMeasure();
		}

		internal virtual void OnRowsChanged() { }

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			LayoutItems();
		}

		// Wants the height of its realized items (at least a row), as an unscrolled list would.
		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			double w = double.IsInfinity(widthConstraint) ? 400 : widthConstraint;
			var views = LogicalChildren.OfType<View>().ToList();
			double h = this is CarouselView ? views.Select(v => LayoutHelper.Height(v, w)).DefaultIfEmpty(0).Max() : views.Sum(v => LayoutHelper.Height(v, w));
			var size = new Size(w, Math.Max(h, 40));
			return new SizeRequest(size, size);
		}

		internal virtual void LayoutItems()
		{
			if (Width <= 0)
				return;
			double y = 0;
			foreach (var v in LogicalChildren.OfType<View>())
			{
				double h = LayoutHelper.Height(v, Width);
				Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(0, y, Width, h));
				y += h;
			}
		}
	}

	public class StructuredItemsView : ItemsView
	{
		public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(StructuredItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(StructuredItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(StructuredItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(StructuredItemsView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty ItemsLayoutProperty = BindableProperty.Create(nameof(ItemsLayout), typeof(IItemsLayout), typeof(StructuredItemsView), null,
			propertyChanged: (b, o, n) => (b as ItemsView)?.LayoutItems(), defaultValueCreator: b => LinearItemsLayout.Vertical);
		public static readonly BindableProperty ItemSizingStrategyProperty = BindableProperty.Create(nameof(ItemSizingStrategy), typeof(ItemSizingStrategy), typeof(StructuredItemsView), ItemSizingStrategy.MeasureAllItems);

		Element _header, _footer;

		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
		public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
		public DataTemplate FooterTemplate { get => (DataTemplate)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
		[TypeConverter(typeof(ItemsLayoutTypeConverter))]
		public IItemsLayout ItemsLayout { get => (IItemsLayout)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }
		public ItemSizingStrategy ItemSizingStrategy { get => (ItemSizingStrategy)GetValue(ItemSizingStrategyProperty); set => SetValue(ItemSizingStrategyProperty, value); }

		static Element HeaderFooter(ItemsView owner, object value, DataTemplate template, ref Element cache)
		{
			if (value is Element e)
				return cache = e;
			if (cache != null && (template != null ? cache.BindingContext == value : (cache as Label)?.Text == value?.ToString()))
				return cache;
			if (template != null)
				return cache = ItemsRealizer.Create(template, value, owner) as Element;
			return cache = value != null ? new Label { Text = value.ToString() } : null;
		}

		internal override IEnumerable<Element> LeadingElements
		{
			get { var h = HeaderFooter(this, Header, HeaderTemplate, ref _header); return h != null ? new[] { h } : Enumerable.Empty<Element>(); }
		}

		internal override IEnumerable<Element> TrailingElements
		{
			get { var f = HeaderFooter(this, Footer, FooterTemplate, ref _footer); return f != null ? new[] { f } : Enumerable.Empty<Element>(); }
		}

		/// <summary>
		/// Only Span, Orientation and LinearItemsLayout.ItemSpacing shape this layout.
		/// GridItemsLayout's VerticalItemSpacing and HorizontalItemSpacing, snap points and
		/// ItemSizingStrategy are ignored, while Xamarin.Forms applies them; for example,
		/// MeasureFirstItem there sizes every item from the first one, but here each item is
		/// measured.
		/// </summary>
		internal override void LayoutItems()
		{
			if (Width <= 0)
				return;
			var layout = ItemsLayout;
			int span = layout is GridItemsLayout g ? Math.Max(1, g.Span) : 1;
			bool horizontal = layout is ItemsLayout il && il.Orientation == ItemsLayoutOrientation.Horizontal;
			double spacing = layout is LinearItemsLayout ll ? ll.ItemSpacing : 0;
			double x = 0, y = 0, rowHeight = 0;
			int col = 0;
			var items = new HashSet<Element>(Rows.Select(r => r.Element).Where(e => e != null));
			foreach (var v in LogicalChildren.OfType<View>())
			{
				if (!items.Contains(v) || (span == 1 && !horizontal))
				{
					if (col > 0) { y += rowHeight; col = 0; rowHeight = 0; }
					double h = LayoutHelper.Height(v, Width);
					Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(0, y, Width, h));
					y += h + spacing;
					continue;
				}
				if (horizontal && span == 1)
				{
					double w = LayoutHelper.Width(v, Height);
					Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(x, 0, w, Height));
					x += w + spacing;
					continue;
				}
				double cw = Width / span;
				double ch = LayoutHelper.Height(v, cw);
				Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(col * cw, y, cw, ch));
				rowHeight = Math.Max(rowHeight, ch);
				if (++col == span) { y += rowHeight; col = 0; rowHeight = 0; }
			}
		}
	}

	/// <summary>
	/// Only SelectionMode and SelectedItem exist here. There is no SelectedItems, SelectionChanged
	/// or SelectionChangedCommand as in Xamarin.Forms, so no selection event or command follows a
	/// change of SelectedItem.
	/// </summary>
	public class SelectableItemsView : StructuredItemsView
	{
		public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SelectableItemsView), SelectionMode.None);
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SelectableItemsView), null, BindingMode.TwoWay);

		public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
	}

	public class CollectionView : SelectableItemsView
	{
	}

	/// <summary>
	/// CurrentItem, PositionChanged and CurrentItemChanged from the Xamarin.Forms CarouselView are
	/// absent. Loop and PeekAreaInsets are only stored: no code in this stub reads them, unlike
	/// Xamarin.Forms, which applies them.
	/// </summary>
	public class CarouselView : ItemsView
	{
		public static readonly BindableProperty LoopProperty = BindableProperty.Create(nameof(Loop), typeof(bool), typeof(CarouselView), true);
		public static readonly BindableProperty PeekAreaInsetsProperty = BindableProperty.Create(nameof(PeekAreaInsets), typeof(Thickness), typeof(CarouselView), default(Thickness));
		public static readonly BindableProperty ItemsLayoutProperty = BindableProperty.Create(nameof(ItemsLayout), typeof(LinearItemsLayout), typeof(CarouselView), null,
			defaultValueCreator: b => new LinearItemsLayout(ItemsLayoutOrientation.Horizontal) { SnapPointsType = SnapPointsType.MandatorySingle, SnapPointsAlignment = SnapPointsAlignment.Center });
		public static readonly BindableProperty IndicatorViewProperty = BindableProperty.Create(nameof(IndicatorView), typeof(IndicatorView), typeof(CarouselView), null,
			propertyChanged: (b, o, n) => ((CarouselView)b).LinkIndicator((IndicatorView)o, (IndicatorView)n));
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselView), 0, BindingMode.TwoWay);

		public bool Loop { get => (bool)GetValue(LoopProperty); set => SetValue(LoopProperty, value); }
		public Thickness PeekAreaInsets { get => (Thickness)GetValue(PeekAreaInsetsProperty); set => SetValue(PeekAreaInsetsProperty, value); }
		[TypeConverter(typeof(CarouselLayoutTypeConverter))]
		public LinearItemsLayout ItemsLayout { get => (LinearItemsLayout)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }
		[TypeConverter(typeof(ReferenceTypeConverter))]
		public IndicatorView IndicatorView { get => (IndicatorView)GetValue(IndicatorViewProperty); set => SetValue(IndicatorViewProperty, value); }
		public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

		int Count => Rows.Count;

		void LinkIndicator(IndicatorView oldValue, IndicatorView newValue)
		{
			if (oldValue != null)
			{
				oldValue.RemoveBinding(IndicatorView.ItemsSourceProperty);
				oldValue.RemoveBinding(IndicatorView.PositionProperty);
			}
			if (newValue != null)
			{
				newValue.SetBinding(IndicatorView.ItemsSourceProperty, new Binding(nameof(ItemsSource), source: this));
				newValue.SetBinding(IndicatorView.PositionProperty, new Binding(nameof(Position), BindingMode.TwoWay, source: this));
			}
		}

		internal override void OnRowsChanged()
		{
			if (Count == 0)
				return;
			if (Position >= Count)
				Position = Count - 1;
			else if (Position < 0)
				Position = 0;
		}

		// Every realized item gets the carousel's whole area; the host shows the one at Position.
		internal override void LayoutItems()
		{
			if (Width <= 0)
				return;
			foreach (var v in LogicalChildren.OfType<View>())
				Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(v, new Rectangle(0, 0, Width, Height));
		}
	}

	public class CarouselLayoutTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			var s = (value ?? "").Trim();
			if (s == "HorizontalList")
				return (LinearItemsLayout)LinearItemsLayout.CarouselDefault;
			if (s == "VerticalList")
				return (LinearItemsLayout)LinearItemsLayout.CarouselVertical;
			throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(LinearItemsLayout)}");
		}
	}

	/// <summary>
	/// Only the count, position, colors and size are kept. The Xamarin.Forms IndicatorView also has
	/// IndicatorsShape, IndicatorTemplate, MaximumVisible and HideSingle, which this stub does not
	/// have.
	/// </summary>
	public class IndicatorView : View
	{
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(IndicatorView), 0, BindingMode.TwoWay);
		public static readonly BindableProperty CountProperty = BindableProperty.Create(nameof(Count), typeof(int), typeof(IndicatorView), 0);
		public static readonly BindableProperty IndicatorColorProperty = BindableProperty.Create(nameof(IndicatorColor), typeof(Color), typeof(IndicatorView), Color.Default);
		public static readonly BindableProperty SelectedIndicatorColorProperty = BindableProperty.Create(nameof(SelectedIndicatorColor), typeof(Color), typeof(IndicatorView), Color.Default);
		public static readonly BindableProperty IndicatorSizeProperty = BindableProperty.Create(nameof(IndicatorSize), typeof(double), typeof(IndicatorView), 6.0);
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(IndicatorView), null,
			propertyChanged: (b, o, n) => ((IndicatorView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));

		public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
		public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }
		public Color IndicatorColor { get => (Color)GetValue(IndicatorColorProperty); set => SetValue(IndicatorColorProperty, value); }
		public Color SelectedIndicatorColor { get => (Color)GetValue(SelectedIndicatorColorProperty); set => SetValue(SelectedIndicatorColorProperty, value); }
		public double IndicatorSize { get => (double)GetValue(IndicatorSizeProperty); set => SetValue(IndicatorSizeProperty, value); }
		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

		void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			if (oldValue is INotifyCollectionChanged o)
				o.CollectionChanged -= OnCollectionChanged;
			if (newValue is INotifyCollectionChanged n)
				n.CollectionChanged += OnCollectionChanged;
			Count = ItemsRealizer.ToList(newValue).Count;
		}

		void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Count = ItemsRealizer.ToList(ItemsSource).Count;
	}
}
