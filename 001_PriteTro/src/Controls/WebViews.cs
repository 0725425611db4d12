using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace PriteTro.Controls
{
    // A web view for app content; the platform renderer reads both flags once, when it is created.
    public class OBRELINWebView : WebView
    {
        public bool DownloadFiles { get; set; } // let the page's links download files
        public bool Autoheight { get; set; }    // grow to the height of the loaded content
    }

    // A web view for server pages: same-origin requests get AddHeaders; HTML5 full screen shows the video modally.
    public class PumpedWebView : WebView
    {
        /// <summary>
        /// Created per instance, so each view has its own header dictionary.
        /// </summary>
        public IDictionary<string, string> AddHeaders { get; set; } = new Dictionary<string, string>();
        public string HeadersDomain { get; set; } // "scheme://authority" that AddHeaders go to

        /// <summary>
        /// The view handed in is shown full screen on a new modal page over the main page.
        /// </summary>
        public ICommand EnterFullScreenCommand { get; set; } = new Command<View>(async view =>
            await Application.Current.MainPage.Navigation.PushModalAsync(new ContentPage { Content = view }));

        public ICommand ExitFullScreenCommand { get; set; } = new Command(async () =>
        {
            // Pops the top modal page, whichever it is; with none open, it does nothing.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                await Application.Current.MainPage.Navigation.PopModalAsync();
        });
    }
}
