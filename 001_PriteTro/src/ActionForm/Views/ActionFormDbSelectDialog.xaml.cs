/*
 * A modal page that lets the user pick one entry from a server-side catalog, reporting the choice
 * through DialogTask. getList builds a semicolon-separated request with the catalog name, page
 * index and search text, runs the collection request and reads id/disp pairs from the JSON "data"
 * array. The first page replaces Source and later pages are appended to it. ItemThreshold is 0
 * while more pages remain and -1 once everything is loaded, and IsBusy keeps loads from
 * overlapping. OK, Cancel and the back button complete DialogTask, and only the first completion
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using PriteTro.ActionForm.Views;
using PriteTro.ActionForm.Views.Components;
using PriteTro.CollectionStuff.Data;
using PriteTro.Services;
using PriteTro.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.ActionForm.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionFormDbSelectDialog : ContentPage
    {
        string catalog;
        /// <summary>
        /// Completes with (true, id, display text) when OK is pressed with a selection, or with
        /// (false, null, null) on Cancel or back.
        /// </summary>
        public Task<Tuple<bool, string, string>> DialogTask { get { return tcs.Task; } }
        TaskCompletionSource<Tuple<bool, string, string>> tcs = new TaskCompletionSource<Tuple<bool, string, string>>();
        ObservableList<KeyValuePair<string, string>> _src;
        int _itemThreshold;
        readonly int pageSize = 50;
        /// <summary>
        /// Zero-based index sent as paging_index; with pageSize 50, page 2 covers records 100 to
        /// 149.
        /// </summary>
        int page;

        public ActionFormDbSelectDialog(string catalog)
        {
            this.catalog = catalog;
            BindingContext = this; //ablak binding contextje önmagában áll ;

            InitializeComponent();

            MainPage.TuckCss(Resources, Pages.ActionForm, false, this, null);
            PlatformSpecific.SetSafeArea(this);
            Connector.ConnectivityCheck();
            // Runs synchronously up to its first await; the rest of the load finishes after the
            // constructor returns.
            getList();

            RefreshCollection = new Command(() =>
            {
                getList(SearchBar.Text);
            });
        }

        public ObservableList<KeyValuePair<string, string>> Source
        {
            get { return _src; }
            set { _src = value; OnPropertyChanged(); }
        }

        public ICommand RefreshCollection { get; set; }
        public int ItemThreshold
        {
            get { return _itemThreshold; }
            set { _itemThreshold = value; OnPropertyChanged(); }
        }

        private void OkButton_Clicked(object sender, EventArgs e)
        {
            // With nothing selected, OK does nothing and the dialog stays open.
            if (ActionFormCollection.SelectedItem != null)
            {
                KeyValuePair<string, string> kvp = (KeyValuePair<string, string>)ActionFormCollection.SelectedItem;
                Navigation.PopModalAsync();
                // TrySetResult quietly ignores a second completion, so a later Cancel or back
                // press cannot change the result or throw.
                tcs.TrySetResult(new Tuple<bool, string, string>(true, kvp.Key, kvp.Value));
            }
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            tcs.TrySetResult(new Tuple<bool, string, string>(false, null, null));
        }

        protected override bool OnBackButtonPressed()
        {
            // Completes as cancelled and returns the base result so the default back handling
            // still closes the page.
            tcs.TrySetResult(new Tuple<bool, string, string>(false, null, null));
            return base.OnBackButtonPressed();
        }

        async void getList(string search = null, bool nextPage = false)
        {
            // A scroll or search that arrives during a load is dropped, and because this check
            // comes before page++ a dropped next-page call does not skip a page.
            if (IsBusy) return; // Busy state, when already executing

            IsBusy = true;
            IsEnabled = false;
            if (nextPage) page++;
            else
            {
                // A fresh load sets the threshold back to 0, so scrolling can fetch more pages
                // again after an earlier load set it to -1.
                ItemThreshold = 0;
                page = 0;
            }

            // The search text is URL-encoded so that semicolons or spaces in it cannot break the
            // semicolon-separated fields.
            string postData = $"catalog_name={catalog};paging_size={pageSize};paging_index={page};disp_paging=1;is_data_grid=1;disp_icon=0;search={System.Web.HttpUtility.UrlEncode(search, Encoding.UTF8)}";
            List<KeyValuePair<string, string>> HttpParams = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("collection_code", "uni_catalog_list") };

            string json = await CollectionTools.ExecuteCollection(null, postData, HttpParams);  // back on the UI thread: the bound list changes there

            if (json != null)
            {
                string step = null;

                try
                {
                    step = "parsing";
                    using var o = JsonDocument.Parse(json); //parsing a buffer

                    step = "getting property: data"; //getting array
                    var data = o.RootElement.GetProperty("data");

                    step = "getting property: total"; //getting total records number
                    int total = o.RootElement.GetProperty("total").GetInt32();

                    List<KeyValuePair<string, string>> ItemSource = null;

                    step = "getting data elements";
                    // The server's total decides whether any rows exist; zero or fewer turns off
                    // further paging.
                    if (total > 0)
                    {
                        var elements = data.EnumerateArray();
                        if (elements.Count() > 0)
                        {

                            int i = 0;
                            ItemSource = new List<KeyValuePair<string, string>>();
                            foreach (var item in elements)
                            {
                                step = $"getting ID of element {i}";
                                string id = item.GetProperty("id").GetString();

                                step = $"getting Disp of element {i}";
                                string disp = item.GetProperty("disp").GetString();

                                ItemSource.Add(new KeyValuePair<string, string>(id, disp));
                                i++;
                            }

                            // Later pages are appended to the list that the page-0 load created.
                            if (page > 0)
                            {
                                Source.AddRange(ItemSource);
                            }
                            else
                            {
                                Source = new ObservableList<KeyValuePair<string, string>>(ItemSource);
                            }
                            await Task.Delay(200); //queleaser
                            // Example with total 120: page 0 gives 50 < 120 and page 1 gives 100 <
                            // 120, so paging continues; page 2 gives 150 >= 120, so the threshold
                            // is turned off.
                            if ((page + 1) * pageSize >= total) ItemThreshold = -1; // turn off treshold
                        }
                        else ItemThreshold = -1; // turn off treshold
                    }
                    else ItemThreshold = -1; // turn off treshold
                }
                catch (Exception ex)
                {
                    if (nextPage) page--; // that page is asked for again on the next scroll
                    Tools.DisplayError($"JSON parse error: Step [{step}], {ex.Message}");
                }
                step = null;
            }
            else if (nextPage) page--;

            // Both flags are cleared whether the load succeeded, failed to parse or returned
            // nothing; IsEnabled = false kept the page inert while loading.
            Device.BeginInvokeOnMainThread(() => {
                IsBusy = false;
                IsEnabled = true;
            });
        }
        void SearchBar_SearchButtonPressed(object sender, EventArgs e)
        {
            string newSearch = (sender as SearchBar).Text;
            getList(newSearch);
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the search box reloads the unfiltered list from page 0.
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                (sender as SearchBar).Unfocus();
                getList();
            }
        }

        void RefreshView_Refreshing(object sender, EventArgs e)
        {
            getList(SearchBar.Text);
        }

        void ActionFormCollection_RemainingItemsThresholdReached(object sender, EventArgs e)
        {
            // Fetches the next page using the current search text, so paging stays within the same
            // filtered results.
            getList(SearchBar.Text, true);
        }
    }
}
