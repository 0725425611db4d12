/*
 * Static helpers that apply platform-specific Xamarin.Forms settings to the app, its pages and the
 * toolbar. Each helper either branches on Device.RuntimePlatform or uses platform configuration
 * calls that only affect their own platform. HeaderMode reads the stored header setting through
 * RuntimeInfo, and FileSystemResource loads resource bytes through Storage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;

using PriteTro.Models;
using PriteTro.Views;
using PriteTro.Data;

namespace PriteTro
{
    public class PlatformSpecific
    {
        // App wide configurations.
        // Call this from the constructor of App class.
        public static void AppInit(Application app)
        {
            // On UWP, image file names are looked up in the Assets folder.
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Application.SetImageDirectory(app.On<Xamarin.Forms.PlatformConfiguration.Windows>(), "Assets");
            // Ignore font size scaling according to display metrics on iOS
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Application.SetEnableAccessibilityScalingForNamedFontSizes(app.On<Xamarin.Forms.PlatformConfiguration.iOS>(), false);
        }

        /// <summary>
        /// Makes the page use the iOS safe area insets. It has no effect on other platforms.
        /// </summary>
        public static void SetSafeArea(Page page)
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(page.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
        }

        public static void HeaderMode(MainPage mainpage, Page page)
        {
            // The bar is only ever hidden here, never shown again. UWP keeps its bar whatever the
            // setting says.
            if (!RuntimeInfo.HeaderMode && Device.RuntimePlatform != Device.UWP)
            {
                NavigationPage.SetHasNavigationBar(page, RuntimeInfo.HeaderMode);
            }
            // Runs on every call, including when the header stays visible.
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Page.SetToolbarDynamicOverflowEnabled(mainpage.On<Xamarin.Forms.PlatformConfiguration.Windows>(), false);
        }

        /// <summary>
        /// On UWP only, this replaces resource.Path with a base64 data URI of the resource bytes,
        /// labelled image/jpeg. Any failure while reading is swallowed and leaves Path as it was.
        /// Other platforms return with no change.
        /// </summary>
        public static async Task FileSystemResource(FSResource resource)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                try
                {
                    using (Stream stream = await Storage.GetResourceStream(resource.ID))
                    {
                        using (MemoryStream sm = new MemoryStream())
                        {
                            // The copy runs synchronously, even though the method is async.
                            stream.CopyTo(sm);
                            var imgBytes = sm.ToArray();
                            resource.Path = "data:image/jpeg;base64," + Convert.ToBase64String(imgBytes);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Forces a new layout pass each time the page size changes.
        /// </summary>
        private static void UWP_sizeChangedHndl(object sender, System.EventArgs eventArgs)
        {
            (sender as Page).ForceLayout();
        }

        /// <summary>
        /// Each call adds another handler, so calling it twice makes every resize force layout
        /// twice.
        /// </summary>
        public static void LayoutMonitor(MainPage page)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                page.SizeChanged += UWP_sizeChangedHndl;
            }
        }

        public static ToolbarItem DummyToolbarItem()
        {
            // Builds a disabled secondary item tagged by StyleId. On iOS it also gets an icon
            // named dummy.
            var dummy = new ToolbarItem() { IsEnabled = false, Order = ToolbarItemOrder.Secondary, StyleId = "DummyToolbarItem" };
            if (Device.RuntimePlatform == Device.iOS) dummy.IconImageSource = "dummy";
            return dummy;
        }

    }
}
