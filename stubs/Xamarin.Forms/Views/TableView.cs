// Stand-in for Xamarin.Forms: TableView, TableRoot, TableSection(Base) and TableIntent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
	public enum TableIntent { Menu, Settings, Form, Data }

	public abstract class TableSectionBase : BindableObject
	{
		public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(TableSectionBase), null);
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TableSectionBase), Color.Default);

		protected TableSectionBase() { }
		protected TableSectionBase(string title) { Title = title; }

		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
	}

	public abstract class TableSectionBase<T> : TableSectionBase, IList<T>, INotifyCollectionChanged where T : BindableObject
	{
		readonly ObservableCollection<T> _children = new ObservableCollection<T>();

		protected TableSectionBase() { _children.CollectionChanged += OnChildrenChanged; }
		protected TableSectionBase(string title) : base(title) { _children.CollectionChanged += OnChildrenChanged; }

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.NewItems != null)
				foreach (T item in e.NewItems)
					SetInheritedBindingContext(item, BindingContext);
			CollectionChanged?.Invoke(this, e);
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			foreach (var c in _children)
				SetInheritedBindingContext(c, BindingContext);
		}

		public T this[int index] { get => _children[index]; set => _children[index] = value; }
		public int Count => _children.Count;
		public bool IsReadOnly => false;
		public void Add(T item) => _children.Add(item);
		public void Add(IEnumerable<T> items) { foreach (var i in items.ToList()) _children.Add(i); }
		public void Insert(int index, T item) => _children.Insert(index, item);
		public bool Remove(T item) => _children.Remove(item);
		public void RemoveAt(int index) => _children.RemoveAt(index);
		public void Clear() { foreach (var c in _children.ToList()) _children.Remove(c); }
		public bool Contains(T item) => _children.Contains(item);
		public int IndexOf(T item) => _children.IndexOf(item);
		public void CopyTo(T[] array, int arrayIndex) => _children.CopyTo(array, arrayIndex);
		public IEnumerator<T> GetEnumerator() => _children.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class TableSection : TableSectionBase<Cell>
	{
		public TableSection() { }
		public TableSection(string title) : base(title) { }
	}

	public sealed class TableRoot : TableSectionBase<TableSection>
	{
		public TableRoot() { }
		public TableRoot(string title) : base(title) { }
	}

	[ContentProperty(nameof(Root))]
	public class TableView : View
	{
		public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(TableView), -1);
		public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(TableView), false);

		TableRoot _root;
		readonly List<TableSection> _watched = new List<TableSection>();

		public TableView() : this(null) { }

		public TableView(TableRoot root)
		{
			Root = root ?? new TableRoot();
		}

		public TableIntent Intent { get; set; } = TableIntent.Data;
		public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
		public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }

		public TableRoot Root
		{
			get => _root;
			set
			{
				if (_root == value)
					return;
				OnPropertyChanging();
				if (_root != null)
					_root.CollectionChanged -= OnRootChanged;
				_root = value;
				if (_root != null)
				{
					_root.CollectionChanged += OnRootChanged;
					SetInheritedBindingContext(_root, BindingContext);
				}
				OnRootChanged(null, null);
				OnPropertyChanged();
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (_root != null)
				SetInheritedBindingContext(_root, BindingContext);
		}

		void OnRootChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			foreach (var s in _watched)
				s.CollectionChanged -= OnSectionChanged;
			_watched.Clear();
			if (_root != null)
				foreach (var s in _root)
				{
					s.CollectionChanged += OnSectionChanged;
					_watched.Add(s);
				}
			OnSectionChanged(null, null);
		}

		void OnSectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			var cells = _root == null ? new List<Element>() : _root.SelectMany(s => s).Cast<Element>().ToList();
			ItemsRealizer.SyncLogicalChildren(this, cells);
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
			// In Xamarin.Forms the platform renderer sizes and places the rows. This stub instead
			// stacks each ViewCell's view itself, one row under the next from y = 0, and only once
			// the table has a positive width.
			if (Width <= 0)
				return;
			double y = 0;
			foreach (var c in LogicalChildren.OfType<Cell>())
			{
				double h = c.Height > 0 ? c.Height : RowHeight > 0 && !HasUnevenRows ? RowHeight : Cell.DefaultCellHeight;
				if (c is ViewCell vc && vc.View != null)
				{
					if (c.Height <= 0 && (HasUnevenRows || RowHeight <= 0))
						h = LayoutHelper.Height(vc.View, Width);
					Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(vc.View, new Rectangle(0, y, Width, h));
				}
				y += h;
			}
		}
	}
}
