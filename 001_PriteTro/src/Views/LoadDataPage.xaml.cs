/*
 * Shows a page that starts its view model's work each time the page appears and closes itself as a
 * modal page.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.ViewModels;
using System.Text.Json;
using PriteTro.Services.HTTPServer;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadDataPage : ContentPage
    {
        public LoadDataViewModel viewModel;

        public LoadDataPage()
        {
            InitializeComponent();

            // This runs after InitializeComponent so it picks up any binding context the XAML
            // sets.
            viewModel = (LoadDataViewModel)BindingContext;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await viewModel.RunAllYouHaveTo().ConfigureAwait(false);
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            // Removes the topmost modal page without animation.
            Navigation.PopModalAsync(false);
        }
    }
}
