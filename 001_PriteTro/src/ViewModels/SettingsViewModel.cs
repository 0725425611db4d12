/*
 * Loads what a settings screen shows: the logo and edit-button images, the stored server address,
 * login and password, and a connected flag. Init first calls Connector.ConnectivityCheck, fetches
 * both images in parallel, then reads the settings. IsConnected only means a server address is
 * stored; it does not test a connection.
 */
using System.Net.Http;
using System.Threading.Tasks;
using PriteTro.Data;
using PriteTro.Services;
using Xamarin.Forms;
using static PriteTro.Services.Connector;

namespace PriteTro.ViewModels
{
    class SettingsViewModel : BaseViewModel
    {
        bool _connected;
        string _wtURL;
        string _wtLogin;
        string _wtPassword;

        public string WTServerAddress
        {
            get => _wtURL;

            set => SetProperty(ref _wtURL, value);
        }

        public string WTLogin
        {
            get => _wtLogin;

            set => SetProperty(ref _wtLogin, value);
        }

        public string WTPassword
        {
            get => _wtPassword;

            set => SetProperty(ref _wtPassword, value);
        }

        public bool IsConnected
        {
            get => _connected;

            set => SetProperty(ref _connected, value);
        }

        /// <summary>
        /// Fixed to false, so bindings never allow editing the server address.
        /// </summary>
        public bool CanChangeServerAddress => false;

        public ImageSource Logo { get; private set; }

        public ImageSource SettingsButtonImg { get; private set; }

        public async Task<bool> Init()
        {
            Connector.ConnectivityCheck();
            // now we are async, so make everything else async.
            var t = await Task.WhenAll(Storage.GetLogo(), Storage.FetchCustomBlobImage("CB_SETTINGS_EDIT_BUTTON", "edit_white.png")).ConfigureAwait(false);
            Logo = t[0];
            SettingsButtonImg = t[1];
            // Logo and SettingsButtonImg have plain private setters, so their changes are
            // announced by hand. After ConfigureAwait(false) this code may run off the UI thread.
            OnPropertyChanged(nameof(Logo));
            OnPropertyChanged(nameof(SettingsButtonImg));

            WTServerAddress = Storage.Setting(SettingType.wturl);
            WTLogin = Storage.Setting(SettingType.wtlogin);
            var pwd = await Storage.GetPassword().ConfigureAwait(false);
            WTPassword = pwd;
            IsConnected = !string.IsNullOrEmpty(_wtURL);
            return true;
        }
    }
}
