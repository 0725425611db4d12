/*
 * Builds and shows the flyout menu as a list of HomeMenuItem entries, made of fixed items plus
 * items read from Storage, and reorders them using an "order_menu" object in the app settings
 * JSON. The static AddMenus works on the flyout held by App.MainPageInstance: it swaps in new
 * volatile entries, re-sorts, saves them and raises a change notice for MenuItems. List taps are
 * passed to the main page's NavigateFromMenuBlind, and the tap handler is attached only while this
 * page is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Resources;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Read from App.MainPageInstance on every access rather than stored.
        /// </summary>
        MainPage RootPage { get => App.MainPageInstance; }
        public ObservableCollection<HomeMenuItem> MenuItems { get; set; }

        /// <summary>
        /// Unless SwearClean is true, entries already flagged Volatile are removed first, so each
        /// call replaces the previous call's additions instead of adding to them.
        /// </summary>
        public static void AddMenus(IEnumerable<HomeMenuItem> MenuEntries, bool SwearClean = false)
        {
            var menu = App.MainPageInstance?.Flyout as MenuPage;
            if(!SwearClean)
                menu.MenuItems = new ObservableCollection<HomeMenuItem>(menu?.MenuItems.Where(mi => mi.Volatile == false));
            foreach (var item in MenuEntries)
            {
                // This flag is what lets the next call filter these entries out.
                item.Volatile = true;
                menu?.MenuItems.Add(item);
            }
            if (menu != null)
                menu.MenuItems = new ObservableCollection<HomeMenuItem>(SortMenu(menu?.MenuItems.ToList()));
            // Only the passed entries are saved, not the whole menu, and this runs even when no
            // flyout menu was found.
            Storage.SaveHomeMenus(MenuEntries);
            // MenuItems is replaced with new collections rather than edited in place, so a change
            // notice is raised for anything bound to the property.
            menu?.OnPropertyChanged("MenuItems");
        }
        /// <summary>
        /// Reorders items by the "order_menu" object, whose keys are positions. For example,
        /// {"0":"about","1":"default"} applied to default, settings, about gives about, default,
        /// settings. Items not named keep their old relative order after the named ones. An empty
        /// setting, a missing key or a non-object value returns the input list unchanged.
        /// </summary>
        static List<HomeMenuItem> SortMenu(List<HomeMenuItem> menuListOld)
        {
            // A default JsonElement has kind Undefined, so a missing "order_menu" fails the Object
            // check below and falls through to the unchanged list.
            System.Text.Json.JsonElement settings_order = new System.Text.Json.JsonElement();
            string sJson = Storage.Setting(SettingType.settings_app);
            if (!string.IsNullOrEmpty(sJson))
            {
                var jDoc = System.Text.Json.JsonDocument.Parse(sJson);
                if (jDoc.RootElement.TryGetProperty("order_menu", out System.Text.Json.JsonElement oeSetting))
                    settings_order = oeSetting;
                if (settings_order.ValueKind != System.Text.Json.JsonValueKind.Null)
                {
                    if (settings_order.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        List<HomeMenuItem> menuList = new List<HomeMenuItem>();
                        // Only keys "0" to "99" are read, and gaps are skipped.
                        for (int i = 0; i < 100; i++)
                        {
                            if (settings_order.TryGetProperty(i.ToString(), out System.Text.Json.JsonElement joEntry))
                            {
                                if (joEntry.ValueKind != System.Text.Json.JsonValueKind.Null)
                                {
                                    // An item whose Id is "?" is matched by ItemId instead.
                                    // GetString needs each non-null entry to be a JSON string,
                                    // otherwise it throws InvalidOperationException.
                                    var me = menuListOld.FirstOrDefault(e =>
                                        e.Id != "?" ? e.Id == joEntry.GetString()
                                        : (e.ItemId != null && e.ItemId == joEntry.GetString()));
                                    if (me != null)
                                        menuList.Add(me);
                                }
                            }

                        }
                        // Collects the items that no ordered position claimed.
                        var tempList = new List<HomeMenuItem>();
                        menuListOld.ToList().ForEach(e =>
                        {
                            // Ids are compared when neither is "?"; otherwise ItemIds are
                            // compared, but only when both are non-null.
                            if (menuList.FirstOrDefault(_e =>
                                e.Id != "?" && _e.Id != "?" ? _e.Id == e.Id
                                : (e.ItemId != null && _e.ItemId != null && e.ItemId == _e.ItemId)) == null)
                                tempList.Add(e);
                                
                        });
                        if (tempList.Count > 0)
                            tempList.ForEach(e => { menuList.Add(e); });
                        return menuList;
                    }
                }
            }
            return menuListOld;
        }

        /// <summary>
        /// Built-in entries come first, then saved ones, and the whole list then goes through the
        /// same ordering as AddMenus.
        /// </summary>
        public MenuPage()
        {
            var lHomeMenu = new List<HomeMenuItem>() {
                new HomeMenuItem { Id = "default", Title = Language.Home, IconRef = "@home" },
                new HomeMenuItem { Id = "settings", Title = Language.Menu_Settings,IconRef="@exit" }
            };
            if (RuntimeInfo.DebugMode)
                lHomeMenu.Add(new HomeMenuItem { Id = "_webserver_", Title = "Start Webserver" });
            if (RuntimeInfo.FavoritesOn)
                lHomeMenu.Add(new HomeMenuItem { Id = "favorites", Title = Language.Menu_Favorites, IconRef = "@star_empty" });
            lHomeMenu.Add(new HomeMenuItem { Id = "about", Title = Language.Menu_About, IconRef = "@about" });
            lHomeMenu.Add(new HomeMenuItem { Id = "onboarding", Title = Language.onboarding, IconRef = "@book" });
            lHomeMenu.Add(new HomeMenuItem { Id = "review", Title = Language.Review, IconRef = "@star" });

            //add saved menu pages to the homemenu
            var homeMenus = Storage.GetHomeMenus().GetAwaiter().GetResult();
            //if we hav saved HomeMenuItems, we add them
            foreach (var item in homeMenus)
            {
                lHomeMenu.Add(item);
            }

            MenuItems = new ObservableCollection<HomeMenuItem>(lHomeMenu);
            MenuItems = new ObservableCollection<HomeMenuItem>(SortMenu(MenuItems.ToList()));

            InitializeComponent();
            On<iOS>().Element.IconImageSource = ImageSource.FromFile("hamburger_small.png");
            // With selection off, rows do not stay highlighted, while taps still raise ItemTapped.
            ListViewMenu.SelectionMode = ListViewSelectionMode.None;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Pairs with the removal in OnDisappearing, so the handler is attached once while the
            // page is visible.
            ListViewMenu.ItemTapped += MenuTapped;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ListViewMenu.ItemTapped -= MenuTapped;
        }
        async void MenuTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            var item = (HomeMenuItem)e.Item;
            var id = item.Id;
            // Detached until navigation finishes, so a second tap cannot start another navigation,
            // then reattached below.
            ListViewMenu.ItemTapped -= MenuTapped;
            if (App.MainPageInstance.IsPresented)
                App.MainPageInstance.IsPresented = false;
            App.MainPageInstance.BBSelected = null;
            await RootPage.NavigateFromMenuBlind(id, item.ItemId);
            ListViewMenu.ItemTapped += MenuTapped;
        }
        async void RefreshButton_Clicked(System.Object sender, System.EventArgs e)
        {
            RootPage.IsPresented = false;
            // The push is started without being awaited, so the handler returns at once.
            this.Navigation.PushModalAsync(new LoadDataPage(), false).ConfigureAwait(false);
        }
    }
}
