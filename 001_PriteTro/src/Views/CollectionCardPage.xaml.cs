/*
 * Shows one card for a collection item by reading parameters and XAML templates from the item's
 * JSON text, running the collection through CollectionTools with those parameters, and rendering
 * the first returned record with the list template. The constructor or a SetItem overload leads
 * into SetItem(Item), which awaits doItLongWay. That method fills paramTrain, stores the templates
 * through settleParameters, executes the collection, and hands the JSON to parseColumnsAndData,
 * which replaces CurrentCollection. SetItem then wraps the list template in a ContentView with
 * converter resources and loads it into DetailView. Failures show as a red label or through
 * Tools.DisplayError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PriteTro.CollectionStuff;
using PriteTro.CollectionStuff.Data;
using PriteTro.CollectionStuff.Views;
using PriteTro.Controls;
using PriteTro.Data;
using PriteTro.Helpers;
using PriteTro.Models;
using PriteTro.Services;
using PriteTro.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectionCardPage : ContentPage
    {
        public Collection CurrentCollection { get; set; }
        public Item Item { get; set; }
        public bool NoDataSign { get; set; } = false;
        /// <summary>
        /// Reads the main page's current width; OnSizeAllocated raises a change for it, so bindings
        /// pick up the new width after rotation or resize.
        /// </summary>
        public double AppWidth
        { get => Application.Current.MainPage.Width; }
        /// <summary>
        /// Name and URL-decoded XAML pairs from xamlcardtemplates, or null when no entry qualifies;
        /// they are copied onto each parsed collection.
        /// </summary>
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> CardXamlTemplates;
        /// <summary>
        /// URL-decoded xamllisttemplate, or null; SetItem renders the card with this template.
        /// </summary>
        string ListXamlTemplate;
        public string SXaml;

        /// <summary>
        /// Parameters built from cparams plus item.Data; null when there are none, so no parameter
        /// string is sent.
        /// </summary>
        Dictionary<string, string> paramTrain;
        bool cleanUp = false;
        public CollectionCardPage(Item item)
        {
            MainPage.ContentPageInstructions(this);
            Item = item;
            Title = Item?.Description;
            InitializeComponent();

            MainPage.TuckCss(Resources, Pages.Collection, false, this);

            PlatformSpecific.SetSafeArea(this);

            // Resolves to SetItem(Item), the overload that needs no default argument; it is async
            // void, so the constructor returns before loading finishes.
            SetItem(item);
        }

        protected override void OnSizeAllocated(double width, double height)
        { // this is the standard method to fire when orientation toggles, and so on
            base.OnSizeAllocated(width, height);

            OnPropertyChanged(nameof(AppWidth));
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Stored data wins: the argument's data is used only when the looked-up item has no Data
        /// of its own.
        /// </summary>
        public async void SetItem(string itemid, List<string> data = null, string sRestOfCommands = null)
        {

            var item = await Storage.GetItemByID(itemid);

            if (data != null && item != null && item.Data == null)
            {
                item.Data = data;
            }

            SetItem(item, sRestOfCommands);
        }

        /// <summary>
        /// Passes only the item on, to SetItem(Item).
        /// </summary>
        public void SetItem(Item item, string sRestOfCommands = null)
        {
            SetItem(item);
        }
        public async void SetItem(Item item)
        {
            // Blanks the detail area first so content from an earlier item is not left on screen
            // while loading.
            DetailView.Content = new Label { BackgroundColor = Color.White, TextColor = Color.Black, Text = "" }; ;
            try
            {
                if (item != null)
                {
                    // On a parameter parse error this returns early and CurrentCollection stays as
                    // it was.
                    await doItLongWay(item);

                    
                    SXaml = CurrentCollection?.ListXamlTemplate;

                    // The card renders only when a list template exists and at least one record
                    // came back; if SXaml is empty, the && stops before CurrentCollection is read.
                    if (!string.IsNullOrEmpty(SXaml) && CurrentCollection.Data.ToArray().Length > 0)
                    {
                        // The wrapper declares the forms, design and project namespaces and
                        // registers the cc converters under keys a template can reference, so a
                        // template supplies only the inner markup.
                        SXaml = "<ContentView xmlns=\"http://xamarin.com/schemas/2014/forms\" " +
                            "xmlns:x=\"http://schemas.microsoft.com/winfx/2009/xaml\" " +
                            "xmlns:d=\"http://xamarin.com/schemas/2014/forms/design\" " +
                            "xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" " +
                            "mc:Ignorable=\"d\" " +
                            "xmlns:control=\"clr-namespace:PriteTro.Controls;assembly=PriteTro\" " +
                            "xmlns:cc=\"clr-namespace:PriteTro.CollectionStuff.Converters;assembly=PriteTro\" " +
                            "xmlns:main=\"clr-namespace:PriteTro;assembly=PriteTro\">" +
                            "<ContentView.Resources>" +
                            "<ResourceDictionary>" +
                            "<cc:MathField x:Key=\"MathField\"/>" +
                            "<cc:CollectionDynamicFieldGetter x:Key=\"DynamicField\"/>" +
                            "<cc:CollectionDynamicImageGetter x:Key=\"DynamicImageField\"/>" +
                            "<cc:CollectionDynamicHasNothingChecker x:Key=\"DynamicCheckIfHasNothing\"/>" +
                            "<cc:CollectionDynamicHasSomethingChecker x:Key=\"DynamicCheckIfHasSomething\"/>" +
                            "</ResourceDictionary>" +
                            "</ContentView.Resources>" +
                            SXaml +
                            "</ContentView>";

                        // The card binds only to the first record, wrapped in CellDynamicBinding.
                        DetailView.BindingContext = new Collection.CellDynamicBinding(CurrentCollection.Data[0]);

                        DetailView.LoadFromXaml(SXaml);
                    }
                    else
                    {
                        DetailView.Content = new Label { HorizontalTextAlignment = TextAlignment.Center, Text = "Нет записей" };
                    }

                }
            }
            catch (Exception ex)
            {
                // Loading or XAML parse exceptions are shown as label text instead of escaping an
                // async void method.
                DetailView.Content = new Label { BackgroundColor = Color.DarkRed, TextColor = Color.LightYellow, Text = ex.Message };
            }


            OnPropertyChanged("Data");
            cleanUp = false;
        }
        private void updateVisualData()
        {
            OnPropertyChanged("Data");
        }
        /// <summary>
        /// Although declared async, it contains no await and so finishes synchronously inside
        /// doItLongWay. On a parse error it reports the error and leaves CurrentCollection
        /// unchanged.
        /// </summary>
        private async void parseColumnsAndData(string json, bool offlineMode)
        {
            var sError = CollectionTools.ParseCollectionJSON(Item.ID, json, offlineMode, out Collection newCollection, out var jsonDoc);
            if (string.IsNullOrEmpty(sError))
            {
                // Only offline parsing re-reads the templates from the returned document; on the
                // online path doItLongWay has already read them from item.Text.
                if (offlineMode && jsonDoc != null)
                    settleParameters(jsonDoc);

                newCollection.Title = Item.Description;

                newCollection.CardXamlTemplates = CardXamlTemplates;
                newCollection.ListXamlTemplate = ListXamlTemplate;

                CurrentCollection = newCollection;
                // With 0 records this is true; with null Data the expression becomes null <= 0,
                // which is false, so NoDataSign stays false.
                NoDataSign = newCollection?.Data?.Count() <= 0;
                updateVisualData();
            }
            else
                Error(sError);
        }

        async Task doItLongWay(Item item)
        {
            JsonDocument jsondoc;
            try
            {
                jsondoc = JsonDocument.Parse(item.Text);
                // A missing cparams makes GetProperty throw, which lands in the catch and stops
                // loading; a JSON null yields null and clears paramTrain.
                var cparams = jsondoc.RootElement.GetProperty("cparams").GetString();
                if (cparams != null)
                {
                    paramTrain = new Dictionary<string, string>();
                    var additional = cparams.Split(';');

                    if (item.Data != null)
                    {
                        var a = item.Data.ToArray();
                        // item.Data entries go after the cparams entries, so when a key appears in
                        // both, the later item.Data value overwrites the earlier one.
                        var newarr = new string[additional.Length + a.Length];
                        additional.CopyTo(newarr, 0);
                        a.CopyTo(newarr, additional.Length);
                        additional = newarr;
                    }

                    additional.Select(v =>
                        {
                            var n = v.IndexOf("=");
                            // An entry is kept only when '=' appears after its first character and
                            // it does not start with INITIALCOMMANDS; it is split at the first
                            // '='. Other entries become a null pair, which the Where drops.
                            // Example: cparams 'a=1;b=2' plus Data ['b=3'] gives a=1 and b=3,
                            // while '=x' or 'flag' would be dropped.
                            return n > 0 && !v.StartsWith("INITIALCOMMANDS") ? new string[] { v.Substring(0, n), v.Substring(n + 1) } : new string[2];

                        }).Where(v => v[0] != null)
                    .ForEach(a => paramTrain[a[0]] = a[1]);

                    // When every entry is dropped, paramTrain becomes null, so gatherFormAuxParams
                    // returns null rather than an empty string.
                    if (paramTrain.Count<= 0)
                        paramTrain = null;
                }
                else
                    paramTrain = null;
            }
            catch (Exception ex)
            {
                Error("collection parameters parsing error: " + ex.Message);
                return;
            }

            // Templates are read only after the parameters parsed. The document is disposed before
            // the await because only strings copied out of it are used later.
            settleParameters(jsondoc);
            jsondoc.Dispose();
            // With ConfigureAwait(false), parseColumnsAndData may run off the UI thread; SetItem's
            // own await still resumes on its captured context.
            var json = await CollectionTools.ExecuteCollection(item.ID,
                gatherFormAuxParams()).ConfigureAwait(false);
            if (json != null)
            {
                parseColumnsAndData(json, false);
            }
        }

        /// <summary>
        /// Joins the pairs in the same form cparams uses, such as 'a=1;b=3'.
        /// </summary>
        string gatherFormAuxParams()
        {
            if (paramTrain != null)
                return string.Join(";", paramTrain.Select(kvp => kvp.Key + "=" + kvp.Value));
            else
                return null;
        }

        void settleParameters(JsonDocument jsonDoc)
        {
            JsonElement je;

            // A missing or non-string xamllisttemplate clears the list template, so an earlier
            // item's template never carries over.
            if (jsonDoc.RootElement.TryGetProperty("xamllisttemplate", out je) && je.ValueKind == JsonValueKind.String)
            {
                ListXamlTemplate = System.Web.HttpUtility.UrlDecode(je.GetString());
            }
            else
            {
                ListXamlTemplate = null;
            }

            CardXamlTemplates = null;
            if (jsonDoc.RootElement.TryGetProperty("xamlcardtemplates", out je) && je.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in je.EnumerateArray())
                {
                    string cardName = null;
                    string sTemplate = null;

                    // Each entry is expected to be an array [name, template]; entries that are not
                    // arrays are skipped.
                    if (v.ValueKind == JsonValueKind.Array)
                    {
                        short n = 0;
                        foreach (var vv in v.EnumerateArray())
                        {
                            // Reading stops at the first non-string element; elements past the
                            // second are read but ignored.
                            if (vv.ValueKind != JsonValueKind.String)
                                break;

                            switch (n)
                            {
                                case 0:
                                    cardName = vv.GetString();
                                    if (string.IsNullOrEmpty(cardName)) 
                                        cardName = null;
                                    break;
                                case 1:
                                    sTemplate = vv.GetString();
                                    if (string.IsNullOrEmpty(sTemplate))
                                        sTemplate = null;
                                    else
                                        sTemplate = System.Web.HttpUtility.UrlDecode(sTemplate);
                                    break;
                                default:
                                    break;
                            }
                            n++;
                        };

                        // A pair is kept only when both name and template are non-empty, so
                        // ['Main', ''] is dropped.
                        if (cardName != null && sTemplate != null)
                        {
                            if (CardXamlTemplates == null)
                                CardXamlTemplates = new List<KeyValuePair<string, string>>();

                            CardXamlTemplates.Add(new KeyValuePair<string, string>(cardName, sTemplate));
                        }
                    }
                }
            }
        }

        void Error(string sMessage)
        {
            Tools.DisplayError(sMessage);
        }


    }
}
