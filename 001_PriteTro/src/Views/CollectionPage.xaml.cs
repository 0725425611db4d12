/*
 * Hosts a collection screen whose state lives in a CollectionViewModel, which also serves as the
 * binding context. Size, appearing and disappearing events are passed on to that view model.
 * Filter and search-bar events copy their values into it before asking it to refresh the list.
 * Items arrive through SetItem, either by ID from Storage or directly, and flex-collection items
 * go to the main page's navigation instead.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PriteTro.CollectionStuff.Controls;
using PriteTro.ViewModels;
using System.Collections.ObjectModel;
using PriteTro.Controls;
using PriteTro.Data;
using PriteTro.Models;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectionPage : ContentPage
    {
        /// <summary>
        /// Computed on every read, so bindings only see a new value when OnSizeAllocated raises a
        /// change for it.
        /// </summary>
        public double AppWidth => Application.Current.MainPage.Width;
        public double AppHeight => Application.Current.MainPage.Height;

        CollectionViewModel viewModel;
        public ImageCacher ImageCacher => viewModel.ImageCacher;


        public CollectionPage(CollectionViewModel viewModel)
        {
            MainPage.ContentPageInstructions(this);

            Title = viewModel.Item?.Description;

            InitializeComponent();
            MainPage.TuckCss(Resources, Pages.Collection, false, this);
            PlatformSpecific.SetSafeArea(this);

            ToolbarItems.Add(PlatformSpecific.DummyToolbarItem());

            BindingContext = this.viewModel = viewModel;
        }
        /// <summary>
        /// Wraps the item in a fresh view model.
        /// </summary>
        public CollectionPage(Item item) : this(new CollectionViewModel(item)) { }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Raising the change here makes bindings re-read AppWidth after each resize.
            OnPropertyChanged(nameof(AppWidth));
            viewModel.ChangeAppHeight();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.TriggerPageAppeared(true);
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel.TriggerPageAppeared(false);
        }
        /// <summary>
        /// Being async void, callers cannot await the lookup; the loaded item goes to the overload
        /// below.
        /// </summary>
        public async void SetItem(string itemid, List<string> data = null, string sRestOfCommands = null)
        {
            var item = await Storage.GetItemByID(itemid);
            // Supplied data only fills an item that has no Data of its own; an existing list is
            // kept.
            if (data != null && item != null && item.Data == null)
            {
                item.Data = data;
            }
            SetItem(item, sRestOfCommands);
        }
        public void SetItem(Item item, string sRestOfCommands = null)
        {
            // An ID that Storage could not resolve ends here without any change.
            if (item == null)
            {
                return;
            }
            if (item.ForFlexCollectionPage)
            {
                App.MainPageInstance.NavigateToItem(item);
            }
            else
            {
                viewModel.SetItem(item, sRestOfCommands);
            }
        }
        void ListFilters_Changed(object sender, List<KeyValuePair<String, String>> values)
        {
            viewModel.filters = values;
            viewModel.ListTabChanged.Execute(null);
        }
        void SearchBar_SearchButtonPressed(System.Object sender, System.EventArgs e)
        {
            viewModel.StartSearchingTheList();
        }
        void SearchBar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            var newval = e.NewTextValue;
            viewModel.SearchString = newval;
            // Clearing the text runs the search at once with the empty string; other typing waits
            // for the search button.
            if (string.IsNullOrEmpty(newval))
            {
                (sender as SearchBar).Unfocus();
                viewModel.StartSearchingTheList();
            }
        }
    }
}
