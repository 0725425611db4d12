/*
 * Backs a diagnostics page whose XAML binds to read-only properties reporting platform, device
 * idiom, push and subscription status, server setting and feature support. The instance ID is
 * loaded asynchronously when the page appears, and change notifications then refresh the bindings.
 * Handlers toggle debug mode, which starts or stops logging and drops cached pages. Others open or
 * clear the log, or purge storage and then navigate through the main page.
 */
using System;
using System.Threading.Tasks;
using PriteTro.Data;
using PriteTro.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DebugPage : ContentPage
    {
        /// <summary>
        /// Read from RuntimeInfo once, when the page is constructed; the checkbox handler writes
        /// RuntimeInfo directly, not this property.
        /// </summary>
        public bool DebugMode { get; set; } = RuntimeInfo.DebugMode;
        public DebugPage()
        {
            // Runs before InitializeComponent, so whatever it sets on the page is in place before
            // the XAML loads.
            MainPage.ContentPageInstructions(this);
            InitializeComponent();
        }
        public string RuntimePlatform => Device.RuntimePlatform;
        public string Idiom => Device.Idiom.ToString();
        public string PushEnabled
        {
            get
            {
                // The flag is turned into "Yes" or "No" text for display.
                if (RuntimeInfo.PushEnabled == false)
                {
                    return "No";
                }
                else
                {
                    return "Yes";
                }
            }
        }
        public string AzureSubscribed
        {
            get
            {
                if (RuntimeInfo.AzureSubscribed == false)
                {
                    return "No";
                }
                else
                {
                    return "Yes";
                }
            }
        }
        public string ServerName => Storage.Setting(SettingType.wturl);
        /// <summary>
        /// Resolved through DependencyService on each read, so an IFork implementation must be
        /// registered.
        /// </summary>
        public string FeaturesSupport => DependencyService.Get<IFork>().Support();
        public string InstanceID { get; set; }
        async private void DebugLogo_Tapped(object sender, EventArgs e)
        {
            await App.MainPageInstance.NavigateFromMenu(null).ConfigureAwait(false);
        }
        protected async override void OnAppearing()
        {
            // InstanceID raises no notification itself, so the explicit OnPropertyChanged calls
            // make bindings show the loaded value; AzureSubscribed is re-raised to reflect the
            // current RuntimeInfo state.
            InstanceID = await Storage.InstanceID().ConfigureAwait(false);
            OnPropertyChanged(nameof(InstanceID));
            OnPropertyChanged(nameof(AzureSubscribed));
        }
        async private void CheckBox_DebugModeChanged(object sender, CheckedChangedEventArgs e)
        {
            RuntimeInfo.DebugMode = ((CheckBox)sender).IsChecked;
            if (RuntimeInfo.DebugMode)
            {
                Logger.InitLog();
            }
            else
            {
                Logger.CeaseLog();
            }
            // Cached pages are dropped so they are rebuilt under the new debug mode.
            await App.MainPageInstance.DropPagesCache();
        }
        async private void SterilizeButton_Clicked(object sender, EventArgs e)
        {
            Tools.Toast("Sterilization started...");
            IsBusy = true;
            App.MainPageInstance.IsBusy = true;
            await Task.WhenAll(Storage.Purge(true)).ConfigureAwait(false);
            // The await above may resume off the UI thread, so busy state and navigation are
            // marshalled back to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                App.MainPageInstance.IsBusy = false;
                App.MainPageInstance.NavigateFromMenu(null).ConfigureAwait(false);
            });
        }
        private void OpenLogButton_Clicked(object sender, EventArgs e)
        {
            Logger.OpenLog();
        }
        private void ClearLogButton_Clicked(object sender, EventArgs e)
        {
            // The boolean from ClearLog picks which toast is shown.
            if (Logger.ClearLog())
            {
                Tools.Toast("Done and done.");
            }
            else
            {
                Tools.Toast("Something went wrong...");
            }
        }
        private async void Button_Clicked_AzureReg(object sender, EventArgs e)
        {

        }
    }
}
