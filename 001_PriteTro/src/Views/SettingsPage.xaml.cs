/*
 * Shows the login form and starts the data load after a good login. On appearing, the page shows
 * any stored error once and then clears it. It runs the view model's Init with IsBusy set
 * meanwhile. A login click checks that the address is an absolute URL whose scheme starts with
 * "http", saves the address, connects, then authorizes. Success opens LoadDataPage modally; any
 * failure ends in an error alert.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.Data;
using PriteTro.Resources;
using PriteTro.Services;
using PriteTro.ViewModels;

namespace PriteTro.Views
{
    // The login: server address, login and password; a good login loads the data.
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        readonly SettingsViewModel viewModel;

        public SettingsPage()
        {
            MainPage.ContentPageInstructions(this);
            InitializeComponent();
            // The same instance is kept in viewModel so the handlers read the values the form
            // binds to.
            BindingContext = viewModel = new SettingsViewModel();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var error = Storage.Setting(SettingType.settings_error);
            ErrorLabel.Text = error;
            ErrorLabel.IsVisible = !string.IsNullOrEmpty(error);
            // The stored error is cleared after it is read, so the next appearance does not show
            // it again.
            if (ErrorLabel.IsVisible) Storage.Setting(SettingType.settings_error, null);
            // IsBusy stays true while Init runs; LoginButton_Clicked ignores clicks during that
            // time.
            viewModel.IsBusy = true;
            await viewModel.Init();
            viewModel.IsBusy = false;
        }

        async void LoginButton_Clicked(object sender, EventArgs e)
        {
            // A click while Init or an earlier login is still running is dropped, so two logins
            // never overlap.
            if (viewModel.IsBusy) return;
            string message;
            try
            {
                var url = viewModel.WTServerAddress?.Trim();
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
                {
                    await DisplayAlert(Language.Error, Language.NoServer, Language.OK);
                    return;
                }
                viewModel.IsBusy = true;
                // The address is saved before connecting, so it stays stored even if the
                // connection then fails.
                Storage.Setting(SettingType.wturl, url);
                // A null message means success; any text is the error shown at the end.
                message = await Connector.ServerConnect();
                if (message == null)
                {
                    // Missing credentials are sent as empty strings. Authorize returns a text and,
                    // optionally, a follow-up action.
                    var (text, next) = await Connector.Authorize(viewModel.WTLogin ?? "", viewModel.WTPassword ?? "");
                    message = text;
                    if (next != null)
                    {
                        // With a follow-up, the text is a question. Busy is cleared before asking.
                        // "No" returns with no alert and no navigation. "Yes" runs the action,
                        // which counts as success.
                        viewModel.IsBusy = false;
                        if (!await DisplayAlert(Language.Question, text, Language.Yes, Language.No)) return;
                        await next();
                        message = null;
                    }
                }
            }
            catch (Exception ex) { message = ex.Message; }
            // An exception from any step becomes the message, so busy is always cleared here.
            viewModel.IsBusy = false;
            if (message != null) await DisplayAlert(Language.Error, message, Language.OK);
            else await Navigation.PushModalAsync(new LoadDataPage(), false);
        }
    }
}
