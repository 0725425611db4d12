using Xamarin.Forms;

namespace PriteTro.Effects
{
    // Attached corner radius of a view (the platform draws the rounded corners; the value is kept on the view).
    public static class RoundCornersEffect
    {
        /// <summary>
        /// Default 0. It is an int, so XAML must give a whole number.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.CreateAttached("CornerRadius", typeof(int), typeof(RoundCornersEffect), 0);

        public static int GetCornerRadius(BindableObject view) => (int)view.GetValue(CornerRadiusProperty);

        public static void SetCornerRadius(BindableObject view, int value) => view.SetValue(CornerRadiusProperty, value);
    }
}
