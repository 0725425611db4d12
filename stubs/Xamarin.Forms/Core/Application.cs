// Stand-in for Xamarin.Forms: Application (Current, MainPage, Resources, themes, Properties, lifecycle, modal stack).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme) { RequestedTheme = appTheme; }
        public OSAppTheme RequestedTheme { get; }
    }

    public class ModalPushedEventArgs : EventArgs
    {
        public ModalPushedEventArgs(Page modal) { Modal = modal; }
        public Page Modal { get; }
    }

    public class ModalPoppedEventArgs : EventArgs
    {
        public ModalPoppedEventArgs(Page modal) { Modal = modal; }
        public Page Modal { get; }
    }

    public class Application : Element, IResourcesProvider, IElementConfiguration<Application>
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;
        OSAppTheme userAppTheme;
        IDictionary<string, object> properties;
        readonly List<Page> modalStack = new List<Page>();
        readonly Lazy<PlatformConfigurationRegistry<Application>> platformConfigurationRegistry;

        public Application()
        {
            current = this;
            platformConfigurationRegistry = new Lazy<PlatformConfigurationRegistry<Application>>(() => new PlatformConfigurationRegistry<Application>(this));
        }

        public static Application Current { get => current; set => current = value; }

        // Stand-in: the size the main page gets (a phone screen).
        public static Size ScreenSize { get; set; } = new Size(400, 800);

        public Page MainPage
        {
            get => mainPage;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (mainPage == value) return;
                OnPropertyChanging();
                var old = mainPage;
                bool shown = old != null && old.HasAppeared;
                if (old != null)
                {
                    if (shown) old.SendDisappearing();
                    RemoveLogicalChild(old);
                }
                mainPage = value;
                AddLogicalChild(value);
                value.Layout(new Rectangle(0, 0, ScreenSize.Width, ScreenSize.Height));
                if (shown) value.SendAppearing();
                OnPropertyChanged();
            }
        }

        public ResourceDictionary Resources
        {
            get
            {
                if (resources == null) { resources = new ResourceDictionary(); resources.ValuesChanged += OnResourcesChanged; }
                return resources;
            }
            set
            {
                if (resources == value) return;
                OnPropertyChanging();
                if (resources != null) resources.ValuesChanged -= OnResourcesChanged;
                resources = value;
                if (resources != null) resources.ValuesChanged += OnResourcesChanged;
                OnPropertyChanged();
                RefreshAll();
            }
        }
        bool IResourcesProvider.IsResourcesCreated => resources != null;
        void OnResourcesChanged(object sender, EventArgs e) => RefreshAll();

        void RefreshAll()
        {
            RefreshResources();
        }

        public override IReadOnlyList<Element> LogicalChildren
        {
            get
            {
                var list = new List<Element>();
                if (mainPage != null) list.Add(mainPage);
                list.AddRange(modalStack);
                return list;
            }
        }

        public OSAppTheme UserAppTheme
        {
            get => userAppTheme;
            set
            {
                if (userAppTheme == value) return;
                userAppTheme = value;
                OnPropertyChanged();
                RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
            }
        }

        // Stand-in: the theme the (simulated) OS reports.
        public static OSAppTheme PlatformTheme { get; set; } = OSAppTheme.Light;

        public OSAppTheme RequestedTheme => userAppTheme != OSAppTheme.Unspecified ? userAppTheme : PlatformTheme;

        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;
        public event EventHandler<ModalPushedEventArgs> ModalPushed;
        public event EventHandler<ModalPoppedEventArgs> ModalPopped;

        // ---- properties persisted in the app data folder ----
        static string PropertiesFile => Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "ApplicationProperties.json");

        public IDictionary<string, object> Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new Dictionary<string, object>();
                    try
                    {
                        if (File.Exists(PropertiesFile))
                            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PropertiesFile)))
                                properties[kv.Key] = FromJson(kv.Value);
                    }
                    catch (Exception) { }
                }
                return properties;
            }
        }

        /// <summary>
        /// A stored array or object comes back as its raw JSON text, and a number as int, long or
        /// double by size (3000000000 gives a long), whereas Xamarin.Forms restores each value with
        /// the type it was saved with.
        /// </summary>
        static object FromJson(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return e.TryGetInt32(out var i) ? (object)i : e.TryGetInt64(out var l) ? l : e.GetDouble();
                case JsonValueKind.Null: return null;
                default: return e.GetRawText();
            }
        }

        public IPlatformElementConfiguration<T, Application> On<T>() where T : IConfigPlatform => platformConfigurationRegistry.Value.On<T>();

        // ---- lifecycle ----
        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        public void SendStart() => OnStart();
        /// <summary>
        /// Sleeping in this stub only calls OnSleep; Xamarin.Forms also saves Properties when the
        /// app goes to sleep.
        /// </summary>
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();

        // ---- modal stack (global) ----
        internal IReadOnlyList<Page> ModalStackInternal => modalStack;

        // Stand-in helper: the page the user sees on top (top modal page, else the main page).
        public Page TopPage => modalStack.LastOrDefault() ?? mainPage;

        internal Task PushModal(Page page, bool animated)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (page.RealParent != null && !(page.RealParent is Application)) throw new InvalidOperationException("Page must not already have a parent.");
            var below = TopPage;
            bool shown = below != null && below.HasAppeared;
            modalStack.Add(page);
            page.Parent = this;
            page.Layout(new Rectangle(0, 0, ScreenSize.Width, ScreenSize.Height));
            if (shown) { below.SendDisappearing(); page.SendAppearing(); }
            ModalPushed?.Invoke(this, new ModalPushedEventArgs(page));
            return Task.CompletedTask;
        }

        internal Task<Page> PopModal(Page expected, bool animated)
        {
            if (modalStack.Count == 0) throw new InvalidOperationException("PopModalAsync failed because the ModalStack is empty.");
            var page = modalStack[modalStack.Count - 1];
            if (expected != null && expected != page) return Task.FromResult<Page>(null);
            modalStack.RemoveAt(modalStack.Count - 1);
            bool shown = page.HasAppeared;
            page.SendDisappearing();
            page.Parent = null;
            if (shown) TopPage?.SendAppearing();
            ModalPopped?.Invoke(this, new ModalPoppedEventArgs(page));
            return Task.FromResult(page);
        }
    }
}
