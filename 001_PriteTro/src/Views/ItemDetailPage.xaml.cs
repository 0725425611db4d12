/*
 * Shows the detail page for one item through an ItemDetailViewModel, which also serves as the
 * binding context. The constructor applies page setup, binds the view model and, when favorites
 * are on, adds a toolbar button that toggles the item's favorite flag through Storage and then
 * refreshes its icon. Tapping a file opens it with the system launcher, except for debug-mode .zip
 * files, which can be extracted and loaded from the local web server. A template selector picks
 * the tile or list layout from the container's ItemsViewModel.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using PriteTro.Models;
using PriteTro.Services;
using PriteTro.ViewModels;
using Xamarin.Forms.Xaml;
using PriteTro.Data;
using System.IO.Compression;
using System.IO;
using System.Threading.Tasks;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemDetailPage : ContentPage
    {
        ItemDetailViewModel viewModel;
        public ItemDetailPage(ItemDetailViewModel viewModel, bool light=false)
        {
			MainPage.ContentPageInstructions(this, light);
			InitializeComponent();
			PlatformSpecific.SetSafeArea(this);
			MainPage.TuckCss(Resources, Pages.ItemDetail, false, this);


			BindingContext = this.viewModel = viewModel;
			if (RuntimeInfo.FavoritesOn)
			{
				// Declared before assignment so the click lambda can reach the toolbar item it
				// belongs to.
				ToolbarItem tbItem = null;
				tbItem = new ToolbarItem("", null, async () =>
				{
					await FavoriteButton_Clicked();
					// Runs only after the toggle has been awaited, so the icon reflects the
					// updated favorite state.
					tbItem.IconImageSource = viewModel.FavoriteImageSource;
				}, ToolbarItemOrder.Primary);
				tbItem.IconImageSource = viewModel.FavoriteImageSource;
				ToolbarItems.Add(tbItem);
			};
        }

        public ItemDetailPage(Item item, bool light = false)
		: this(new ItemDetailViewModel(item), light)
		{

        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, not just the first; the null check covers a constructor
            // given a null view model.
            viewModel?.InitItem();
            base.OnAppearing();
          
        }

        private async void File_Clicked(object sender, System.EventArgs e)
        {
            // The tapped view's BindingContext must be an FSResource, or this cast throws.
            var f = (FSResource)((View)sender).BindingContext;
            var src = f.Path;
            if (RuntimeInfo.DebugMode)
            {
                if (src.EndsWith(".zip"))
                {
                    var resp = await App.MainPageInstance.DisplayAlert("Debug question",
                                        "Is it SCORM zip package?", "Yep", "Nope");
                    if (resp)
                    {
                        var td = Path.Combine(Storage.BaseFolder, Folders.WTXBlobz.ToString(),"TEST");
                        // Extraction without overwrite throws on existing files, so any earlier
                        // TEST folder is removed first.
                        if (Directory.Exists(td)) { Directory.Delete(td, true); }
                        Directory.CreateDirectory(td);
                        ZipFile.ExtractToDirectory(src, td);
                        
                        await App.MainPageInstance.DisplayAlert("zip","Zip Extracted! Start.html exist:" + (File.Exists(Path.Combine(td,@"1/start.html"))?"Yep":"Nope ("),"horosho");
                        // The page is loaded whether or not start.html was found.
                        ContentHtml.Source=new UrlWebViewSource() { Url = TinyWebServer.Host + "/1/start.html" };
                    }
                    // Any .zip in debug mode ends here, whatever the answer, so it never reaches
                    // the launcher.
                    return;
                }
            }
            await Launcher.OpenAsync(new OpenFileRequest() { File = new ReadOnlyFile(src) });
        }
        private async Task FavoriteButton_Clicked()
        {
            var item = this.viewModel.Item;
            if (item == null) return;
            App.MainPageInstance.IsBusy = true;
            var favorite = item != null && item.Flags.HasFlag(ItemFlags.Favorite);
            // ConfigureAwait(false) may resume off the UI thread, so clearing IsBusy is marshalled
            // back to the main thread.
            await Storage.SetFavorite(item,!favorite).ConfigureAwait(false);
            Device.BeginInvokeOnMainThread(() =>{ App.MainPageInstance.IsBusy = false; });
        }
    }
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class ItemsDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TileTemplate { get; set; }
        public DataTemplate ListTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Chosen again for each item; the container's BindingContext must be an
            // ItemsViewModel.
            return ((ItemsViewModel)container.BindingContext).IsTileView ? this.TileTemplate : this.ListTemplate;
        }
    }
}
