// Stand-in for Xamarin.Forms: WebView, WebViewSource (Url/Html) and the navigation event args. Draws and fetches nothing.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	public enum WebNavigationEvent { Back = 1, Forward = 2, NewPage = 3, Refresh = 4 }
	public enum WebNavigationResult { Success = 1, Cancel = 2, Timeout = 3, Failure = 4 }

	[TypeConverter(typeof(WebViewSourceTypeConverter))]
	public abstract class WebViewSource : BindableObject
	{
		public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url?.AbsoluteUri };
		public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };

		internal event EventHandler SourceChanged;
		protected void OnSourceChanged() => SourceChanged?.Invoke(this, EventArgs.Empty);
	}

	public class UrlWebViewSource : WebViewSource
	{
		public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(UrlWebViewSource), null,
			propertyChanged: (b, o, n) => ((UrlWebViewSource)b).OnSourceChanged());
		public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
	}

	public class HtmlWebViewSource : WebViewSource
	{
		public static readonly BindableProperty HtmlProperty = BindableProperty.Create(nameof(Html), typeof(string), typeof(HtmlWebViewSource), null,
			propertyChanged: (b, o, n) => ((HtmlWebViewSource)b).OnSourceChanged());
		public static readonly BindableProperty BaseUrlProperty = BindableProperty.Create(nameof(BaseUrl), typeof(string), typeof(HtmlWebViewSource), null,
			propertyChanged: (b, o, n) => ((HtmlWebViewSource)b).OnSourceChanged());
		public string Html { get => (string)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
		public string BaseUrl { get => (string)GetValue(BaseUrlProperty); set => SetValue(BaseUrlProperty, value); }
	}

	public class WebViewSourceTypeConverter : TypeConverter
	{
		/// <summary>
		/// A null string gives null in this stub, unlike Xamarin.Forms, where this converter throws
		/// an InvalidOperationException. Any other string becomes a UrlWebViewSource, as it does
		/// there.
		/// </summary>
		public override object ConvertFromInvariantString(string value) => value == null ? null : new UrlWebViewSource { Url = value };
	}

	public class WebNavigationEventArgs : EventArgs
	{
		protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
		{
			NavigationEvent = navigationEvent;
			Source = source;
			Url = url;
		}
		public WebNavigationEvent NavigationEvent { get; }
		public WebViewSource Source { get; }
		public string Url { get; }
	}

	public class WebNavigatingEventArgs : WebNavigationEventArgs
	{
		public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : base(navigationEvent, source, url) { }
		public bool Cancel { get; set; }
	}

	public class WebNavigatedEventArgs : WebNavigationEventArgs
	{
		public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result) : base(navigationEvent, source, url)
		{
			Result = result;
		}
		public WebNavigationResult Result { get; }
	}

	public class WebView : View
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(WebViewSource), typeof(WebView), null,
			propertyChanging: (b, o, n) => { if (o is WebViewSource s) s.SourceChanged -= ((WebView)b).OnSourceChanged; },
			propertyChanged: (b, o, n) =>
			{
				var wv = (WebView)b;
				if (n is WebViewSource s)
				{
					s.SourceChanged += wv.OnSourceChanged;
					SetInheritedBindingContext(s, wv.BindingContext);
				}
			});
		public static readonly BindableProperty CookiesProperty = BindableProperty.Create(nameof(Cookies), typeof(CookieContainer), typeof(WebView), null);

		public WebViewSource Source { get => (WebViewSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		public CookieContainer Cookies { get => (CookieContainer)GetValue(CookiesProperty); set => SetValue(CookiesProperty, value); }

		public event EventHandler<WebNavigatedEventArgs> Navigated;
		public event EventHandler<WebNavigatingEventArgs> Navigating;

		// Raised when the Url/Html of the current source changes (so the page is reloaded, as on a device).
		void OnSourceChanged(object sender, EventArgs e) => OnPropertyChanged(SourceProperty.PropertyName);

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (Source != null)
				SetInheritedBindingContext(Source, BindingContext);
		}

		/// <summary>
		/// Reload here only raises PropertyChanged for Source. In Xamarin.Forms it raises the
		/// ReloadRequested event, which the platform renderer handles by reloading the page.
		/// </summary>
		public void Reload() => OnPropertyChanged(SourceProperty.PropertyName);

		// Entry points for the platform part (renderer/host): navigation started/finished.
		public void SendNavigating(WebNavigatingEventArgs args) => Navigating?.Invoke(this, args);
		public void SendNavigated(WebNavigatedEventArgs args) => Navigated?.Invoke(this, args);
	}
}
