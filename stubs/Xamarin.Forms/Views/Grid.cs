// Stand-in for Xamarin.Forms: Grid, row/column definitions and their XAML string converters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
	public class RowDefinition : BindableObject
	{
		public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);
		public RowDefinition() { }
		public RowDefinition(GridLength height) { Height = height; }
		public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
	}

	public class ColumnDefinition : BindableObject
	{
		public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);
		public ColumnDefinition() { }
		public ColumnDefinition(GridLength width) { Width = width; }
		public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
	}

	public class DefinitionCollection<T> : ObservableCollection<T> where T : BindableObject
	{
		internal DefinitionCollection() { }
		internal DefinitionCollection(IEnumerable<T> items) : base(items) { }
	}

	[TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
	public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
	{
		public RowDefinitionCollection() { }
		public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
	}

	[TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
	public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
	{
		public ColumnDefinitionCollection() { }
		public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
	}

	internal static class GridLengthParser
	{
		public static GridLength Parse(string s)
		{
			s = (s ?? "").Trim();
			if (s.Length == 0 || s.Equals("auto", StringComparison.OrdinalIgnoreCase))
				return GridLength.Auto;
			if (s.EndsWith("*"))
			{
				var n = s.Substring(0, s.Length - 1).Trim();
				return new GridLength(n.Length == 0 ? 1 : double.Parse(n, CultureInfo.InvariantCulture), GridUnitType.Star);
			}
			return new GridLength(double.Parse(s, CultureInfo.InvariantCulture), GridUnitType.Absolute);
		}

		public static IEnumerable<GridLength> ParseList(string s) =>
			(s ?? "").Split(',').Where(p => p.Trim().Length > 0).Select(Parse).ToList();
	}

	public class RowDefinitionCollectionTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value) =>
			new RowDefinitionCollection(GridLengthParser.ParseList(value).Select(l => new RowDefinition(l)).ToArray());
	}

	public class ColumnDefinitionCollectionTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value) =>
			new ColumnDefinitionCollection(GridLengthParser.ParseList(value).Select(l => new ColumnDefinition(l)).ToArray());
	}

	public partial class Grid : Layout<View>
	{
		public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0, propertyChanged: ChildChanged);
		public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0, propertyChanged: ChildChanged);
		public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1, propertyChanged: ChildChanged);
		public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1, propertyChanged: ChildChanged);
		public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d, propertyChanged: Changed);
		public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d, propertyChanged: Changed);
		public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
			propertyChanged: DefinitionsChanged, defaultValueCreator: b => new RowDefinitionCollection());
		public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
			propertyChanged: DefinitionsChanged, defaultValueCreator: b => new ColumnDefinitionCollection());

		readonly GridList _gridChildren;

		public Grid()
		{
			_gridChildren = new GridList(this);
		}

		public new IGridList<View> Children => _gridChildren;

		public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
		public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
		public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
		public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

		public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
		public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
		public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
		public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
		public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
		public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
		public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
		public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

		static void Changed(BindableObject b, object o, object n) => ((Grid)b).InvalidateLayout();
		static void ChildChanged(BindableObject b, object o, object n) => ((b as Element)?.Parent as Grid)?.InvalidateLayout();

		/// <summary>
		/// Only changes to the collection itself, such as adding or removing a definition, reach
		/// InvalidateLayout here. In this stub, changing the Height or Width of a definition
		/// already in the collection does not invalidate the layout. Xamarin.Forms does re-lay out
		/// the grid when a definition's size changes.
		/// </summary>
		static void DefinitionsChanged(BindableObject b, object o, object n)
		{
			var g = (Grid)b;
			if (n is System.Collections.Specialized.INotifyCollectionChanged c)
				c.CollectionChanged += (s, e) => g.InvalidateLayout();
			g.InvalidateLayout();
		}

		List<GridLength> Lengths(bool rows, int needed)
		{
			var list = rows ? RowDefinitions.Select(r => r.Height).ToList() : ColumnDefinitions.Select(c => c.Width).ToList();
			while (list.Count < needed)
				list.Add(list.Count == 0 && needed == 1 ? GridLength.Star : (rows ? GridLength.Auto : GridLength.Star));
			return list;
		}

		double[] Sizes(bool rows, double available, double crossAvailable, double[] crossSizes)
		{
			var views = InternalChildren.OfType<View>().Where(v => v.IsVisible).ToList();
			int needed = views.Select(v => (rows ? GetRow(v) + GetRowSpan(v) : GetColumn(v) + GetColumnSpan(v))).DefaultIfEmpty(1).Max();
			var lengths = Lengths(rows, Math.Max(1, needed));
			var sizes = new double[lengths.Count];
			double spacing = rows ? RowSpacing : ColumnSpacing;
			double used = spacing * (lengths.Count - 1);
			double stars = 0;
			for (int i = 0; i < lengths.Count; i++)
			{
				var l = lengths[i];
				if (l.IsAbsolute)
					sizes[i] = l.Value;
				else if (l.IsAuto || double.IsNaN(available) || double.IsInfinity(available))
				{
					double max = 0;
					foreach (var v in views)
					{
						int start = rows ? GetRow(v) : GetColumn(v);
						int span = rows ? GetRowSpan(v) : GetColumnSpan(v);
						if (start != i || span != 1)
							continue;
						double cross = crossAvailable;
						if (crossSizes != null)
						{
							int cs = rows ? GetColumn(v) : GetRow(v);
							cross = cs < crossSizes.Length ? crossSizes[cs] : crossAvailable;
						}
						// When the available width is NaN or infinite, a Star column reaches this
						// branch, but no child is measured for it, so it ends up zero wide. This
						// happens in DesiredWidth, for example. Xamarin.Forms instead sizes such
						// Star columns to their content, as it does Auto ones.
						max = Math.Max(max, rows ? LayoutHelper.Height(v, cross) : (l.IsAuto ? LayoutHelper.Width(v, cross) : 0));
					}
					sizes[i] = l.IsAuto ? max : Math.Max(max, 0);
				}
				else
					stars += l.Value;
				if (!l.IsStar || double.IsNaN(available) || double.IsInfinity(available))
					used += sizes[i];
			}
			if (stars > 0 && !double.IsNaN(available) && !double.IsInfinity(available))
			{
				double rest = Math.Max(0, available - used);
				for (int i = 0; i < lengths.Count; i++)
					if (lengths[i].IsStar)
						sizes[i] = rest * lengths[i].Value / stars;
			}
			return sizes;
		}

		static double Span(double[] sizes, int start, int span, double spacing)
		{
			double s = 0;
			for (int i = start; i < start + span && i < sizes.Length; i++)
				s += sizes[i] + (i > start ? spacing : 0);
			return s;
		}

		static double Offset(double[] sizes, int index, double spacing)
		{
			double s = 0;
			for (int i = 0; i < index && i < sizes.Length; i++)
				s += sizes[i] + spacing;
			return s;
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			var cols = Sizes(false, width, height, null);
			var rows = Sizes(true, height, width, cols);
			foreach (var v in InternalChildren.OfType<View>().Where(v => v.IsVisible))
			{
				int r = GetRow(v), c = GetColumn(v);
				var region = new Rectangle(x + Offset(cols, c, ColumnSpacing), y + Offset(rows, r, RowSpacing),
					Span(cols, c, Math.Max(1, GetColumnSpan(v)), ColumnSpacing), Span(rows, r, Math.Max(1, GetRowSpan(v)), RowSpacing));
				LayoutChildIntoBoundingRegion(v, region);
			}
		}

		internal override double DesiredHeight(double width)
		{
			var p = Padding;
			double inner = Math.Max(0, width - p.Left - p.Right);
			var cols = Sizes(false, inner, double.NaN, null);
			var rows = Sizes(true, double.NaN, inner, cols);
			return rows.Sum() + RowSpacing * Math.Max(0, rows.Length - 1) + p.Top + p.Bottom;
		}

		internal override double DesiredWidth(double height)
		{
			var p = Padding;
			var cols = Sizes(false, double.NaN, height, null);
			return cols.Sum() + ColumnSpacing * Math.Max(0, cols.Length - 1) + p.Left + p.Right;
		}

		public interface IGridList<T> : IList<T> where T : View
		{
			void Add(View view, int left, int top);
			void Add(View view, int left, int right, int top, int bottom);
			void AddHorizontal(IEnumerable<View> views);
			void AddHorizontal(View view);
			void AddVertical(IEnumerable<View> views);
			void AddVertical(View view);
		}

		class GridList : IGridList<View>
		{
			readonly Grid _grid;
			public GridList(Grid grid) { _grid = grid; }
			IList<View> Inner => ((Layout<View>)_grid).Children;

			public View this[int index] { get => Inner[index]; set => Inner[index] = value; }
			public int Count => Inner.Count;
			public bool IsReadOnly => false;
			public void Add(View item) => Inner.Add(item);
			public void Insert(int index, View item) => Inner.Insert(index, item);
			public bool Remove(View item) => Inner.Remove(item);
			public void RemoveAt(int index) => Inner.RemoveAt(index);
			public void Clear() => Inner.Clear();
			public bool Contains(View item) => Inner.Contains(item);
			public int IndexOf(View item) => Inner.IndexOf(item);
			public void CopyTo(View[] array, int arrayIndex) => Inner.CopyTo(array, arrayIndex);
			public IEnumerator<View> GetEnumerator() => Inner.GetEnumerator();
			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

			/// <summary>
			/// In this stub, a negative left or top is stored as given. Xamarin.Forms throws
			/// ArgumentOutOfRangeException for it.
			/// </summary>
			public void Add(View view, int left, int top)
			{
				SetRow(view, top);
				SetColumn(view, left);
				Inner.Add(view);
			}

			/// <summary>
			/// When right is not greater than left, or bottom is not greater than top, this stub
			/// quietly uses a span of 1. Xamarin.Forms throws ArgumentOutOfRangeException in those
			/// cases.
			/// </summary>
			public void Add(View view, int left, int right, int top, int bottom)
			{
				SetRow(view, top);
				SetColumn(view, left);
				SetRowSpan(view, Math.Max(1, bottom - top));
				SetColumnSpan(view, Math.Max(1, right - left));
				Inner.Add(view);
			}

			int NextRow() => Inner.Select(v => GetRow(v) + GetRowSpan(v)).DefaultIfEmpty(0).Max();
			int NextColumn() => Inner.Select(v => GetColumn(v) + GetColumnSpan(v)).DefaultIfEmpty(0).Max();

			public void AddHorizontal(IEnumerable<View> views) { foreach (var v in views.ToList()) AddHorizontal(v); }
			public void AddHorizontal(View view) => Add(view, NextColumn(), 0);
			public void AddVertical(IEnumerable<View> views) { foreach (var v in views.ToList()) AddVertical(v); }
			public void AddVertical(View view) => Add(view, 0, NextRow());
		}
	}
}
