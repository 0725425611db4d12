/*
 * Prepares one item for a detail view by deriving a title, an HTML body and a favorite star image
 * from it, then loading its attached file resources. InitItem must be called after construction.
 * It sets IsBusy around the work, wraps plain text in markup, runs it through
 * Tools.FillHtmlBuilderWithPictures and raises change notifications so bindings refresh. File
 * loading runs as a separate async void call, so Files may arrive after HtmlText.
 */
using System.Collections.Generic;
using System.Text;

using Xamarin.Forms;

using PriteTro.Models;
using PriteTro.Data;
using PriteTro.Services;

namespace PriteTro.ViewModels
{
    public class ItemDetailViewModel : BaseViewModel
    {
        public string Title { get; set; }
        public IEnumerable<IResource> Files { set; get; }
        public string HtmlText { set; get; } = string.Empty;

        /// <summary>
        /// Picks the filled star when the Favorite bit is set in Item.Flags; with no item it shows
        /// the empty star.
        /// </summary>
        public ImageSource FavoriteImageSource
        {
            get
            {
                if (Item != null)
                {
                    return ImageSource.FromFile((Item.Flags & ItemFlags.Favorite) == ItemFlags.Favorite ? "star.png" : "star_empty.png");
                }
                return ImageSource.FromFile("star_empty.png");
            }
        }

        public Item Item { get; private set; }

        public ItemDetailViewModel(Item item = null)
        {
            Item = item;
        }

        public async void InitItem()
        {
            IsBusy = true;
            var item = Item;
            // Assigns the base view model's Title as well as this class's own Title property, so
            // both hold the description.
            base.Title = Title = item?.Description;
            var htmlText = new StringBuilder(item?.Text!);
            if (htmlText.Length > 0)
            {
                // Text that already contains "<html" counts as a full document and is not wrapped.
                // Otherwise the title goes first as an h2 with "<" escaped, so "a<b" becomes
                // "a&lt;b".
                if (!(htmlText.ToString().Contains("<html"))) //save text items from humans
                {

                    htmlText.Insert(0, "<h2>" + Title?.Replace("<", "&lt;") + "</h2>");
                    if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS) // CSS-шаблон для iOS. На большинство каксиков не реагирует.(часть 1)
                    {
                        htmlText.Insert(0, "<html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1\"></head><body>");
                        htmlText.Append("</body></html>"); // CSS-шаблон для iOS. На большинство каксиков не реагирует.(часть 2)
                    }
                }
                htmlText = await Tools.FillHtmlBuilderWithPictures(htmlText);
            }

            // Not awaited: getFiles is async void, so HtmlText is published without waiting for
            // Files.
            getFiles(item);
            HtmlText = htmlText.ToString();
            OnPropertyChanged(nameof(HtmlText));
            IsBusy = false;
        }

        private async void getFiles(Item item)
        {
            if (item != null)
            {
                Files = await Storage.GetResourcesByRef<FSResource>(item.ID, ResourceFlags.Corporeal);
                OnPropertyChanged(nameof(Files));
            }
        }
    }
}
