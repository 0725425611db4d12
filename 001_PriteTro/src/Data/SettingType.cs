namespace PriteTro.Data
{
    // Keys of the app settings kept by Storage.Setting.
    public enum SettingType
    {
        wturl,
        wtlogin,
        wtserverstamp,
        wtsession,
        settings,
        settings_app,
        settings_app_id,
        settings_error,
        bottombar,
        header,
        favorites,
        welcomedlist,
        @default,
        time_inactivethreshold,
        /// <summary>
        /// These aliases share a value with wtsession and wturl, so ToString may return either
        /// name; Storage.Key pins the stored key.
        /// </summary>
        Session = wtsession, // the names the Android web view uses
        Backend = wturl,
    }

    public enum Folders { WTXBlobz }
}
