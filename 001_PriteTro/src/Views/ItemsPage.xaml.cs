/*
 * Shows one level of an item hierarchy and lets the user drill down in place or open leaf items. A
 * tap goes to ItemTapped: leaf items go to the main page's navigation, while others fade the list
 * out, subscribe once to the view model's DataUpdatedEvent, then SetItem changes the parent and
 * reloads. When data arrives, DataUpdatedEvent scales the list back in and unsubscribes. Toolbar
 * slot 0 holds a placeholder or an up-arrow, swapped through TopLevelReached messages while the
 * page is visible.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using PriteTro.ViewModels;
using PriteTro.Models;
using PriteTro.Data;
using Xamarin.Essentials;

namespace PriteTro.Views
{
    public partial class ItemsPage : ContentPage
    {
        /// <summary>
        /// Tile size is page width divided by the current span, minus 20; for example, width 400
        /// with span 2 gives 180.
        /// </summary>
        public int TileHeight { get => (int)(Application.Current.MainPage.Width / layoutSpan - 20); }
        public int WidthStack { get => (int)(Application.Current.MainPage.Width * 0.29); }
        private ItemsViewModel viewModel;
        private int layoutSpan = 2;
        bool appeared = false;
        public ItemsPage(Item ParentItem = null)
        {
            MainPage.ContentPageInstructions(this);
            InitializeComponent();
            MainPage.TuckCss(Resources, Pages.Items, false, this);
            PlatformSpecific.SetSafeArea(this);
            Title = ParentItem?.Description;
            // The view model gets layoutUpdatedEvent so it can switch tile/list styling and the
            // column count.
            BindingContext = viewModel = new ItemsViewModel(ParentItem, layoutUpdatedEvent);
            // UpdateToolbar always reads and replaces index 0, so a placeholder must be there from
            // the start.
            ToolbarItems.Add(PlatformSpecific.DummyToolbarItem());
        }
        void layoutUpdatedEvent(bool isTile, int layoutSpan)
        {            
            ItemsCollectionView.StyleClass = new[] { isTile ? "TileView" : "ListView", "PrimaryColor" };
            // Style classes change on every call, but the items layout is rebuilt only when the
            // span differs.
            if (layoutSpan != this.layoutSpan)
            {
                this.layoutSpan = layoutSpan;
                ItemsCollectionView.SetValue(StructuredItemsView.ItemsLayoutProperty, (Device.RuntimePlatform == Device.UWP | isTile) ? new GridItemsLayout(layoutSpan, ItemsLayoutOrientation.Vertical) : null);
                ItemsCollectionView.SetValue(StructuredItemsView.ItemsLayoutProperty, new GridItemsLayout(layoutSpan, ItemsLayoutOrientation.Vertical) { VerticalItemSpacing = 0, HorizontalItemSpacing = 0 });
            }
        }
        async void OnItemSelected(object sender, EventArgs args)
        {
            var item = (Item)((BindableObject)sender).BindingContext;
            await ItemTapped(item);
        }
        void DataUpdatedEvent()
        {
            // The list starts enlarged after Animate faded it to zero, then is made visible and
            // shrinks to normal over 100 ms.
            ItemsCollectionView.Scale = 1.1;
            ItemsCollectionView.Opacity = 1;
            ItemsCollectionView.ScaleTo(1, 100);
            // Unsubscribing makes this entrance effect run once per tap.
            viewModel.DataUpdatedEvent -= DataUpdatedEvent;
        }
        async Task Animate()
        {
            // Subscribes before fading so the next reload's completion triggers the entrance
            // effect.
            viewModel.DataUpdatedEvent += DataUpdatedEvent;
            await ItemsCollectionView.FadeTo(0, 50);
        }
        public void SetItem(Item item, bool force = false)
        {
            // Nothing happens when the target equals the current parent, including when both are
            // null (top level).
            if (item?.ID != viewModel.CurrentParentItem?.ID)
            {
                Title = item?.Description;
                viewModel.SetParent(item, false);
                // Before the page appears there is no TopLevelReached subscription, so a forced
                // call sets the toolbar directly.
                if (force && !appeared)
                {
                    UpdateToolbar(item != null);
                }
                viewModel.LoadItemsCommand.Execute(null);
            }
        }
        async Task ItemTapped(Item item)
        {
            // A null item takes the else branch, loading the top level.
            if (item != null && item.IsLeaf)
            {
                await App.MainPageInstance.NavigateToItem(item);
            }
            else
            {
                await Animate();
                SetItem(item);
            }
        }
        void UpdateToolbar(bool hasParent)
        {
            var isDummy = (ToolbarItems[0].StyleId == "DummyToolbarItem");
            if (hasParent)
            {
                if (isDummy)
                {
                    // The placeholder is replaced only when present, so an existing up-arrow is
                    // kept.
                    ToolbarItems[0] = new ToolbarItem("", "arrow_up", async () =>
                    {
                        // The parent is read at tap time; a null ParentId means the top level,
                        // passed on as null.
                        var parentId = viewModel.CurrentParentItem?.ParentId;
                        Item parent = null;
                        if (parentId != null) parent = await Storage.GetItemByID(parentId);
                        await ItemTapped(parent);
                    }, ToolbarItemOrder.Primary, 0);
                }
            }
            else
            {
                if (!isDummy) ToolbarItems[0] = PlatformSpecific.DummyToolbarItem();
            }
        }
        protected override void OnAppearing()
        {
            appeared = true;
            // This subscription exists only while the page is visible; arg tells whether a parent
            // item is set.
            MessagingCenter.Subscribe<ItemsViewModel, bool>(this, "TopLevelReached", (sender, arg) =>
            {
                UpdateToolbar(arg);
                MainPage.SetTitleView(this);
            });            
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<ItemsViewModel, bool>(this, "TopLevelReached");
            base.OnDisappearing();
            appeared = false;
        }
    }
}
