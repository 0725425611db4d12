// Stand-in for Xamarin.Forms: AbsoluteLayout, AbsoluteLayoutFlags and its XAML converter.
using System;
using System.Linq;

namespace Xamarin.Forms
{
	[Flags]
	[TypeConverter(typeof(AbsoluteLayoutFlagsTypeConverter))]
	public enum AbsoluteLayoutFlags
	{
		None = 0,
		XProportional = 1 << 0,
		YProportional = 1 << 1,
		WidthProportional = 1 << 2,
		HeightProportional = 1 << 3,
		PositionProportional = 1 | 1 << 1,
		SizeProportional = 1 << 2 | 1 << 3,
		All = ~0
	}

	public class AbsoluteLayout : Layout<View>
	{
		public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None,
			propertyChanged: ChildChanged);
		public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, AutoSize, AutoSize),
			propertyChanged: ChildChanged);

		public static double AutoSize => -1;

		public new IAbsoluteList<View> Children => new AbsoluteList(base.Children);

		[TypeConverter(typeof(AbsoluteLayoutFlagsTypeConverter))]
		public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
		public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
		[TypeConverter(typeof(BoundsTypeConverter))]
		public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
		public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);

		static void ChildChanged(BindableObject b, object o, object n) => ((b as Element)?.Parent as AbsoluteLayout)?.InvalidateLayout();

		Rectangle ChildRect(View v, double width, double height)
		{
			var flags = GetLayoutFlags(v);
			var b = GetLayoutBounds(v);
			bool wp = flags.HasFlag(AbsoluteLayoutFlags.WidthProportional), hp = flags.HasFlag(AbsoluteLayoutFlags.HeightProportional);
			double w = b.Width < 0 ? LayoutHelper.Width(v, height) : wp ? b.Width * width : b.Width;
			// Unlike Xamarin.Forms, which sizes an auto-width child to its measured content, this
			// stub gives any non-layout child with auto width and no WidthRequest a fixed width of
			// LayoutHelper.DefaultWidth, capped at the layout's width, and then measures its auto
			// height at that width.
			if (b.Width < 0 && v.WidthRequest < 0 && !(v is Layout))
				w = Math.Min(width, LayoutHelper.DefaultWidth);
			double h = b.Height < 0 ? LayoutHelper.Height(v, w) : hp ? b.Height * height : b.Height;
			double x = flags.HasFlag(AbsoluteLayoutFlags.XProportional) ? (width - w) * b.X : b.X;
			double y = flags.HasFlag(AbsoluteLayoutFlags.YProportional) ? (height - h) * b.Y : b.Y;
			return new Rectangle(x, y, w, h);
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			foreach (var v in InternalChildren.OfType<View>())
			{
				var r = ChildRect(v, width, height);
				LayoutChildIntoBoundingRegion(v, new Rectangle(x + r.X, y + r.Y, r.Width, r.Height));
			}
		}

		internal override double DesiredHeight(double width)
		{
			var p = Padding;
			double inner = Math.Max(0, width - p.Left - p.Right);
			double h = 0;
			foreach (var v in InternalChildren.OfType<View>().Where(v => v.IsVisible))
			{
				var flags = GetLayoutFlags(v);
				var b = GetLayoutBounds(v);
				double ch = b.Height < 0 || flags.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? LayoutHelper.Height(v, inner) : b.Height;
				double cy = flags.HasFlag(AbsoluteLayoutFlags.YProportional) ? 0 : b.Y;
				h = Math.Max(h, cy + ch);
			}
			return h + p.Top + p.Bottom;
		}

		public interface IAbsoluteList<T> : System.Collections.Generic.IList<T> where T : View
		{
			void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
			void Add(View view, Point position);
		}

		class AbsoluteList : System.Collections.ObjectModel.Collection<View>, IAbsoluteList<View>
		{
			public AbsoluteList(System.Collections.Generic.IList<View> inner) : base(inner) { }

			public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
			{
				SetLayoutBounds(view, bounds);
				SetLayoutFlags(view, flags);
				Add(view);
			}

			public void Add(View view, Point position)
			{
				SetLayoutBounds(view, new Rectangle(position.X, position.Y, AutoSize, AutoSize));
				Add(view);
			}
		}
	}

	public class AbsoluteLayoutFlagsTypeConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			var result = AbsoluteLayoutFlags.None;
			foreach (var part in (value ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
			{
				if (!Enum.TryParse(part, true, out AbsoluteLayoutFlags f))
					throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(AbsoluteLayoutFlags)}");
				result |= f;
			}
			return result;
		}
	}
}
