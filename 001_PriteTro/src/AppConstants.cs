/*
 * Keeps app-wide fixed values in one place: the URL scheme, default server address and service
 * paths, the local database file name, form field names, page layout switches, image size limits,
 * and the notification and log tags.
 */
namespace PriteTro
{
    public static class AppConstants
    {

        // app
        public const string Scheme = "pritetro";
        public const string DefaultUrl = "https://learning-mobile.example";
        public const string DatabaseFilename = "WTMobileSQLite.db3";
        public const string DatafeedUrl = "/mobileservice/datafeed.xml";
        public const string ServiceUrl = "/mobileservice/service.xml";
        public const string InstanceIDField = "WTXInstanceID";
        public const string PasswordField = "WTX_Pwd";
        public const string PushTokenField = "WTX_pToken";
        /// <summary>
        /// Unlike the values around it, this is a mutable static field and not a const, so code can
        /// switch it at run time.
        /// </summary>
        public static bool EnhancedAlert = true;
        public const string LogoFile = "wtlogo.png";
        // Page Settings
        public const bool UseFlexCollection = true;
        public const bool FCP_Customization_HeightEqualWidth = true;

        /// <summary>
        /// 1048576 is 1024 × 1024, and the big limit below is ten times that.
        /// </summary>
        public const int ImageMaxSize = 1048576;
        public const int BigImageMaxSize = 10485760;

        // Notification
        public const string NotificationChannelName = "PriteTroChannel";

        // Log
        public const string DebugTag = "PriteTroNotify";
    }
}
