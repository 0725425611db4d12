/*
 * Runs the server data load with progress reporting, then, on the UI thread, closes the modal
 * loading page and routes the user by the result. Connector.LoadWTData returns a tuple: Item1 is
 * an error text, Item2 a list of items checked for welcome pages, and Item3 is checked for
 * "CStyle". An error containing "[40]" is stored in settings and opens the settings page, and any
 * other error shows an alert. On success, cached pages are dropped, styles may be reapplied, and
 * navigation goes to the menu or a welcome page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using PriteTro.Services;
using PriteTro.Views;
using PriteTro.Models;
using PriteTro.Data;
using PriteTro.Resources;
using Xamarin.Essentials;


namespace PriteTro.ViewModels
{
    public class LoadDataViewModel : BaseViewModel
    {
        double _progress;

        public double Progress
        {
            get => _progress;

            set => SetProperty(ref _progress, value);
        }
        /// <summary>
        /// Adapter passed to Progress&lt;float&gt;, which invokes it on the context captured at
        /// construction; the float is widened to double.
        /// </summary>
        internal void ReportProgress(float value) => Progress = value;

        public async Task RunAllYouHaveTo()
        {
            IsBusy = true;
            Progress = 0;
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // navigation below is marshalled with BeginInvokeOnMainThread.
            var result = await Connector.LoadWTData(new Progress<float>(ReportProgress)).ConfigureAwait(false);

            IsBusy = false;
            #region on main thread
            Device.BeginInvokeOnMainThread(async () =>
             {
                 var mainPage = (MainPage)Xamarin.Forms.Application.Current.MainPage;

                 // The modal is popped first so every following branch navigates from the main
                 // page.
                 await mainPage.Navigation.PopModalAsync();

                 if (result.Item1 != null)
                 {
                     if (result.Item1.IndexOf("[40]") != -1) // wrong login/password - redirects to authentication
                     {
                         Storage.Setting(SettingType.settings_error, result.Item1, false);
                         App.MainPageInstance.NavigateFromMenuBlind("settings");
                     }
                     else
                         mainPage.DisplayAlert(Language.Error, Language.Main_LoadData_Error + ": " + (result.Item1), Language.OK); // wrong response
                 }
                 else //correct answer with data from server
                 {
                     await mainPage.DropPagesCache(true); // if user hit menu-refresh during display page

                     if (result.Item3?.Contains("CStyle") ?? false)
                         MainPage.TuckCss(App.Current.Resources, Pages.Global, true); // reapply CSS and fonts because of Storage.DropCaches();

                     List<Item> lWelcome = null;
                     // Welcome pages already seen are culled, and an empty result counts as none
                     // so the normal menu is shown.
                     if (result.Item2 != null && result.Item2.Count > 0)
                     {
                         lWelcome = WelcomeViewModel.CullWelcomes(result.Item2);
                         if (lWelcome.Count() == 0)
                             lWelcome = null;
                     }
                     if (lWelcome is null)
                         mainPage.NavigateFromMenu();
                     else
                         mainPage.DoNavigate(new WelcomePage(lWelcome, false), false);
                 }
             }
            );
            #endregion
        }
    }
}
