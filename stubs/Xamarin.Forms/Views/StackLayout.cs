// Stand-in for Xamarin.Forms: StackLayout.
using System;
using System.Linq;

namespace Xamarin.Forms
{
	public class StackLayout : Layout<View>
	{
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical,
			propertyChanged: (b, o, n) => ((StackLayout)b).InvalidateLayout());
		public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d,
			propertyChanged: (b, o, n) => ((StackLayout)b).InvalidateLayout());

		public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			var views = InternalChildren.OfType<View>().Where(v => v.IsVisible).ToList();
			bool vertical = Orientation == StackOrientation.Vertical;
			var sizes = views.Select(v => vertical ? LayoutHelper.Height(v, width) : LayoutHelper.Width(v, height)).ToList();
			// In this stub a horizontal stack widens each child that has no WidthRequest and is
			// not a Layout to at least an equal share of the width. With a width of 300, spacing 6
			// and 3 children, that share is (300 - 12) / 3 = 96. Xamarin.Forms sizes such children
			// by their own measured width.
			if (!vertical)
				for (int i = 0; i < views.Count; i++)
					if (views[i].WidthRequest < 0 && !(views[i] is Layout))
						sizes[i] = Math.Max(sizes[i], (width - Spacing * (views.Count - 1)) / views.Count);
			// Like Xamarin.Forms: the space left over goes to the children whose options say "AndExpand".
			double left = (vertical ? height : width) - sizes.Sum() - Spacing * Math.Max(0, views.Count - 1);
			var expanders = Enumerable.Range(0, views.Count).Where(i => (vertical ? views[i].VerticalOptions : views[i].HorizontalOptions).Expands).ToList();
			if (left > 0 && expanders.Count > 0)
				foreach (var i in expanders)
					sizes[i] += left / expanders.Count;
			double pos = vertical ? y : x;
			for (int i = 0; i < views.Count; i++)
			{
				LayoutChildIntoBoundingRegion(views[i], vertical ? new Rectangle(x, pos, width, sizes[i]) : new Rectangle(pos, y, sizes[i], height));
				pos += sizes[i] + Spacing;
			}
		}

		internal override double DesiredHeight(double width)
		{
			var p = Padding;
			var views = InternalChildren.OfType<View>().Where(v => v.IsVisible).ToList();
			double inner = width - p.Left - p.Right;
			double h = Orientation == StackOrientation.Vertical
				? views.Sum(v => LayoutHelper.Height(v, inner)) + Math.Max(0, views.Count - 1) * Spacing
				: views.Select(v => LayoutHelper.Height(v, inner)).DefaultIfEmpty(0).Max();
			return h + p.Top + p.Bottom;
		}

		internal override double DesiredWidth(double height)
		{
			var p = Padding;
			var views = InternalChildren.OfType<View>().Where(v => v.IsVisible).ToList();
			double w = Orientation == StackOrientation.Horizontal
				? views.Sum(v => LayoutHelper.Width(v, height)) + Math.Max(0, views.Count - 1) * Spacing
				: views.Select(v => LayoutHelper.Width(v, height)).DefaultIfEmpty(0).Max();
			return w + p.Left + p.Right;
		}
	}
}
