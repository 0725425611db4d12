// Stand-in for Xamarin.Forms: ScrollView, ScrolledEventArgs and ScrollToPosition.
using System;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	public enum ScrollToPosition { MakeVisible, Start, Center, End }

	public class ScrolledEventArgs : EventArgs
	{
		public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
		public double ScrollX { get; }
		public double ScrollY { get; }
	}

	[ContentProperty(nameof(Content))]
	public class ScrollView : Layout
	{
		public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical,
			propertyChanged: (b, o, n) => ((ScrollView)b).InvalidateLayout());
		public static readonly BindableProperty ScrollXProperty = BindableProperty.Create(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
		public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);
		public static readonly BindableProperty ContentSizeProperty = BindableProperty.Create(nameof(ContentSize), typeof(Size), typeof(ScrollView), default(Size));
		public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
		public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);

		View _content;

		public View Content
		{
			get => _content;
			set
			{
				if (_content == value)
					return;
				OnPropertyChanging();
				if (_content != null)
					InternalChildren.Remove(_content);
				_content = value;
				if (_content != null)
					InternalChildren.Add(_content);
				OnPropertyChanged();
			}
		}

		public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public double ScrollX { get => (double)GetValue(ScrollXProperty); private set => SetValue(ScrollXProperty, value); }
		public double ScrollY { get => (double)GetValue(ScrollYProperty); private set => SetValue(ScrollYProperty, value); }
		public Size ContentSize { get => (Size)GetValue(ContentSizeProperty); private set => SetValue(ContentSizeProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

		public event EventHandler<ScrolledEventArgs> Scrolled;

		public Task ScrollToAsync(double x, double y, bool animated)
		{
			// In this stub the position is set and Scrolled is raised at once, and the task is
			// already complete. In Xamarin.Forms the scroll request goes to the platform renderer,
			// and the task finishes only when that renderer reports the scroll done.
			SetScrolledPosition(x, y);
			return Task.CompletedTask;
		}

		public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
		{
			var v = element as VisualElement;
			double x = 0, y = 0;
			for (var e = v; e != null && e != this; e = e.Parent as VisualElement)
			{
				x += e.X;
				y += e.Y;
			}
			// In this stub the offsets are summed up the parent chain and both position and
			// animated are ignored. A foreign element simply scrolls to its summed offsets.
			// Xamarin.Forms applies MakeVisible, Start, Center or End, and throws
			// ArgumentException for an element that is not inside this ScrollView.
			return ScrollToAsync(Orientation == ScrollOrientation.Vertical ? 0 : x, Orientation == ScrollOrientation.Horizontal ? 0 : y, animated);
		}

		// The host (or ScrollToAsync) reports the scrolled position: updates ScrollX/ScrollY and raises Scrolled.
		public void SetScrolledPosition(double x, double y)
		{
			ScrollX = x;
			ScrollY = y;
			Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			if (_content == null)
			{
				ContentSize = Size.Zero;
				return;
			}
			double w = width, h = height;
			if (Orientation != ScrollOrientation.Horizontal)
				h = Math.Max(height, LayoutHelper.Height(_content, width));
			if (Orientation == ScrollOrientation.Horizontal || Orientation == ScrollOrientation.Both)
				w = Math.Max(width, LayoutHelper.Width(_content, height));
			LayoutChildIntoBoundingRegion(_content, new Rectangle(x, y, w, h));
			ContentSize = new Size(w, h);
		}
	}
}
