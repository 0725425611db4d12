/*
 * Builds and routes the app shell. The constructor stores the instance in current, applies the
 * page template, and builds the menu and the first Detail; OnAppearing then opens the default item
 * once. route maps menu ids to page factories. show either reuses the cached NavigationPage of an
 * id, popped to its root, or creates the page. Pages that leave through pops, cache drops or a
 * replaced Detail get Cleanse when they implement IMuddy. Static helpers set templates, style
 * sheets, title logos and the busy state for other pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Resources;
using PriteTro.Services;

namespace PriteTro.Views
{
    // The app shell: the menu as Flyout and a NavigationPage as Detail; routes menu ids and items to their pages.
    public class MainPage : FlyoutPage
    {
        static MainPage current; // set before the first pages are built (App.MainPageInstance is set only after the constructor)
        readonly Dictionary<string, NavigationPage> pagesCache = new Dictionary<string, NavigationPage>(); // menu id -> its navigation
        readonly Dictionary<string, Page> homebrew = new Dictionary<string, Page>(); // command -> its page
        bool started;
        /// <summary>
        /// The bottom bar item last hit; BBSelected raises PropertyChanged on every set, even for
        /// the same item.
        /// </summary>
        object bbSelected;

        /// <summary>
        /// Resource key of the page template chosen by the bottom bar mode; ApplyAppTemplate copies
        /// it into BBarTemplateX.
        /// </summary>
        public static string CurAppTemplate => RuntimeInfo.BottomBarMode ? "BBarTemplate" : "BBarTemplateBlank";

        public MainPage()
        {
            current = this;
            ApplyAppTemplate();
            // The bottom bar marks the item as selected before routing by its menu id and server
            // item id.
            BBarHit = new Command<HomeMenuItem>(async item =>
            {
                BBSelected = item;
                await NavigateFromMenuBlind(item?.Id, item?.ItemId);
            });
            renewMenu();
            var home = new ItemsPage();
            SetTitleView(home);
            // The home page is cached under "default" only when no default item is set. When one
            // is set, OnAppearing replaces this page with the default item's page.
            Detail = navigation(string.IsNullOrEmpty(Storage.Setting(SettingType.@default)) ? "default" : null, home);
        }

        // after a login the menu follows the user's settings (the favorites entry)
        static MainPage() => Connector.AuthCompleted += () => Device.BeginInvokeOnMainThread(() => current?.renewMenu());

        void renewMenu()
        {
            Flyout = new MenuPage();
            // The bottom bar source follows the menu items, so a menu change re-notifies BBSource.
            // Each renewal attaches the handler to a new MenuPage.
            Flyout.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(MenuPage.MenuItems)) OnPropertyChanged(nameof(BBSource)); };
            OnPropertyChanged(nameof(BBSource));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Only the first appearance navigates; later ones, e.g. after a modal closes, keep the
            // current page.
            if (started) return;
            started = true;
            if (!string.IsNullOrEmpty(Storage.Setting(SettingType.@default))) _ = NavigateFromMenu(); // the default item is the home page
        }

        #region bottom bar
        public IEnumerable BBSource => (Flyout as MenuPage)?.MenuItems;

        public ICommand BBarHit { get; }

        public object BBSelected
        {
            get => bbSelected;
            set { bbSelected = value; OnPropertyChanged(); }
        }

        // The page template with or without the bottom bar, as the settings say.
        public static void ApplyAppTemplate()
        {
            var res = Application.Current?.Resources;
            // Pages read BBarTemplateX, so swapping its value changes the template for pages set
            // up after this call.
            if (res != null && res.TryGetValue(CurAppTemplate, out var template)) res["BBarTemplateX"] = template;
        }
        #endregion

        #region menu routes
        public Task NavigateFromMenu(string id = null, bool push = false) => route(id, null, push);

        public Task NavigateFromMenuBlind(string id, string itemId = null) => route(id, itemId, false);

        async Task route(string id, string itemId, bool push)
        {
            IsPresented = false;
            // A "?id" menu id carries the item id, e.g. "?42" routes as "?" with item 42; a bare
            // "?" keeps the itemId argument.
            if (id != null && id.StartsWith("?"))
            {
                itemId = id.Length > 1 ? id.Substring(1) : itemId;
                id = "?";
            }
            switch (id)
            {
                case null:   // home anew: after a load, a purge or the welcome pages
                    // Clearing every cache first forces homePage to build a fresh page.
                    await DropPagesCache(true);
                    await show("default", homePage, push);
                    break;
                case "default":
                    await show("default", homePage, push);
                    if ((Detail as NavigationPage)?.RootPage is ItemsPage home) home.SetItem(await Storage.GetItemByID(Storage.Setting(SettingType.@default))); // the top level, as after a start
                    break;
                case "favorites":
                    await show(id, favoritesPage, push);
                    break;
                case "about":
                    await show(id, () => Task.FromResult<Page>(new AboutPage()), push);
                    break;
                case "debug":
                    // The debug, onboarding, update-app and settings pages are built fresh each
                    // time and are never cached.
                    await show(id, () => Task.FromResult<Page>(new DebugPage()), push, false);
                    break;
                case "onboarding":
                    await show(id, () => Task.FromResult<Page>(new WelcomePage(null, false)), push, false);
                    break;
                case "updateapp":
                    await show(id, () => Task.FromResult<Page>(new UpdateAppPage()), push, false);
                    break;
                case "update":
                    await Navigation.PushModalAsync(new LoadDataPage(), false);
                    break;
                case "review":
                    // Opens the store listing of this package; TryOpenAsync returns false instead
                    // of throwing when nothing can handle the link.
                    await Launcher.TryOpenAsync("market://details?id=" + AppInfo.PackageName);
                    break;
                case "_webserver_":
                    Tools.Toast("Web server: " + TinyWebServer.Start());
                    break;
                case "settings":
                    await show(id, () => Task.FromResult<Page>(new SettingsPage()), push, false);
                    break;
                case "?":
                    var item = await Storage.GetItemByID(itemId);
                    // Server items are cached under "?" plus the item id; an unknown id does
                    // nothing.
                    if (item != null) await show("?" + itemId, () => pageFor(item, false, false), push);
                    break;
            }
        }

        // Shows the page of a menu id as the Detail root (cached per id), or pushes it.
        async Task show(string key, Func<Task<Page>> create, bool push, bool cache = true)
        {
            // A cached navigation is reused only for routes that neither push nor skip the cache.
            // It is popped to its root first, so the menu always lands on the root page.
            if (!push && cache && pagesCache.TryGetValue(key, out var nav))
            {
                await popToRoot(nav);
                if (Detail != nav) setDetail(nav);
                return;
            }
            var page = await create();
            // A null page, e.g. a command with no reflective page, leaves the current page
            // unchanged.
            if (page == null) return;
            // A push goes onto the current Detail stack and is never cached. Otherwise a new
            // NavigationPage becomes the Detail, cached under key when cache is set.
            if (push) await DoNavigate(page, true);
            else setDetail(navigation(cache ? key : null, page));
        }

        async Task<Page> homePage()
        {
            var item = await Storage.GetItemByID(Storage.Setting(SettingType.@default));
            var page = item == null ? null : await pageFor(item, false, false);
            // Without a default item, or when its type has no page, an ItemsPage with the logo
            // title is used.
            if (page == null) SetTitleView(page = new ItemsPage());
            return page;
        }

        async Task<Page> favoritesPage()
        {
            var list = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var label = new Label { StyleClass = new[] { "Text" } };
                    label.SetBinding(Label.TextProperty, nameof(Item.Description));
                    return new ViewCell { View = label };
                })
            };
            list.ItemTapped += async (s, e) => { if (e.Item is Item item) await NavigateToItem(item); };
            var page = new ContentPage { Title = Language.Menu_Favorites, Content = list };
            ContentPageInstructions(page);
            TuckCss(page.Resources, Pages.Items, false, page);
            // The favorites list is reloaded on every appearing, as well as once when the page is
            // built.
            page.Appearing += async (s, e) => list.ItemsSource = (await Storage.GetFavorites()).ToList();
            list.ItemsSource = (await Storage.GetFavorites()).ToList();
            return page;
        }
        #endregion

        #region items
        public async Task<bool> NavigateToItem(Item item, bool popup = false, List<string> wvars = null, bool detail = false)
        {
            if (item == null) return false;
            // wvars overwrite the item's Data before its page is created.
            if (wvars != null) item.Data = wvars;
            var page = await pageFor(item, popup, detail);
            if (page == null) return false;
            if (popup)
            {
                // A popup gets a close button that pops the modal and then cleanses the page,
                // since modal pops do not go through the Detail's Popped handler.
                page.ToolbarItems.Add(new ToolbarItem("", "close_gray", async () =>
                {
                    await Navigation.PopModalAsync();
                    cleanse(page);
                }));
                await Navigation.PushModalAsync(new NavigationPage(page.NavigationSpecifics()));
            }
            else await DoNavigate(page, true);
            return true;
        }

        public async Task<bool> NavigateToItem(string itemId, bool popup = false, List<string> wvars = null, bool detail = false) =>
            await NavigateToItem(await Storage.GetItemByID(itemId), popup, wvars, detail);

        // The page for an item by its type; detail opens a collection as its card page.
        async Task<Page> pageFor(Item item, bool light, bool detail)
        {
            // detail turns a collection into its card page; every other type keeps its own page.
            switch (detail && item.Type == ItemType.Collection ? ItemType.DetailPage : item.Type)
            {
                case ItemType.None: return new ItemsPage(item);
                case ItemType.Document: return new ItemDetailPage(item, light);
                case ItemType.WebPage: return new PortholePage(item, light);
                case ItemType.Collection: return item.ForFlexCollectionPage ? new FlexCollectionPage(item) : (Page)new CollectionPage(item);
                case ItemType.DetailPage: return new CollectionCardPage(item);
                case ItemType.ActionForm: return new ActionFormPage(item);
                case ItemType.Welcome: return new WelcomePage(new List<Item> { item }, false);
                case ItemType.Command:
                    var page = await Pumps.GetReflectivePage(item.RURL);
                    // Command pages are remembered by their RURL, so LeaveHomebrewPage can pop
                    // back to them.
                    if (page != null) homebrew[item.RURL] = page;
                    return page;
            }
            return null;
        }
        #endregion

        #region navigation
        // push: onto the Detail's stack; otherwise the page becomes the Detail's root.
        public async Task DoNavigate(Page page, bool push)
        {
            IsPresented = false;
            // When the Detail is not a NavigationPage, even a push replaces the Detail root.
            if (push && Detail is NavigationPage nav) await nav.PushAsync(page.NavigationSpecifics());
            else setDetail(navigation(null, page));
        }

        // An app-built page pushed from any thread.
        public void NavigateWithHomebrewPage(Page page) => Device.BeginInvokeOnMainThread(async () => await DoNavigate(page, true));

        // Pops back to the page of the command id (or one page when it is not on the stack).
        public async Task LeaveHomebrewPage(string id)
        {
            if (!(Detail is NavigationPage nav)) return;
            var stack = nav.Navigation.NavigationStack;
            // Pops one page at a time until the command page is on top, e.g. with the stack [root,
            // cmd, a, b] it pops b, then a.
            if (homebrew.TryGetValue(id, out var home) && stack.Contains(home))
                while (nav.CurrentPage != home) await nav.PopAsync();
            else if (stack.Count > 1) await nav.PopAsync();
        }

        // all = false keeps the page now shown.
        public Task DropPagesCache(bool all = false)
        {
            foreach (var kv in pagesCache.ToList())
            {
                // When all is true, the shown navigation is also removed, but its pages are not
                // cleansed because they are still on screen.
                if (!all && kv.Value == Detail) continue;
                pagesCache.Remove(kv.Key);
                if (kv.Value != Detail) foreach (var p in kv.Value.Navigation.NavigationStack) cleanse(p);
            }
            if (all) homebrew.Clear();
            renewMenu();   // the menu follows the debug mode and the stored data
            return Task.CompletedTask;
        }

        NavigationPage navigation(string key, Page root)
        {
            var nav = new NavigationPage(root.NavigationSpecifics());
            // Every page popped from this navigation is cleansed.
            nav.Popped += (s, e) => cleanse(e.Page);
            if (key != null) pagesCache[key] = nav;
            return nav;
        }

        void setDetail(NavigationPage nav)
        {
            var old = Detail as NavigationPage;
            Detail = nav;
            // An old Detail still in the cache is kept intact so it can be shown again; an
            // uncached one has all its pages cleansed.
            if (old != null && old != nav && !pagesCache.ContainsValue(old))
                foreach (var p in old.Navigation.NavigationStack) cleanse(p);
        }

        static async Task popToRoot(NavigationPage nav)
        {
            // The pages above the root are listed before the pop, so each one can be cleansed
            // afterwards.
            var above = nav.Navigation.NavigationStack.Skip(1).ToList();
            if (above.Count == 0) return;
            await nav.PopToRootAsync(false);
            above.ForEach(cleanse);
        }

        static void cleanse(Page page) => (page as IMuddy)?.Cleanse();
        #endregion

        #region page helpers
        // Common set-up of a content page: the page template (light: without the bottom bar) and the header mode.
        public static void ContentPageInstructions(Page page, bool light = false)
        {
            // light uses the blank template without the bottom bar; pages that are not templated
            // keep their own template.
            if (page is TemplatedPage templated && Application.Current.Resources.TryGetValue(light ? "BBarTemplateBlank" : "BBarTemplateX", out var template))
                templated.ControlTemplate = template as ControlTemplate;
            // Header mode needs the shell, so it is skipped before the first MainPage exists.
            if (current != null) PlatformSpecific.HeaderMode(current, page);
        }

        /// <summary>
        /// Remembers, for each resource dictionary, the sheet text last added, without keeping the
        /// dictionary alive.
        /// </summary>
        static readonly ConditionalWeakTable<ResourceDictionary, string> tucked = new ConditionalWeakTable<ResourceDictionary, string>();

        // Adds the server style sheet of the page kind (blob "CStyle_<page>") to the resources, once per sheet text.
        public static void TuckCss(ResourceDictionary res, Pages page, bool reload, Page target = null, object extra = null)
        {
            var css = Storage.FetchCustomBlobData("CStyle_" + page);
            if (res == null || string.IsNullOrEmpty(css)) return;
            // The same text is not added twice to one dictionary; changed text adds another sheet.
            if (tucked.TryGetValue(res, out var done) && done == css) return;
            try
            {
                // A sheet that fails to parse is logged and leaves the resources unchanged.
                res.Add(StyleSheet.FromString(css));
                tucked.AddOrUpdate(res, css);
            }
            catch (Exception e)
            {
                Logger.Get?.WriteLine($"CSS for {page} failed: {e.Message}");
            }
        }

        // The logo in the header of a page without a title (the top of the items tree).
        public static async void SetTitleView(Page page)
        {
            if (!string.IsNullOrEmpty(page.Title))
            {
                NavigationPage.SetTitleView(page, null);
                return;
            }
            var logo = await Storage.GetLogo();
            // The logo is set after an await, so it appears only once loading has finished.
            NavigationPage.SetTitleView(page, new Image { Source = logo, HeightRequest = 32, Aspect = Aspect.AspectFit });
        }

        // The global busy indicator, from any thread.
        public static void DoThrobber(bool on) => Device.BeginInvokeOnMainThread(() =>
        {
            if (App.MainPageInstance != null) App.MainPageInstance.IsBusy = on;
        });
        #endregion
    }
}
