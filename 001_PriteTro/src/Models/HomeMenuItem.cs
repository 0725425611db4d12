using SQLite;
using Xamarin.Forms;
using PriteTro.Data;

namespace PriteTro.Models
{
    // A flyout menu entry: a built-in one (Id) or a server item (Id "?", ItemId).
    public class HomeMenuItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string IconRef { get; set; } // "@name" = bundled image, otherwise a resource id
        public string ItemId { get; set; }
        public bool Volatile { get; set; }

        [Ignore]
        public ImageSource Icon => string.IsNullOrEmpty(IconRef) ? null
            : IconRef.StartsWith("@") ? ImageSource.FromFile(IconRef.Substring(1) + ".png")
            : Storage.GetImageSource(IconRef, false, null);
    }
}
