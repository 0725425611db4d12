/*
 * Presents update items in a carousel and opens the view model's app link on request. The view
 * model is built once from the constructor's arguments, serves as binding context, and has its
 * pages initialised on every appearance. The main page's gesture is off while this page shows and
 * back on when it disappears.
 */
using System;
using System.Collections.Generic;
using PriteTro.Models;
using PriteTro.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateAppPage : ContentPage
    {
        UpdateViewModel viewModel;

        public UpdateAppPage(List<UpdateAppItem> updatepages = null, bool cull = false)
        {
            InitializeComponent();
            PlatformSpecific.SetSafeArea(this);
            MainPage.TuckCss(Resources, Pages.Welcome, false, this);
            BindingContext = viewModel = new UpdateViewModel(updatepages, cull);
        }

        protected override void OnAppearing()
        {
            App.MainPageInstance.IsGestureEnabled = false;
            viewModel.InitPages();
            base.OnAppearing();
        }

        void Clicked_Next(object sender, EventArgs e)
        {
            UpdateCarousel.Position = UpdateCarousel.Position + 1;
        }

        async void Clicked_Update(object sender, EventArgs e)
        {
            // TryOpenAsync returns false when nothing can open the link; that result is not used
            // here.
            await Xamarin.Essentials.Launcher.TryOpenAsync(viewModel.LinkApp);
        }

        protected override void OnDisappearing()
        {
            App.MainPageInstance.IsGestureEnabled = true;
            base.OnDisappearing();
        }
    }
}
