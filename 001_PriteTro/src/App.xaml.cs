/*
 * Configures the application when it is constructed and checks for newer builds or data whenever
 * it starts or resumes. The first construction does one-time setup: it starts storage
 * initialization, creates the shared MainPage and subscribes to connectivity changes. Later
 * constructions instead reuse the template chosen earlier. getUpdatePage reads a settings record,
 * parses its "aparams" key=value string, runs the action named by "code", and compares the
 * returned versions with CompareBuild. Depending on the result it navigates to "updateapp" or
 * "update".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using PriteTro.Controls;
using PriteTro.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using PriteTro.Data;

namespace PriteTro
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {       
        /// <summary>
        /// Static, so a recreated App hands the same page instance to MainPage instead of building
        /// a new one.
        /// </summary>
        public static MainPage MainPageInstance { get; private set; }
        public App()
        {            
            Application.Current.UserAppTheme = OSAppTheme.Light;
            InitializeComponent();

            PlatformSpecific.AppInit(this);
       
            var AppName = AppInfo.PackageName;

            if (RuntimeInfo.FIRST_RUN)
            {
                // Not awaited, so the constructor carries on while storage is still initializing.
                Data.Storage.InitializeAsync().SafeFireAndForget(false);
                if (MainPageInstance == null)
                    MainPageInstance = new MainPage();
                Connectivity.ConnectivityChanged += Services.Connector.Connectivity_ConnectivityChanged;
                RuntimeInfo.FIRST_RUN = false;
            }
            else
                Application.Current.Resources["BBarTemplateX"] = Application.Current.Resources[Views.MainPage.CurAppTemplate];
            Views.MainPage.TuckCss(this.Resources, Pages.Global, false, MainPageInstance, null);
            MainPage = MainPageInstance;
            DependencyService.Get<IFork>().SetBadge(0);
        }
        protected override void OnStart()
        {             
              getUpdatePage();
        }

        protected override void OnSleep()
        {             
        }

        protected override void OnResume()
        {                         
               getUpdatePage();
        }
        protected async void getUpdatePage()
        {
            try
            {
                Dictionary<string, string> dParamCol;
                // Any failure here or below, such as a missing setting, property or key, ends in
                // the empty catch, and then no navigation happens.
                var dParamApp=JsonDocument.Parse((await Data.Storage.GetItemByID(Data.Storage.Setting(Data.SettingType.settings))).Text).RootElement;
                dParamApp = dParamApp.GetProperty("aparams");
                var dDataParams = dParamApp.GetString();
                Dictionary<string, string> dParamTrain = new Dictionary<string, string>();
                // For example, "code=x;version_data=1.2;bad" yields code→x and version_data→1.2.
                // "bad" has no '=', so it becomes an empty pair and is filtered out. Entries
                // starting with '=' are dropped the same way, and a repeated key keeps its last
                // value.
                dDataParams.Split(';').Select(v =>
                {
                    var i = v.IndexOf("=");
                    if (i > 0)
                        return new string[] {$"{v.Substring(0, i)}",$"{v.Substring(i+1)}" };
                    return new string[2];
                }).Where(v => v[0] != null).ForEach(a => dParamTrain[a[0]] = a[1]);               
                dParamCol = await CollectionStuff.Data.CollectionTools.ExecuteActionResult($"{dParamTrain["code"]}", new CollectionStuff.Data.Collection.DataElement(new CollectionStuff.Data.Collection(null, true)));
                // Only a "status" of "1" leads to the version checks; a missing "status" key
                // throws into the catch.
                if (dParamCol["status"] == "1")
                {
                    var Upd = false;
                    var dCurrentBuild = $"{AppInfo.Version}.{AppInfo.BuildString}";
                    if (Device.RuntimePlatform == Device.Android)


                        Upd = this.CompareBuild(dCurrentBuild, dParamCol.Where(_a => _a.Key.Trim() == "version_app_android").First().Value);
                    else
                        Upd = this.CompareBuild(dCurrentBuild, dParamCol.Where(_a => _a.Key.Trim() == "version_app_ios").First().Value);
                    // An app update takes priority, and the data-version check is skipped when it
                    // navigates.
                    if (Upd)
                    {
                        await MainPageInstance.NavigateFromMenuBlind("updateapp");
                        return;
                    }
                    // The local data version comes from the stored settings, and the newer one
                    // from the action's result.
                    if (this.CompareBuild(dParamTrain.Where(_a => _a.Key.Trim() == "version_data").First().Value, dParamCol.Where(_a => _a.Key.Trim() == "version_data").First().Value))
                        await MainPageInstance.NavigateFromMenuBlind("update");
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns true when dataVersion is newer, comparing parts left to right and stopping at
        /// the first difference. For "1.4.2" against "1.5.0", index 1 gives 5 &gt; 4, so the result
        /// is true. Only as many parts as curVersion has are compared, and a non-numeric or missing
        /// part is skipped by the catch.
        /// </summary>
        private bool CompareBuild(string curVersion, string dataVersion)
        {
            var a= curVersion.Split('.');
            var b = dataVersion.Split('.');
            bool IsUpdate = false;
            if (a.Length==0 || b.Length==0)
            return IsUpdate;
            for(int i=0; i<a.Length; i++)
            {
                try
                {
                    if (int.Parse(b[i]) > int.Parse(a[i]))
                    {
                        IsUpdate = true;
                        break;
                    }
                    if (int.Parse(b[i]) < int.Parse(a[i]))
                        break;
                }
                catch { }
            }
            return IsUpdate;
            
        }

    }
}
