// Stand-in for Xamarin.Forms: CompressedLayout (attached IsHeadless; no renderer, so it only stores the flag).
namespace Xamarin.Forms
{
    public static class CompressedLayout
    {
        public static readonly BindableProperty IsHeadlessProperty = BindableProperty.CreateAttached("IsHeadless", typeof(bool), typeof(CompressedLayout), false);

        public static bool GetIsHeadless(BindableObject bindable) => (bool)bindable.GetValue(IsHeadlessProperty);
        public static void SetIsHeadless(BindableObject bindable, bool value) => bindable.SetValue(IsHeadlessProperty, value);
    }
}
