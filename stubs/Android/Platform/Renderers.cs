// Stand-in for Xamarin.Forms.Platform.Android: renderer base classes (they keep a native view in step with their element), extensions.
using System;
using System.ComponentModel;
using Android.Content;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class FormsViewGroup : global::Android.Views.ViewGroup
    {
        public FormsViewGroup(Context context) : base(context) { }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context) { }
    }

    public abstract class VisualElementRenderer<TElement> : FormsViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        AView IVisualElementRenderer.View => this;
        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
                Platform.SetRenderer(element, this);
            }
            var args = new ElementChangedEventArgs<TElement>(old, element);
            OnElementChanged(args);
            ElementChanged?.Invoke(this, args);
        }

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null && !ReferenceEquals(Control, control)) RemoveView(Control);
            Control = control;
            if (control != null && control.Parent != this) AddView(control);
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, AWebView>
    {
        public WebViewRenderer(Context context) : base(context) { }

        protected virtual AWebView CreateNativeControl() => new AWebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null) return;
            if (Control == null)
            {
                var webView = CreateNativeControl();
                // Only the client is set here. The Xamarin.Forms renderer also turns on JavaScript
                // and DOM storage and gives the WebView a WebChromeClient.
                webView.SetWebViewClient(new FormsWebViewClient(this));
                SetNativeControl(webView);
            }
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName) Load();
        }

        private void Load()
        {
            switch (Element?.Source)
            {
                case UrlWebViewSource url: Control?.LoadUrl(url.Url); break;
                case HtmlWebViewSource html: Control?.LoadDataWithBaseURL(html.BaseUrl, html.Html, "text/html", "UTF-8", null); break;
            }
        }
    }

    // The client the base renderer gives its WebView: the page cycle becomes the element's Navigating/Navigated.
    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        private readonly WebViewRenderer renderer;
        private WebNavigationResult result = WebNavigationResult.Success;
        public FormsWebViewClient(WebViewRenderer renderer) { this.renderer = renderer; }

        public override bool ShouldOverrideUrlLoading(AWebView view, global::Android.Webkit.IWebResourceRequest request)
        {
            var url = request.Url?.ToString();
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            renderer.Element?.SendNavigating(args);
            return args.Cancel;
        }

        public override void OnPageStarted(AWebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            result = WebNavigationResult.Success;
            // Cancel, if a Navigating handler sets it, is ignored here and the page still loads.
            // The Xamarin.Forms client stops the load in that case.
            renderer.Element?.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url));
        }

        // A failed main-frame request makes the navigation's result Failure (Timeout for a timeout).
        public override void OnReceivedError(AWebView view, global::Android.Webkit.IWebResourceRequest request, global::Android.Webkit.WebResourceError error)
        {
            if (request?.IsForMainFrame != false) result = error.ErrorCode == global::Android.Webkit.ClientError.Timeout ? WebNavigationResult.Timeout : WebNavigationResult.Failure;
        }

        public override void OnReceivedHttpError(AWebView view, global::Android.Webkit.IWebResourceRequest request, global::Android.Webkit.WebResourceResponse errorResponse)
        {
            if (request?.IsForMainFrame != false) result = WebNavigationResult.Failure;
        }

        public override void OnPageFinished(AWebView view, string url)
            => renderer.Element?.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
    }

    // The Entry and Editor renderers: an EditText that keeps the element's text.
    public abstract class InputViewRenderer<TView> : ViewRenderer<TView, FormsEditText> where TView : InputView
    {
        protected InputViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null) return;
            if (Control == null) SetNativeControl(new FormsEditText(Context));
            // Only Text is copied to the control, and typing in the control is never written back
            // to the element. The Xamarin.Forms Entry and Editor renderers keep both sides in step
            // and also apply the element's other properties.
            Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == InputView.TextProperty.PropertyName && Control != null) Control.Text = Element.Text;
        }
    }

    public class EntryRenderer : InputViewRenderer<Entry>
    {
        public EntryRenderer(Context context) : base(context) { }
    }

    public class EditorRenderer : InputViewRenderer<Editor>
    {
        public EditorRenderer(Context context) : base(context) { }
    }

    public class ImageButtonRenderer : AndroidX.AppCompat.Widget.AppCompatImageButton, IVisualElementRenderer
    {
        public ImageButtonRenderer(Context context) : base(context) { }

        public ImageButton Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        AView IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = (ImageButton)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
                Platform.SetRenderer(Element, this);
            }
            OnElementChanged(new ElementChangedEventArgs<ImageButton>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<ImageButton> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    // A native view placed in the Forms tree.
    public class NativeViewWrapper : View
    {
        public NativeViewWrapper(AView nativeView) { NativeView = nativeView; }
        public AView NativeView { get; }
    }

    public static class LayoutExtensions
    {
        public static View ToView(this AView view) => new NativeViewWrapper(view);
    }

    public static class ColorExtensions
    {
        private static int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

        public static AColor ToAndroid(this Color self) => new AColor(B(self.R), B(self.G), B(self.B), B(self.A));
        public static AColor ToAndroid(this Color self, Color defaultColor) => self == Color.Default ? defaultColor.ToAndroid() : self.ToAndroid();
    }
}
