// Stand-in for Xamarin.Forms: platform-specifics (PlatformConfiguration, iOS/Android/Windows specifics used by the app).
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public interface IConfigElement<out T> where T : Element
    {
        T Element { get; }
    }

    public interface IConfigPlatform { }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> : IConfigElement<TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    { }

    public interface IElementConfiguration<out TElement> where TElement : Element
    {
        IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform;
    }

    public class PlatformConfigurationRegistry<TElement> : IElementConfiguration<TElement> where TElement : Element
    {
        readonly TElement element;
        readonly Dictionary<Type, object> platformSpecifics = new Dictionary<Type, object>();

        internal PlatformConfigurationRegistry(TElement element) { this.element = element; }

        public IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform
        {
            if (!platformSpecifics.TryGetValue(typeof(T), out var c))
                platformSpecifics[typeof(T)] = c = new Configuration<T, TElement>(element);
            return (IPlatformElementConfiguration<T, TElement>)c;
        }
    }

    public class Configuration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        public Configuration(TElement element) { Element = element; }
        public TElement Element { get; }
        public static Configuration<TPlatform, TElement> Create(TElement element) => new Configuration<TPlatform, TElement>(element);
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform { }
    public sealed class iOS : IConfigPlatform { }
    public sealed class Windows : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsElement = Xamarin.Forms.Application;

    public enum WindowSoftInputModeAdjust { Pan, Resize, Unspecified }

    public static class Application
    {
        public static readonly BindableProperty WindowSoftInputModeAdjustProperty = BindableProperty.CreateAttached("WindowSoftInputModeAdjust", typeof(WindowSoftInputModeAdjust),
            typeof(Application), WindowSoftInputModeAdjust.Pan);

        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(BindableObject element) => (WindowSoftInputModeAdjust)element.GetValue(WindowSoftInputModeAdjustProperty);
        public static void SetWindowSoftInputModeAdjust(BindableObject element, WindowSoftInputModeAdjust value) => element.SetValue(WindowSoftInputModeAdjustProperty, value);
        /// <summary>
        /// Only the getter extension exists for this property. Xamarin.Forms also has the
        /// UseWindowSoftInputModeAdjust(config, value) extension, the usual way to set it through
        /// On&lt;Android&gt;().
        /// </summary>
        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.Android, FormsElement> config) => GetWindowSoftInputModeAdjust(config.Element);
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsPage = Xamarin.Forms.Page;
    using FormsApplication = Xamarin.Forms.Application;

    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.CreateAttached("UseSafeArea", typeof(bool), typeof(Page), false);

        /// <summary>
        /// Xamarin.Forms also offers the UsingSafeArea(config) extension to read this value; here
        /// it can be read only through GetUseSafeArea.
        /// </summary>
        public static bool GetUseSafeArea(BindableObject element) => (bool)element.GetValue(UseSafeAreaProperty);
        public static void SetUseSafeArea(BindableObject element, bool value) => element.SetValue(UseSafeAreaProperty, value);
        public static IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.iOS, FormsPage> SetUseSafeArea(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.iOS, FormsPage> config, bool value)
        {
            SetUseSafeArea(config.Element, value);
            return config;
        }
    }

    public static class Application
    {
        public static readonly BindableProperty EnableAccessibilityScalingForNamedFontSizesProperty = BindableProperty.CreateAttached("EnableAccessibilityScalingForNamedFontSizes",
            typeof(bool), typeof(Application), true);

        public static bool GetEnableAccessibilityScalingForNamedFontSizes(BindableObject element) => (bool)element.GetValue(EnableAccessibilityScalingForNamedFontSizesProperty);
        public static void SetEnableAccessibilityScalingForNamedFontSizes(BindableObject element, bool value) => element.SetValue(EnableAccessibilityScalingForNamedFontSizesProperty, value);
        public static IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.iOS, FormsApplication> SetEnableAccessibilityScalingForNamedFontSizes(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.iOS, FormsApplication> config, bool value)
        {
            SetEnableAccessibilityScalingForNamedFontSizes(config.Element, value);
            return config;
        }
        public static bool GetEnableAccessibilityScalingForNamedFontSizes(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.iOS, FormsApplication> config)
            => GetEnableAccessibilityScalingForNamedFontSizes(config.Element);
    }
}

namespace Xamarin.Forms.PlatformConfiguration.WindowsSpecific
{
    using FormsPage = Xamarin.Forms.Page;
    using FormsApplication = Xamarin.Forms.Application;

    public static class Application
    {
        public static readonly BindableProperty ImageDirectoryProperty = BindableProperty.CreateAttached("ImageDirectory", typeof(string), typeof(FormsApplication), string.Empty);

        /// <summary>
        /// Only setters exist for ImageDirectory. Xamarin.Forms also has GetImageDirectory, so here
        /// the value can be read back only through ImageDirectoryProperty itself.
        /// </summary>
        public static void SetImageDirectory(BindableObject config, string value) => config.SetValue(ImageDirectoryProperty, value);
        public static IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.Windows, FormsApplication> SetImageDirectory(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.Windows, FormsApplication> config, string value)
        {
            SetImageDirectory(config.Element, value);
            return config;
        }
    }

    public static class Page
    {
        public static readonly BindableProperty ToolbarDynamicOverflowEnabledProperty = BindableProperty.CreateAttached("ToolbarDynamicOverflowEnabled", typeof(bool), typeof(FormsPage), true);

        /// <summary>
        /// Only setters exist here as well. Xamarin.Forms also has GetToolbarDynamicOverflowEnabled
        /// for reading the value back.
        /// </summary>
        public static void SetToolbarDynamicOverflowEnabled(BindableObject element, bool value) => element.SetValue(ToolbarDynamicOverflowEnabledProperty, value);
        public static IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.Windows, FormsPage> SetToolbarDynamicOverflowEnabled(this IPlatformElementConfiguration<Xamarin.Forms.PlatformConfiguration.Windows, FormsPage> config, bool value)
        {
            SetToolbarDynamicOverflowEnabled(config.Element, value);
            return config;
        }
    }
}
