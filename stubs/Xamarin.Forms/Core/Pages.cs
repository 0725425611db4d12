// Stand-in for Xamarin.Forms: Page, TemplatedPage, ContentPage, NavigationPage, FlyoutPage, MultiPage<T>, CarouselPage, TabbedPage.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public class Page : VisualElement, IElementConfiguration<Page>
    {

        public static readonly BindableProperty BackgroundImageSourceProperty = BindableProperty.Create(nameof(BackgroundImageSource), typeof(ImageSource), typeof(Page), null);
        /// <summary>
        /// Setting IsBusy only stores the value in this stub; Xamarin.Forms also sends a busy
        /// signal while the page is shown, so the platform can show an activity indicator.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness),
            propertyChanged: (b, o, n) => ((Page)b).ForceLayout());
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);

        readonly ObservableCollection<ToolbarItem> toolbarItems = new ObservableCollection<ToolbarItem>();
        readonly Lazy<PlatformConfigurationRegistry<Page>> platformConfigurationRegistry;
        bool hasAppeared;

        public Page()
        {
            toolbarItems.CollectionChanged += (s, e) =>
            {
                if (e.OldItems != null) foreach (ToolbarItem t in e.OldItems) if (t.Parent == this) t.Parent = null;
                if (e.NewItems != null) foreach (ToolbarItem t in e.NewItems) t.Parent = this;
            };
            platformConfigurationRegistry = new Lazy<PlatformConfigurationRegistry<Page>>(() => new PlatformConfigurationRegistry<Page>(this));
        }

        public ImageSource BackgroundImageSource { get => (ImageSource)GetValue(BackgroundImageSourceProperty); set => SetValue(BackgroundImageSourceProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public IList<ToolbarItem> ToolbarItems => toolbarItems;

        // Stand-in helper: true between SendAppearing and SendDisappearing.
        public bool HasAppeared => hasAppeared;

        public event EventHandler LayoutChanged;
        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal override IEnumerable<Element> OtherChildren
        {
            get
            {
                foreach (var t in toolbarItems) yield return t;
                if (NavigationPage.GetTitleView(this) is View tv) yield return tv;
            }
        }

        // Pages shown inside this one (navigation: current page; flyout: flyout and detail; tabs: current page).
        internal virtual IEnumerable<Page> VisiblePages => Enumerable.Empty<Page>();

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => platformConfigurationRegistry.Value.On<T>();

        // ---- dialogs (the host answers them through DialogRequest.Pending) ----
        public Task DisplayAlert(string title, string message, string cancel)
            => DialogRequest.Show(this, title, message, new[] { cancel });

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await DialogRequest.Show(this, title, message, new[] { accept, cancel }.Where(b => b != null).ToArray());
            return answer != null && answer == accept;
        }

        // ---- lifecycle ----
        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        /// <summary>
        /// In this stub, neither SendAppearing nor SendDisappearing notifies the Application, so
        /// its PageAppearing and PageDisappearing events are not raised as they are in
        /// Xamarin.Forms.
        /// </summary>
        public void SendAppearing()
        {
            if (hasAppeared) return;
            hasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            foreach (var p in VisiblePages.ToList()) p?.SendAppearing();
        }

        public void SendDisappearing()
        {
            if (!hasAppeared) return;
            hasAppeared = false;
            foreach (var p in VisiblePages.ToList()) p?.SendDisappearing();
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        protected virtual bool OnBackButtonPressed()
        {
            if (RealParent is Application app && app.MainPage != this && app.ModalStackInternal.Contains(this))
            {
                _ = app.PopModal(this, true);
                return true;
            }
            return false;
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        // ---- layout (no renderer: children fill the page minus its padding) ----
        public void ForceLayout() => SizeAllocatedInternal(Width, Height);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            SizeAllocatedInternal(width, height);
        }

        void SizeAllocatedInternal(double width, double height)
        {
            if (width < 0 || height < 0) return;
            var p = Padding;
            LayoutChildren(p.Left, p.Top, Math.Max(0, width - p.HorizontalThickness), Math.Max(0, height - p.VerticalThickness));
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var c in LogicalChildren.OfType<VisualElement>()) LayoutChild(c, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// This stub only takes the margin off and stretches the child over the rest of the region;
        /// Xamarin.Forms also applies the view's HorizontalOptions and VerticalOptions, so a child
        /// that is not set to Fill is measured and aligned there. For example, a 100x100 region
        /// with a margin of 10 on every side gives the child 80x80 at (10, 10), whatever its
        /// options.
        /// </summary>
        internal static void LayoutChild(VisualElement child, Rectangle region)
        {
            if (child is View v)
            {
                var m = v.Margin;
                region = new Rectangle(region.X + m.Left, region.Y + m.Top, Math.Max(0, region.Width - m.HorizontalThickness), Math.Max(0, region.Height - m.VerticalThickness));
            }
            child.Layout(region);
        }

        protected void UpdateChildrenLayout() => ForceLayout();

        internal void LayoutLike(Element other)
        {
            if (other is VisualElement ve && ve.Width >= 0 && ve.Height >= 0) Layout(new Rectangle(0, 0, ve.Width, ve.Height));
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is VisualElement ve && Width >= 0 && Height >= 0 && !(child is Page))
            {
                var p = Padding;
                LayoutChild(ve, new Rectangle(p.Left, p.Top, Math.Max(0, Width - p.HorizontalThickness), Math.Max(0, Height - p.VerticalThickness)));
            }
            else if (child is Page page) page.LayoutLike(this);
        }
    }

    public class TemplatedPage : Page
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedPage), null,
            propertyChanged: (b, o, n) => ((TemplatedPage)b).UpdateChildren());

        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }

        Element templateRoot;
        ControlTemplate lastTemplate;

        internal virtual View DirectContent => null;

        internal void UpdateChildren()
        {
            var template = ControlTemplate;
            Element wanted;
            if (template != null)
            {
                if (templateRoot == null || lastTemplate != template) templateRoot = TemplateUtilities.Instantiate(template, this);
                lastTemplate = template;
                wanted = templateRoot;
            }
            else
            {
                templateRoot = null; lastTemplate = null;
                wanted = DirectContent;
            }
            if (LogicalChildren.Count == 1 && LogicalChildren[0] == wanted) return;
            ClearLogicalChildren();
            if (wanted != null)
            {
                if (wanted.Parent is ContentPresenter cp) cp.Content = null;
                AddLogicalChild(wanted);
            }
            if (template != null) OnApplyTemplate();
        }

        protected virtual void OnApplyTemplate() { }

    }

    [ContentProperty("Content")]
    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).UpdateChildren());

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override View DirectContent => Content;
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page) { Page = page ?? throw new ArgumentNullException(nameof(page)); }
        public Page Page { get; }
    }

    public interface IPageContainer<out T> where T : Page
    {
        T CurrentPage { get; }
    }

    public class NavigationPage : Page, IPageContainer<Page>
    {
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(Page), null);
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(Page), true);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null,
            propertyChanged: (b, o, n) =>
            {
                if (o is View ov && ov.Parent == b) ov.Parent = null;
                if (n is View nv && b is Element e) { nv.Parent = e; SetInheritedBindingContext(nv, e.BindingContext); }
            });
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);
        static readonly BindablePropertyKey CurrentPagePropertyKey = BindableProperty.CreateReadOnly(nameof(CurrentPage), typeof(Page), typeof(NavigationPage), null);
        public static readonly BindableProperty CurrentPageProperty = CurrentPagePropertyKey.BindableProperty;
        static readonly BindablePropertyKey RootPagePropertyKey = BindableProperty.CreateReadOnly(nameof(RootPage), typeof(Page), typeof(NavigationPage), null);
        public static readonly BindableProperty RootPageProperty = RootPagePropertyKey.BindableProperty;

        readonly List<Page> stack = new List<Page>();

        public NavigationPage() { }
        public NavigationPage(Page root) { PushPage(root); }

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
        public Page CurrentPage => (Page)GetValue(CurrentPageProperty);
        public Page RootPage => (Page)GetValue(RootPageProperty);

        internal IReadOnlyList<Page> Stack => stack;
        internal override IEnumerable<Page> VisiblePages { get { if (CurrentPage != null) yield return CurrentPage; } }

        public event EventHandler<NavigationEventArgs> Pushed;
        public event EventHandler<NavigationEventArgs> Popped;
        public event EventHandler<NavigationEventArgs> PoppedToRoot;

        public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);

        void UpdateCurrent()
        {
            SetValue(CurrentPagePropertyKey, stack.LastOrDefault());
            SetValue(RootPagePropertyKey, stack.FirstOrDefault());
        }

        void PushPage(Page page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (stack.Contains(page)) throw new InvalidOperationException("Page must not already be in the navigation stack.");
            var previous = CurrentPage;
            stack.Add(page);
            AddLogicalChild(page);
            UpdateCurrent();
            if (HasAppeared)
            {
                previous?.SendDisappearing();
                page.SendAppearing();
            }
        }

        public Task PushAsync(Page page) => PushAsync(page, true);
        /// <summary>
        /// The animated argument is ignored and the returned task is already complete, because the
        /// push, the appearing calls and the Pushed event all run synchronously here; Xamarin.Forms
        /// can animate the transition and finishes the task only when navigation is done.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            PushPage(page);
            Pushed?.Invoke(this, new NavigationEventArgs(page));
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated)
        {
            if (stack.Count <= 1) return Task.FromResult<Page>(null);
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            UpdateCurrent();
            if (HasAppeared) page.SendDisappearing();
            RemoveLogicalChild(page);
            if (HasAppeared) CurrentPage?.SendAppearing();
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return Task.FromResult(page);
        }

        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated)
        {
            if (stack.Count <= 1) return Task.CompletedTask;
            var top = CurrentPage;
            var removed = stack.Skip(1).ToList();
            stack.RemoveRange(1, stack.Count - 1);
            UpdateCurrent();
            if (HasAppeared) top.SendDisappearing();
            foreach (var p in removed) RemoveLogicalChild(p);
            if (HasAppeared) CurrentPage?.SendAppearing();
            PoppedToRoot?.Invoke(this, new NavigationEventArgs(RootPage));
            return Task.CompletedTask;
        }

        internal void InsertPageBeforeInternal(Page page, Page before)
        {
            var i = stack.IndexOf(before);
            if (i < 0) throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            if (stack.Contains(page)) throw new ArgumentException("Cannot insert page which is already in the navigation stack");
            stack.Insert(i, page);
            InsertLogicalChild(i, page);
            UpdateCurrent();
        }

        internal void RemovePageInternal(Page page)
        {
            if (page == CurrentPage && stack.Count > 1) { PopAsync(false); return; }
            if (!stack.Contains(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
            if (stack.Count <= 1) throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
            stack.Remove(page);
            RemoveLogicalChild(page);
            UpdateCurrent();
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed()) return true;
            if (stack.Count > 1) { PopAsync(); return true; }
            return base.OnBackButtonPressed();
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var p in stack) p.Layout(new Rectangle(x, y, width, height));
        }
    }

    public class FlyoutPage : Page
    {
        public static readonly BindableProperty IsGestureEnabledProperty = BindableProperty.Create(nameof(IsGestureEnabled), typeof(bool), typeof(FlyoutPage), true);
        public static readonly BindableProperty IsPresentedProperty = BindableProperty.Create(nameof(IsPresented), typeof(bool), typeof(FlyoutPage), false,
            propertyChanged: (b, o, n) => ((FlyoutPage)b).OnIsPresentedChanged());
        public static readonly BindableProperty FlyoutLayoutBehaviorProperty = BindableProperty.Create(nameof(FlyoutLayoutBehavior), typeof(FlyoutLayoutBehavior), typeof(FlyoutPage), FlyoutLayoutBehavior.Default);

        Page flyout, detail;

        public Page Flyout
        {
            get => flyout;
            set
            {
                // This stub throws on null even on the first assignment and does not require a
                // Title; Xamarin.Forms rejects null only once a flyout is set, and throws
                // InvalidOperationException when the new page's Title is null.
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (value.RealParent != null && value.RealParent != this) throw new InvalidOperationException("Flyout must not already have a parent.");
                if (flyout == value) return;
                OnPropertyChanging();
                var old = flyout;
                if (old != null) { if (HasAppeared) old.SendDisappearing(); RemoveLogicalChild(old); }
                flyout = value;
                InsertLogicalChild(0, value);
                if (HasAppeared) value.SendAppearing();
                OnPropertyChanged();
            }
        }

        public Page Detail
        {
            get => detail;
            set
            {
                if (detail != null && value == null) throw new ArgumentNullException(nameof(value), "Detail cannot be set to null once a value is set.");
                if (detail == value) return;
                if (value.RealParent != null && value.RealParent != this) throw new InvalidOperationException("Detail must not already have a parent.");
                OnPropertyChanging();
                var old = detail;
                if (old != null) { if (HasAppeared) old.SendDisappearing(); RemoveLogicalChild(old); }
                detail = value;
                AddLogicalChild(value);
                if (HasAppeared) value.SendAppearing();
                OnPropertyChanged();
            }
        }

        public bool IsGestureEnabled { get => (bool)GetValue(IsGestureEnabledProperty); set => SetValue(IsGestureEnabledProperty, value); }
        public bool IsPresented { get => (bool)GetValue(IsPresentedProperty); set => SetValue(IsPresentedProperty, value); }
        public FlyoutLayoutBehavior FlyoutLayoutBehavior { get => (FlyoutLayoutBehavior)GetValue(FlyoutLayoutBehaviorProperty); set => SetValue(FlyoutLayoutBehaviorProperty, value); }

        public event EventHandler IsPresentedChanged;
        public event EventHandler<BackButtonPressedEventArgs> BackButtonPressed;

        internal override IEnumerable<Page> VisiblePages
        {
            get { if (flyout != null) yield return flyout; if (detail != null) yield return detail; }
        }

        void OnIsPresentedChanged() => IsPresentedChanged?.Invoke(this, EventArgs.Empty);

        protected override bool OnBackButtonPressed()
        {
            if (IsPresented) { IsPresented = false; return true; }
            var args = new BackButtonPressedEventArgs();
            BackButtonPressed?.Invoke(this, args);
            if (args.Handled) return true;
            if (detail != null && detail.SendBackButtonPressed()) return true;
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Here both pages get the whole area; Xamarin.Forms places the flyout and the detail in
        /// separate bounds that the platform renderer reports.
        /// </summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            flyout?.Layout(new Rectangle(x, y, width, height));
            detail?.Layout(new Rectangle(x, y, width, height));
        }
    }

    public class BackButtonPressedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public abstract class MultiPage<T> : Page, IPageContainer<T> where T : Page
    {
        /// <summary>
        /// In this stub SelectedItem is only a stored value: setting it does not change
        /// CurrentPage, unlike Xamarin.Forms, where a new selected item makes the matching page
        /// current.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(MultiPage<>), null, BindingMode.TwoWay);

        readonly ObservableCollection<T> children = new ObservableCollection<T>();
        T current;

        protected MultiPage()
        {
            children.CollectionChanged += OnChildrenChanged;
        }

        public IList<T> Children => children;
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public T CurrentPage
        {
            get => current;
            set
            {
                if (current == value) return;
                var old = current;
                OnPropertyChanging();
                current = value;
                OnPropertyChanged();
                if (HasAppeared) { old?.SendDisappearing(); value?.SendAppearing(); }
                OnCurrentPageChanged();
            }
        }

        internal override IEnumerable<Page> VisiblePages { get { if (current != null) yield return current; } }

        public event EventHandler CurrentPageChanged;
        public event NotifyCollectionChangedEventHandler PagesChanged;

        protected virtual void OnCurrentPageChanged() => CurrentPageChanged?.Invoke(this, EventArgs.Empty);

        void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ClearLogicalChildren();
                CurrentPage = null;
            }
            if (e.OldItems != null) foreach (T p in e.OldItems) RemoveLogicalChild(p);
            if (e.NewItems != null)
            {
                int i = e.NewStartingIndex;
                foreach (T p in e.NewItems) InsertLogicalChild(i < 0 ? LogicalChildren.Count : i++, p);
            }
            if (current != null && !children.Contains(current)) CurrentPage = children.FirstOrDefault();
            else if (current == null && children.Count > 0) CurrentPage = children[0];
            PagesChanged?.Invoke(this, e);
        }

        protected override bool OnBackButtonPressed()
        {
            if (current != null && current.SendBackButtonPressed()) return true;
            return base.OnBackButtonPressed();
        }
    }

    public class CarouselPage : MultiPage<ContentPage> { }

    public class TabbedPage : MultiPage<Page>
    {
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(TabbedPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(TabbedPage), Color.Default);

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
    }
}
