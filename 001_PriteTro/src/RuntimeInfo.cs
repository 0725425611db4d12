/*
 * Global run-time state: flags read from stored settings on each access, a cached theme name, and
 * plain static flags that other code sets.
 */
using Xamarin.Forms;
using PriteTro.Data;

namespace PriteTro
{
    public static class RuntimeInfo
    {
        /// <summary>
        /// Settings are read again on every access, so a change in storage shows at once.
        /// </summary>
        public static bool BottomBarMode => Storage.Setting(SettingType.bottombar) == "1";
        public static bool HeaderMode 
        {
            get
            {
                string mode = Storage.Setting(SettingType.header);
                // A missing header setting counts as on, and any value other than "1" turns it
                // off.
                return mode == "1" || mode == null;
            }
        }
        public static bool FavoritesOn => Storage.Setting(SettingType.favorites) == "1";
        private static string theme = null;
        /// <summary>
        /// The theme is captured on first read and is not refreshed if the system theme changes
        /// later.
        /// </summary>
        public static string Theme  => theme ?? (theme = Application.Current.RequestedTheme.ToString());


        public static bool PushEnabled = false;
        public static bool AzureSubscribed = false;
        public static bool DebugMode = false;
        public static bool Permission = false;
        public static bool FIRST_RUN = true;
    }
}
