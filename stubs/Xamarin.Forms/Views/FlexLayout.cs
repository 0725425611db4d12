// Stand-in for Xamarin.Forms: FlexLayout, its enums, FlexBasis and the css-style XAML converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
	[TypeConverter(typeof(FlexDirectionTypeConverter))]
	public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }

	[TypeConverter(typeof(FlexWrapTypeConverter))]
	public enum FlexWrap { NoWrap, Wrap, Reverse }

	[TypeConverter(typeof(FlexJustifyTypeConverter))]
	public enum FlexJustify { Start = 1, Center = 2, End = 3, SpaceBetween = 4, SpaceAround = 5, SpaceEvenly = 6 }

	[TypeConverter(typeof(FlexAlignItemsTypeConverter))]
	public enum FlexAlignItems { Stretch = 1, Center = 2, Start = 3, End = 4 }

	[TypeConverter(typeof(FlexAlignContentTypeConverter))]
	public enum FlexAlignContent { Stretch = 1, Center = 2, Start = 3, End = 4, SpaceBetween = 5, SpaceAround = 6, SpaceEvenly = 7 }

	[TypeConverter(typeof(FlexAlignSelfTypeConverter))]
	public enum FlexAlignSelf { Auto = 0, Stretch = 1, Center = 2, Start = 3, End = 4 }

	public enum FlexPosition { Relative, Absolute }

	[TypeConverter(typeof(FlexBasisTypeConverter))]
	public struct FlexBasis
	{
		public static FlexBasis Auto = new FlexBasis(-1, false, true);
		readonly bool _isAuto;
		public bool IsRelative { get; }
		public float Length { get; }

		public FlexBasis(float length, bool isRelative = false) : this(length, isRelative, false) { }
		FlexBasis(float length, bool isRelative, bool isAuto)
		{
			if (isRelative && (length < 0 || length > 1))
				throw new ArgumentOutOfRangeException(nameof(length));
			Length = length;
			IsRelative = isRelative;
			_isAuto = isAuto;
		}

		internal bool IsAuto => _isAuto;
		public static implicit operator FlexBasis(float length) => new FlexBasis(length);
	}

	public class FlexLayout : Layout<View>
	{
		public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(FlexDirection), typeof(FlexLayout), FlexDirection.Row, propertyChanged: Changed);
		public static readonly BindableProperty JustifyContentProperty = BindableProperty.Create(nameof(JustifyContent), typeof(FlexJustify), typeof(FlexLayout), FlexJustify.Start, propertyChanged: Changed);
		public static readonly BindableProperty AlignContentProperty = BindableProperty.Create(nameof(AlignContent), typeof(FlexAlignContent), typeof(FlexLayout), FlexAlignContent.Stretch, propertyChanged: Changed);
		public static readonly BindableProperty AlignItemsProperty = BindableProperty.Create(nameof(AlignItems), typeof(FlexAlignItems), typeof(FlexLayout), FlexAlignItems.Stretch, propertyChanged: Changed);
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(FlexPosition), typeof(FlexLayout), FlexPosition.Relative, propertyChanged: Changed);
		public static readonly BindableProperty WrapProperty = BindableProperty.Create(nameof(Wrap), typeof(FlexWrap), typeof(FlexLayout), FlexWrap.NoWrap, propertyChanged: Changed);
		public static readonly BindableProperty OrderProperty = BindableProperty.CreateAttached("Order", typeof(int), typeof(FlexLayout), 0, propertyChanged: ChildChanged);
		public static readonly BindableProperty GrowProperty = BindableProperty.CreateAttached("Grow", typeof(float), typeof(FlexLayout), 0f, propertyChanged: ChildChanged);
		public static readonly BindableProperty ShrinkProperty = BindableProperty.CreateAttached("Shrink", typeof(float), typeof(FlexLayout), 1f, propertyChanged: ChildChanged);
		public static readonly BindableProperty AlignSelfProperty = BindableProperty.CreateAttached("AlignSelf", typeof(FlexAlignSelf), typeof(FlexLayout), FlexAlignSelf.Auto, propertyChanged: ChildChanged);
		public static readonly BindableProperty BasisProperty = BindableProperty.CreateAttached("Basis", typeof(FlexBasis), typeof(FlexLayout), FlexBasis.Auto, propertyChanged: ChildChanged);

		public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
		public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
		public FlexAlignContent AlignContent { get => (FlexAlignContent)GetValue(AlignContentProperty); set => SetValue(AlignContentProperty, value); }
		public FlexAlignItems AlignItems { get => (FlexAlignItems)GetValue(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
		public FlexPosition Position { get => (FlexPosition)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
		public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }

		public static int GetOrder(BindableObject bindable) => (int)bindable.GetValue(OrderProperty);
		public static void SetOrder(BindableObject bindable, int value) => bindable.SetValue(OrderProperty, value);
		public static float GetGrow(BindableObject bindable) => (float)bindable.GetValue(GrowProperty);
		public static void SetGrow(BindableObject bindable, float value) => bindable.SetValue(GrowProperty, value);
		public static float GetShrink(BindableObject bindable) => (float)bindable.GetValue(ShrinkProperty);
		public static void SetShrink(BindableObject bindable, float value) => bindable.SetValue(ShrinkProperty, value);
		public static FlexAlignSelf GetAlignSelf(BindableObject bindable) => (FlexAlignSelf)bindable.GetValue(AlignSelfProperty);
		public static void SetAlignSelf(BindableObject bindable, FlexAlignSelf value) => bindable.SetValue(AlignSelfProperty, value);
		public static FlexBasis GetBasis(BindableObject bindable) => (FlexBasis)bindable.GetValue(BasisProperty);
		public static void SetBasis(BindableObject bindable, FlexBasis value) => bindable.SetValue(BasisProperty, value);

		static void Changed(BindableObject b, object o, object n) => ((FlexLayout)b).InvalidateLayout();
		static void ChildChanged(BindableObject b, object o, object n) => ((b as Element)?.Parent as FlexLayout)?.InvalidateLayout();

		bool IsRow => Direction == FlexDirection.Row || Direction == FlexDirection.RowReverse;

		double MainSize(View v, double main, double cross)
		{
			var basis = GetBasis(v);
			if (!basis.IsAuto)
				return basis.IsRelative ? basis.Length * main : basis.Length;
			return IsRow ? LayoutHelper.Width(v, cross) : LayoutHelper.Height(v, main);
		}

		// Lines of (view, main size); wraps when Wrap is set and the line is full.
		List<List<(View v, double size)>> Lines(double main, double cross)
		{
			var lines = new List<List<(View, double)>> { new List<(View, double)>() };
			double used = 0;
			foreach (var v in InternalChildren.OfType<View>().Where(v => v.IsVisible).OrderBy(GetOrder))
			{
				double s = Math.Min(MainSize(v, main, cross), double.IsNaN(main) ? double.MaxValue : main);
				if (Wrap != FlexWrap.NoWrap && lines[lines.Count - 1].Count > 0 && used + s > main + 0.01)
				{
					lines.Add(new List<(View, double)>());
					used = 0;
				}
				lines[lines.Count - 1].Add((v, s));
				used += s;
			}
			return lines;
		}

		double CrossSize(View v, double mainSize) => IsRow ? LayoutHelper.Height(v, mainSize) : LayoutHelper.Width(v, mainSize);

		/// <summary>
		/// Children are placed in forward order even for RowReverse and ColumnReverse. This stub
		/// does not apply Shrink, AlignContent, Position or FlexWrap.Reverse. An End alignment from
		/// AlignItems or AlignSelf is placed like Start, because only Center shifts a child.
		/// Xamarin.Forms honours all of these.
		/// </summary>
		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			double main = IsRow ? width : height, cross = IsRow ? height : width;
			double crossPos = 0;
			foreach (var line in Lines(main, cross))
			{
				double used = line.Sum(l => l.size);
				double free = Math.Max(0, main - used);
				double grow = line.Sum(l => GetGrow(l.v));
				double gap = 0, pos = 0;
				if (grow <= 0 && line.Count > 0)
				{
					switch (JustifyContent)
					{
						case FlexJustify.Center: pos = free / 2; break;
						case FlexJustify.End: pos = free; break;
						case FlexJustify.SpaceBetween: gap = line.Count > 1 ? free / (line.Count - 1) : 0; break;
						case FlexJustify.SpaceAround: gap = free / line.Count; pos = gap / 2; break;
						case FlexJustify.SpaceEvenly: gap = free / (line.Count + 1); pos = gap; break;
					}
				}
				double lineCross = line.Select(l => CrossSize(l.v, l.size)).DefaultIfEmpty(0).Max();
				foreach (var (v, size) in line)
				{
					double s = size + (grow > 0 ? free * GetGrow(v) / grow : 0);
					double c = CrossSize(v, s);
					var align = GetAlignSelf(v);
					bool stretch = align == FlexAlignSelf.Stretch || (align == FlexAlignSelf.Auto && AlignItems == FlexAlignItems.Stretch);
					if (stretch)
						c = lineCross;
					double off = align == FlexAlignSelf.Center || (align == FlexAlignSelf.Auto && AlignItems == FlexAlignItems.Center) ? (lineCross - c) / 2 : 0;
					var r = IsRow ? new Rectangle(x + pos, y + crossPos + off, s, c) : new Rectangle(x + crossPos + off, y + pos, c, s);
					LayoutChildIntoBoundingRegion(v, r);
					pos += s + gap;
				}
				crossPos += lineCross;
			}
		}

		internal override double DesiredHeight(double width)
		{
			var p = Padding;
			double inner = Math.Max(0, width - p.Left - p.Right);
			double h = IsRow
				? Lines(inner, double.NaN).Sum(line => line.Select(l => CrossSize(l.v, l.size)).DefaultIfEmpty(0).Max())
				: InternalChildren.OfType<View>().Where(v => v.IsVisible).Sum(v => LayoutHelper.Height(v, inner));
			return h + p.Top + p.Bottom;
		}
	}

	internal static class FlexEnumParser
	{
		public static T Parse<T>(string value) where T : struct
		{
			var s = (value ?? "").Trim().Replace("-", "");
			if (s.Equals("flexstart", StringComparison.OrdinalIgnoreCase)) s = "Start";
			if (s.Equals("flexend", StringComparison.OrdinalIgnoreCase)) s = "End";
			if (Enum.TryParse(s, true, out T result))
				return result;
			throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(T)}");
		}
	}

	public class FlexDirectionTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexDirection>(value); }
	public class FlexWrapTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexWrap>(value); }
	public class FlexJustifyTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexJustify>(value); }
	public class FlexAlignItemsTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexAlignItems>(value); }
	public class FlexAlignContentTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexAlignContent>(value); }
	public class FlexAlignSelfTypeConverter : TypeConverter { public override object ConvertFromInvariantString(string value) => FlexEnumParser.Parse<FlexAlignSelf>(value); }

	public class FlexBasisTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			var s = (value ?? "").Trim();
			if (s.Equals("auto", StringComparison.OrdinalIgnoreCase))
				return FlexBasis.Auto;
			if (s.EndsWith("%"))
				return new FlexBasis(float.Parse(s.TrimEnd('%'), CultureInfo.InvariantCulture) / 100, true);
			return new FlexBasis(float.Parse(s, CultureInfo.InvariantCulture));
		}
	}
}
