using Xamarin.Forms;

namespace PriteTro.Controls
{
    // An entry with an optional image (a platform drawable name) at its left or right side.
    public class PumpedEntry : Entry
    {
        public enum ImageAlignment { Left, Right }

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly BindableProperty ImageProperty =
            BindableProperty.Create(nameof(Image), typeof(string), typeof(PumpedEntry), string.Empty);

        /// <summary>
        /// Left unless set.
        /// </summary>
        public static readonly BindableProperty ImageAlignProperty =
            BindableProperty.Create(nameof(ImageAlign), typeof(ImageAlignment), typeof(PumpedEntry), ImageAlignment.Left);

        /// <summary>
        /// Bindable, so it can be set from XAML, styles or bindings.
        /// </summary>
        public string Image
        {
            get => (string)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        public ImageAlignment ImageAlign
        {
            get => (ImageAlignment)GetValue(ImageAlignProperty);
            set => SetValue(ImageAlignProperty, value);
        }
    }

    // An image button whose image is tinted with TintColor (Transparent = no tint).
    public class PumpedImageButton : ImageButton
    {
        /// <summary>
        /// Defaults to Transparent; any other colour tints the image.
        /// </summary>
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(PumpedImageButton), Color.Transparent);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }

    // Named only as the declaring type of ButtonPanel.ItemsSourceProperty.
    public class CarouselIndicators : StackLayout
    {
    }
}
