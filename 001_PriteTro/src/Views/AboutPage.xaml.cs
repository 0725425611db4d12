/*
 * Builds the About screen. The constructor fills the app name, version, build and stored login,
 * applies the page setup, then starts getData without awaiting it. When a login is stored, getData
 * posts a form request for the server description, decodes the reply and writes the server name
 * into the NameServer element on the main thread. With no login, the element gets the
 * not-authorized text instead. Tapping the logo repeatedly opens the debug page.
 */
using System;
using System.Text.Json.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.ViewModels;
using PriteTro.Data;
using PriteTro.Services;
using PriteTro.Resources;
using Xamarin.Essentials;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public string sName { get; set; }
        public string sVersion { get; set; }
        public string sBuild { get; set; }
        /// <summary>
        /// Has no backing field: reads and writes go straight to the NameServer element's Text.
        /// </summary>
        public string sNameServer
        {
            get => NameServer.Text;
            set { NameServer.Text = value;}
        }
        public string sLogin { get; set; }

        public AboutPage()
        {
            sName = AppInfo.Name;
            sVersion = AppInfo.VersionString;
            sBuild = AppInfo.BuildString;
            sLogin = Storage.Setting(SettingType.wtlogin);
            // A null or empty stored login is replaced by readable text, so sLogin is never empty
            // after this line.
            sLogin = string.IsNullOrEmpty(sLogin) ? "Пользователь не авторизован" : sLogin;
            MainPage.ContentPageInstructions(this);
            InitializeComponent();
            PlatformSpecific.SetSafeArea(this);
            MainPage.TuckCss(Resources, PriteTro.Pages.About, false, this);

            ToolbarItems.Add(PlatformSpecific.DummyToolbarItem());// UWP поведение toolbar по умолчанию добавляет весьма тупую кнопку "More" в заголовок
            Title = Language.Menu_About;
            // Fire-and-forget: the constructor returns before the request finishes, and the server
            // name appears later.
            getData();
        }

        /// <summary>
        /// Counts logo taps since the last debug navigation.
        /// </summary>
        private short logoTaps = 0;
        async void AboutLogo_TappedALot(object sender, System.EventArgs e)
        {
            // Taps one to six only raise the counter to 6; the seventh tap sees 6 > 5, resets the
            // counter and navigates.
            if (logoTaps>5)
            {
                logoTaps=0;
                await App.MainPageInstance.NavigateFromMenu("debug", false).ConfigureAwait(false);
            }
            else logoTaps++;
            return;            
        }

        void TuningButton_Clicked(object sender, System.EventArgs e)
        {
            // Opens the operating system's settings page for this app.
            AppInfo.ShowSettingsUI();
            return;            
        }

        async void getData()
        {
            // Checks the stored setting rather than sLogin, because sLogin already holds the
            // placeholder text when no login exists.
            if(!string.IsNullOrEmpty(Storage.Setting(SettingType.wtlogin)))
            {
                string aux_p = "data=1";
                var httpClient = Connector.Client;
                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Connector.BuildUri("/mobileservice/web/basic-list.xml"))
                {
                    Content = new System.Net.Http.FormUrlEncodedContent(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>("mode", "action"),
                        new System.Collections.Generic.KeyValuePair<string, string>("code", "mobile_mt_about_server"),
                        new System.Collections.Generic.KeyValuePair<string, string>("aux_p", aux_p)
                    })
                };
                string sBody = "";
                WTDataFeedResponse feedResponse;
                try
                {
                    var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(false);
                    // The body is read only on a success status; otherwise sBody is null and only
                    // the status is kept.
                    sBody = httpResponse.IsSuccessStatusCode ? await httpResponse.Content.ReadAsStringAsync() : null;
                    feedResponse = new WTDataFeedResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase, httpResponse.IsSuccessStatusCode, sBody);
                }
                catch (Exception)
                {
                    // Any exception from sending or reading becomes status -1 with the Error1
                    // text, so it takes the error branch below.
                    feedResponse = new WTDataFeedResponse(-1, Language.Error1, false);
                }

                if (!feedResponse.Success)
                    Tools.DisplayError(feedResponse.StatusText ?? "");
                else
                {
                    // The reply is expected to be XML whose root has a "result" element holding
                    // Base64-encoded JSON.
                    byte[] responseAsBytes = System.Convert.FromBase64String(System.Xml.Linq.XDocument.Parse(sBody).Root.Element("result").Value);
                    System.Text.Json.JsonElement serverInfo = System.Text.Json.JsonDocument.Parse(responseAsBytes).RootElement;
                    System.Text.Json.JsonElement serverName;

                    // If the JSON has no "name" property, the element keeps its current text.
                    if (serverInfo.TryGetProperty("name", out serverName))
                    {
                        // ConfigureAwait(false) lets the code resume off the UI thread, so the
                        // element update is posted to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            sNameServer = serverName.ToString();
                        });
                    }

                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    sNameServer = "Пользователь не авторизован";
                });
            }
            return;
        }
    }
}
