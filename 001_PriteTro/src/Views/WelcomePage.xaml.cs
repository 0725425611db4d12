/*
 * Shows a welcome carousel whose view model is built from an optional item list and a cull flag,
 * and rebuilds its pages each time the page appears. The main page's gesture is turned off while
 * this page is visible and turned back on when it disappears. Closing stores the items' IDs as a
 * setting and then navigates from the menu.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.Controls;
using PriteTro.ViewModels;
using PriteTro.Data;
using PriteTro.Models;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        /// <summary>
        /// Страница приветствия
        /// </summary>
        /// <param name="welcomepages"></param>
        /// <param name="cull"></param>
        public WelcomePage(List<Item> welcomepages = null, bool cull = false)
        {
            InitializeComponent();
            PlatformSpecific.SetSafeArea(this);
            MainPage.TuckCss(Resources, Pages.Welcome, false, this);
            BindingContext = viewModel = new WelcomeViewModel(welcomepages, cull);
        }

        WelcomeViewModel viewModel;

        protected override void OnAppearing()
        {
            App.MainPageInstance.IsGestureEnabled = false;
            // Runs on every appearance, not just the first.
            viewModel.InitPages();
            base.OnAppearing();
        }

        private void OK_Clicked(object sender, EventArgs e)
        {
            // IDs are joined with semicolons, so items 3 and 7 are stored as "3;7".
            if (viewModel.WelcomePages != null)
            {
                //если пролинкованы страницы то если нажали "х" то журнал больше не нужно показывать никогда 
                Storage.Setting(SettingType.welcomedlist, String.Join(";", viewModel.WelcomePages.Select(i => i.ID)), true);
            }
            // The returned task is discarded, so the handler returns without waiting for
            // navigation to finish.
            _ = App.MainPageInstance.NavigateFromMenu();
        }

        private void Next_Clicked(object sender, EventArgs e)
        {
            WelcomeCarousel.Position += 1;
        }

        protected override void OnDisappearing()
        {
            App.MainPageInstance.IsGestureEnabled = true;
            base.OnDisappearing();
        }
    }
}
