/*
 * A XAML markup extension that looks up a localized string by key in the Language resources.
 */
using System;
using System.Resources;
using System.Globalization;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace PriteTro
{
    [ContentProperty("Text")]
    public class WordExtension : IMarkupExtension
    {
        /// <summary>
        /// One ResourceManager is created on first use and shared by all instances.
        /// </summary>
        private static readonly Lazy<ResourceManager> resourceManager = new Lazy<ResourceManager>(() => new ResourceManager(typeof(Resources.Language)));

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null) return null;
            // Looks the key up for the current culture. A key with no entry gives null.
            return resourceManager.Value.GetString(Text, CultureInfo.CurrentCulture);
        }
    }
}
