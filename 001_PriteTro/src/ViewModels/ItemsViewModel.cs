/*
 * Holds the children of a current parent item as an observable list and decides whether they are
 * laid out as tiles or a single column. The constructor hooks an optional layout callback, sets
 * the parent with a forced layout update, then runs LoadItemsCommand at once. That command reloads
 * Items from Storage by parent ID and raises DataUpdatedEvent afterwards, even on error. SetParent
 * also broadcasts "TopLevelReached" through MessagingCenter when moving between having and not
 * having a parent.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Xamarin.Forms;

using PriteTro.Models;
using PriteTro.Data;
using PriteTro.Services;
using System.Linq;

namespace PriteTro.ViewModels
{
    public class ItemsViewModel : BaseViewModel
    {
        bool isTileView;
        int layoutSpan;
        ObservableCollection<Item> _filteredItems;

        public ObservableCollection<Item> Items // filtered selection of displayed elements from Storage.Items
        {
            get => _filteredItems;
            set => SetProperty(ref _filteredItems, value);
        }

        public bool IsTileView
        {
            get => isTileView;
            private set => SetProperty(ref isTileView, value);
        }

        public int LayoutSpan => layoutSpan;

        public Command LoadItemsCommand { set; get; }

        public Item CurrentParentItem { private set; get; } = null;
        #region Events
        public delegate void LayoutChanged(bool isTile, int layoutSpan);
        public event LayoutChanged LayoutChangedEvent;

        public delegate void DataUpdated();
        public event DataUpdated DataUpdatedEvent;
        #endregion

        public ItemsViewModel(Item Parent = null, LayoutChanged layoutChangedEvt = null)
        {
            if (layoutChangedEvt != null)
                LayoutChangedEvent += layoutChangedEvt;
            SetParent(Parent, true);
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            LoadItemsCommand.Execute(null);
        }

        public void SetParent(Item item, bool force = false)
        {
            var hasParent = item != null;
            // Sends only on a transition from null to non-null or back; switching from one parent
            // to another sends nothing. The payload is true when a parent now exists.
            if (((CurrentParentItem == null) & hasParent) || (!hasParent && (CurrentParentItem != null)))
                Xamarin.Forms.MessagingCenter.Send<ItemsViewModel, Boolean>(this, "TopLevelReached", hasParent);
            CurrentParentItem = item;
            UpdateApparel(force);
        }

        /// <summary>
        /// Replaces the whole collection rather than editing it; a null parent ID asks Storage for
        /// the top-level items. The pattern check is true once the assignment completes.
        /// </summary>
        public async Task<bool> RebuildDataSet() => (Items = new ObservableCollection<Item>(await Storage.GetItemsByParentAsync(CurrentParentItem?.ID))) is { };

        async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;
            try
            {
                await RebuildDataSet();
            }
            catch (Exception e)
            {
                Tools.DisplayError(e.Message);
            }
            finally
            {
                // Raised in finally so listeners refresh after a success and after a displayed
                // error alike.
                DataUpdatedEvent?.Invoke();
                IsBusy = false;
            }
        }

        int getTileColumns() => 3;

        public void UpdateApparel(bool bForce = false)
        {
            // The top level (no parent) is always tiles; otherwise the parent's TileView flag
            // decides. The span is 3 columns for tiles and 1 for a list.
            bool bIsTileView = (CurrentParentItem == null) || ((CurrentParentItem.Flags & ItemFlags.TileView) == ItemFlags.TileView);
            // Without force, the event fires only when the tile mode actually changes.
            if (bForce || (IsTileView != bIsTileView))
            {
                IsTileView = bIsTileView;
                int clayoutSpan = layoutSpan = bIsTileView ? getTileColumns() : 1;
                LayoutChangedEvent?.Invoke(bIsTileView, clayoutSpan);
            }
        }
    }
}
