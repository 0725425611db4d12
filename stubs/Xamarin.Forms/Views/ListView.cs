// Stand-in for Xamarin.Forms: ItemsView<TVisual>, ListView and its enums/event args.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public enum ListViewCachingStrategy { RetainElement = 0, RecycleElement = 1, RecycleElementAndDataTemplate = 3 }
	public enum ListViewSelectionMode { None, Single }
	public enum SeparatorVisibility { Default = 0, None = 1 }

	public class ItemTappedEventArgs : EventArgs
	{
		public ItemTappedEventArgs(object group, object item) : this(group, item, -1) { }
		public ItemTappedEventArgs(object group, object item, int itemIndex) { Group = group; Item = item; ItemIndex = itemIndex; }
		public object Group { get; }
		public object Item { get; }
		public int ItemIndex { get; }
	}

	public class SelectedItemChangedEventArgs : EventArgs
	{
		public SelectedItemChangedEventArgs(object selectedItem) : this(selectedItem, -1) { }
		public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
		public object SelectedItem { get; }
		public int SelectedItemIndex { get; }
	}

	public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null,
			propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView<TVisual>), null,
			propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).Realize());

		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

		internal virtual void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue) => Realize();
		internal abstract void Realize();
	}

	public class ListView : ItemsView<Cell>
	{
		public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
		public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
		/// <summary>
		/// Nothing in this stub runs RefreshCommand or sets IsRefreshing; in Xamarin.Forms a
		/// pull-to-refresh gesture does both when IsPullToRefreshEnabled is on.
		/// </summary>
		public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView), null);
		public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(ListView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(ListView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
			propertyChanged: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
		public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(ListViewSelectionMode), typeof(ListView), ListViewSelectionMode.Single);
		public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
		public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
		public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(ListView), null, propertyChanged: Rerealize);
		public static readonly BindableProperty IsGroupingEnabledProperty = BindableProperty.Create(nameof(IsGroupingEnabled), typeof(bool), typeof(ListView), false, propertyChanged: Rerealize);
		public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
		public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ListView), Color.Default);
		public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);
		public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);

		static void Rerealize(BindableObject b, object o, object n) => ((ListView)b).Realize();

		readonly ItemsSourceObserver _observer;
		readonly List<(object item, object group, Cell cell)> _rows = new List<(object, object, Cell)>();
		BindingBase _groupDisplayBinding, _groupShortNameBinding;
		Element _header, _footer;

		public ListView() : this(ListViewCachingStrategy.RetainElement) { }

		public ListView(ListViewCachingStrategy cachingStrategy)
		{
			// The caching strategy is only stored: this stub builds a fresh cell for every item on
			// each realize whatever the value, where Xamarin.Forms reuses cells under
			// RecycleElement.
			CachingStrategy = cachingStrategy;
			_observer = new ItemsSourceObserver(OnCollectionChanged);
		}

		public ListViewCachingStrategy CachingStrategy { get; private set; }
		public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
		public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
		public ICommand RefreshCommand { get => (ICommand)GetValue(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }
		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
		public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
		public DataTemplate FooterTemplate { get => (DataTemplate)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public ListViewSelectionMode SelectionMode { get => (ListViewSelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
		public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
		public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
		public DataTemplate GroupHeaderTemplate { get => (DataTemplate)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
		public bool IsGroupingEnabled { get => (bool)GetValue(IsGroupingEnabledProperty); set => SetValue(IsGroupingEnabledProperty, value); }
		public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }
		public Color SeparatorColor { get => (Color)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

		public BindingBase GroupDisplayBinding
		{
			get => _groupDisplayBinding;
			set { if (_groupDisplayBinding == value) return; OnPropertyChanging(); _groupDisplayBinding = value; OnPropertyChanged(); Realize(); }
		}

		public BindingBase GroupShortNameBinding
		{
			get => _groupShortNameBinding;
			set { if (_groupShortNameBinding == value) return; OnPropertyChanging(); _groupShortNameBinding = value; OnPropertyChanged(); }
		}

		public event EventHandler<ItemTappedEventArgs> ItemTapped;
		public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
		/// <summary>
		/// Scrolled is declared but nothing in this stub raises it, whereas Xamarin.Forms raises it
		/// as the list scrolls.
		/// </summary>
		public event EventHandler<ScrolledEventArgs> Scrolled;

		// Host entry point: a tap on the row of an item (selects it, runs the cell's Tapped, raises ItemTapped).
		public void NotifyItemTapped(object item)
		{
			int index = _rows.FindIndex(r => Equals(r.item, item) && r.cell != null && !IsHeader(r));
			var row = index >= 0 ? _rows[index] : (item, null, null);
			if (SelectionMode != ListViewSelectionMode.None)
				SelectedItem = item;
			row.cell?.OnTapped();
			ItemTapped?.Invoke(this, new ItemTappedEventArgs(row.group, item, ItemIndexOf(item)));
		}

		bool IsHeader((object item, object group, Cell cell) r) => _headers.Contains(r.cell);
		readonly HashSet<Cell> _headers = new HashSet<Cell>();

		int ItemIndexOf(object item)
		{
			int i = 0;
			foreach (var r in _rows)
			{
				if (IsHeader(r))
					continue;
				if (Equals(r.item, item))
					return i;
				i++;
			}
			return -1;
		}

		void OnSelectedItemChanged(object item)
		{
			ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, item == null ? -1 : ItemIndexOf(item)));
		}

		internal override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue) => Realize();

		void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (IsGroupingEnabled)
			{
				Realize();
				return;
			}
			if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0 && e.NewStartingIndex <= _rows.Count)
			{
				int i = e.NewStartingIndex;
				foreach (var item in e.NewItems)
					_rows.Insert(i++, (item, null, CreateCell(ItemTemplate, item)));
				Sync();
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= _rows.Count)
			{
				_rows.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
				Sync();
			}
			else
				Realize();
		}

		Cell CreateCell(DataTemplate template, object item)
		{
			object content = template != null ? ItemsRealizer.Create(template, item, this) : new TextCell { Text = item?.ToString(), BindingContext = item };
			// A template that yields a View is wrapped in a ViewCell here, unlike Xamarin.Forms,
			// which expects a ListView item template to produce a Cell itself.
			if (content is View v)
				content = new ViewCell { View = v, BindingContext = item };
			return content as Cell;
		}

		Element CreateHeaderFooter(object value, DataTemplate template)
		{
			if (value is Element e)
				return e;
			if (template != null)
				return ItemsRealizer.Create(template, value, this) as Element;
			if (value != null)
				return new Label { Text = value.ToString() };
			return null;
		}

		internal override void Realize()
		{
			if (_observer == null)
				return;
			_observer.Watch(ItemsSource, IsGroupingEnabled);
			_rows.Clear();
			_headers.Clear();
			var source = ItemsSource;
			if (source != null)
			{
				if (IsGroupingEnabled)
				{
					foreach (var group in source)
					{
						Cell header = null;
						if (GroupHeaderTemplate != null)
							header = CreateCell(GroupHeaderTemplate, group);
						else if (GroupDisplayBinding != null)
						{
							var tc = new TextCell();
							tc.SetBinding(TextCell.TextProperty, GroupDisplayBinding);
							tc.BindingContext = group;
							header = tc;
						}
						if (header != null)
						{
							_headers.Add(header);
							_rows.Add((group, group, header));
						}
						if (group is IEnumerable items && !(group is string))
							foreach (var item in items)
								_rows.Add((item, group, CreateCell(ItemTemplate, item)));
					}
				}
				else
					foreach (var item in source)
						_rows.Add((item, null, CreateCell(ItemTemplate, item)));
			}
			_header = CreateHeaderFooter(Header, HeaderTemplate);
			_footer = CreateHeaderFooter(Footer, FooterTemplate);
			Sync();
		}

		void Sync()
		{
			var desired = new List<Element>();
			if (_header != null)
				desired.Add(_header);
			desired.AddRange(_rows.Where(r => r.cell != null).Select(r => (Element)r.cell));
			if (_footer != null)
				desired.Add(_footer);
			ItemsRealizer.SyncLogicalChildren(this, desired);
			LayoutRows();
			InvalidateMeasure();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			LayoutRows();
		}

		void LayoutRows()
		{
			if (Width <= 0)
				return;
			double y = 0;
			foreach (var e in LogicalChildren)
			{
				var view = e as View ?? (e as ViewCell)?.View;
				double h = Cell.DefaultCellHeight;
				if (view != null)
				{
					h = !HasUnevenRows && RowHeight > 0 ? RowHeight : LayoutHelper.Height(view, Width);
					if (e is Cell c && c.Height > 0)
						h = c.Height;
					Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(view, new Rectangle(0, y, Width, h));
				}
				y += h;
			}
		}

		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			var r = base.OnMeasure(widthConstraint, heightConstraint);
			double w = r.Request.Width;
			double h = LogicalChildren.Sum(e =>
			{
				var view = e as View ?? (e as ViewCell)?.View;
				return view == null ? Cell.DefaultCellHeight : (!HasUnevenRows && RowHeight > 0 ? RowHeight : LayoutHelper.Height(view, w));
			});
			var size = new Size(w, Math.Max(h, 40));
			return new SizeRequest(size, size);
		}
	}
}
