/*
 * Shows one data row either as a card loaded from a XAML template chosen by this page's ID, or as
 * a generated two-column grid of labels and editors for the row's columns. While the grid is
 * built, the view factory records editors as key/view pairs in editors and registers teardown
 * actions in maidCrew. ShowWhatYouGot later reads the editors' current values into a dictionary.
 * mopUp runs and clears the teardown actions before each build and on Cleanse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using PriteTro.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectionDetailPage: ContentPage, IMuddy {
        public string ID { get; private set; }
        private DataElement Row;
        /// <summary>
        /// Each key is a plain field key or "key,index"; views are held weakly, so a collected view
        /// reads back as null.
        /// </summary>
        private List<KeyValuePair<string, WeakReference<View>>> editors;
        private List<Action> maidCrew;

        /// <summary>
        /// maidCrew is created before StuffIt runs, because mopUp iterates it first thing.
        /// </summary>
        public CollectionDetailPage(string ID, DataElement Row) {
            maidCrew= new List<Action>();
            this.ID= ID;
            this.Row= Row;
            base.Title= Row?.Collection.Title;
            InitializeComponent();
            MainPage.TuckCss(base.Resources, Pages.CollectionDetail, false, this);
            PlatformSpecific.SetSafeArea(this);
            StuffIt();
        }

        public Dictionary<string, object> ShowWhatYouGot() {
            Dictionary<string, object> res= new Dictionary<string, object>();
            if (editors != null)
                foreach (KeyValuePair<string, WeakReference<View>> kvp in editors) {
                    List<object> list= null;
                    int separator;
                    string key;
                    // A comma after position 0 marks a grouped key, e.g. "Amount,2" gives key
                    // "Amount" and index 2; a key starting with a comma is kept whole.
                    if ((separator= kvp.Key.IndexOf(","))> 0) {
                        key= kvp.Key.Substring(0, separator);
                        // The parsed index reuses separator; an unparsable or negative index skips
                        // that editor entirely.
                        if (!int.TryParse(kvp.Key.Substring(separator+1), out separator) || separator < 0) continue;
                        List<List<object>> l;
                        if (res.ContainsKey(key)) l= res[key] as List<List<object>>;
                        else {
	                        l= new List<List<object>>();
	                        res[key]= l;
                        }
                        // Pads the outer list up to the index: for index 2 on an empty list it
                        // adds three lists, and list ends as the one at index 2.
                        if (separator >= l.Count)
                            do {
                                list= new List<object>();
                                l.Add(list);
                            } while (separator >= l.Count);
                        else
                            list= l.ElementAt(separator);
                    } else key= kvp.Key;
                    // If the view was collected, t is null and the value falls through to null.
                    kvp.Value.TryGetTarget(out var t);
                    object r;
                    // Value by control type: the checkbox state, the Key of the selected pair, the
                    // date or the text; any other control yields null.
                    if (t is CheckBox tx)
                        r= tx.IsChecked;
                    else if (t is Picker p)
                        r= p.SelectedItem is KeyValuePair<string, string> pair ? pair.Key : null;
                    else if (t is DatePicker d)
                        r= d.Date;
                    else if (t is Entry y)
                        r= y.Text;
                    else r= null;
                    if (list != null)
                        list.Add(r);
                    else
                        res.Add(key, r);
                }
            return res;
        }

        void StuffIt() {
            // Runs the teardown actions from any earlier build before new views are made.
            mopUp();
            // With no matching entry, Find returns the default pair, whose Value is null, so the
            // grid path runs.
            string CardXamlTemplate= Row.Collection.CardXamlTemplates?.Find(k => k.Key == ID).Value;
            if (!String.IsNullOrEmpty(CardXamlTemplate)) {
                // Wraps the template in a ScrollView root that declares the converter resources
                // the template can reference by key.
                CardXamlTemplate= $"<ScrollView xmlns=\"http://xamarin.com/schemas/2014/forms\" xmlns:x=\"http://schemas.microsoft.com/winfx/2009/xaml\" xmlns:d=\"http://xamarin.com/schemas/2014/forms/design\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"d\" xmlns:cc=\"clr-namespace:PriteTro.CollectionStuff.Converters;assembly=PriteTro\"><ScrollView.Resources><ResourceDictionary><cc:MathField x:Key=\"MathField\"/><cc:CollectionDynamicFieldGetter x:Key=\"DynamicField\"/><cc:CollectionDynamicImageGetter x:Key=\"DynamicImageField\"/><cc:CollectionDynamicHasNothingChecker x:Key=\"DynamicCheckIfHasNothing\"/><cc:CollectionDynamicHasSomethingChecker x:Key=\"DynamicCheckIfHasSomething\"/></ResourceDictionary></ScrollView.Resources>{CardXamlTemplate}</ScrollView>";
                try {
                    // The binding context is set before loading, so bindings in the template
                    // resolve against the row.
                    DetailView.BindingContext= new CellDynamicBinding(Row);
                    DetailView.LoadFromXaml(CardXamlTemplate);
                } catch (Exception ex) {
                    // A template that fails to load is replaced by its error message in a label.
                    DetailView.Content= new Label { BackgroundColor= Color.DarkRed, TextColor= Color.LightYellow, Text= ex.Message };
                }
            } else {
            Grid grid= new Grid {
                HorizontalOptions= LayoutOptions.FillAndExpand,
                StyleClass= new[] {"MainGrid"},
                ColumnDefinitions= {
                    new ColumnDefinition { Width= 150 },
                    new ColumnDefinition { Width= GridLength.Star }
                }
            };
            // Without a row or columns, editors stays null and ShowWhatYouGot returns an empty
            // dictionary, as it also does after a template card.
            if (Row != null && Row.CollectionColumns != null) {
	            int rowIndex= 0;
	            editors= new List<KeyValuePair<string, WeakReference<View>>>();
	            foreach (CollectionColumn c in Row.CollectionColumns.Where(c => c.Residence == null || c.Residence.Contains(ID))) {
		            // An untitled column gets no label, and its widget spans both grid columns.
		            Label lab= String.IsNullOrEmpty(c.Title) ? null : new Label {
			            Text= c.Title,
			            StyleClass= new[] { "Text" },
			            VerticalOptions= LayoutOptions.Center
		            };
		            // The factory gets editors and maidCrew, so it can register readable editors
		            // and teardown actions.
		            View w= CollectionTools.ConjureViewByColumn(c, Row.GetBrandedValue(c.Id), editors, Row, maidCrew);
		            w.VerticalOptions= LayoutOptions.Center;
		            // Alignment values other than Start, Center and End leave the widget's
		            // horizontal options unchanged.
		            if (w is WebView)
			            w.HorizontalOptions= LayoutOptions.FillAndExpand;
		            else
			            switch (c.Alignment) {
				            case LayoutAlignment.Start:
					            w.HorizontalOptions= LayoutOptions.Start;
					            break;
				            case LayoutAlignment.Center:
					            w.HorizontalOptions= LayoutOptions.Center;
					            break;
				            case LayoutAlignment.End:
					            w.HorizontalOptions= LayoutOptions.End;
					            break;
			            }
		            // Each column takes two grid rows: an auto-height content row, then a one-unit
		            // separator row. So the third column's content sits at row 4 and its separator
		            // at row 5.
		            grid.RowDefinitions.Add(new RowDefinition { Height= GridLength.Auto });
		            if (lab == null) {
			            grid.Children.Add(w, 0, rowIndex);
			            Grid.SetColumnSpan(w, 2);
		            } else {
			            grid.Children.Add(lab, 0, rowIndex);
			            grid.Children.Add(w, 1, rowIndex);
		            }
		            rowIndex++;
		            grid.RowDefinitions.Add(new RowDefinition { Height= 1 });
		            BoxView sep= new BoxView { HeightRequest= 1, VerticalOptions= LayoutOptions.End, StyleClass= new[] {"Separator"} };
		            grid.Children.Add(sep, 0, rowIndex);
		            Grid.SetColumnSpan(sep, 2);
		            rowIndex++;
	            }
            }
            DetailView.Content= new ScrollView { Content= grid, HorizontalOptions= LayoutOptions.FillAndExpand, VerticalOptions= LayoutOptions.FillAndExpand };
			}
        }

        void mopUp() {
            // Actions run in registration order and are then cleared, so none of them runs twice.
            foreach (Action a in maidCrew) a.Invoke();
            maidCrew.Clear();
        }

        /// <summary>
        /// Also drops the editor list, so later reads return an empty dictionary.
        /// </summary>
        public void Cleanse() {
            mopUp();
            editors= null;
        }
    }
}
