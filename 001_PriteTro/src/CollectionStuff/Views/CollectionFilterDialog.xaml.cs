/*
 * Builds a modal filter form from a list of collection columns and collects the user's input as a
 * map from column Id to a string value. The constructor adds one row per column under
 * FiltersSection and chooses the control by the column's type. Each row is pre-filled from the
 * current values. Every edit, whatever control it comes from, ends in valueChanged(id, value),
 * which adds, replaces or removes that id in CurrentValues. OK closes the page and raises Changed
 * with the map, Cancel only closes it, and both then detach every Changed subscriber, as Cleanse
 * does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriteTro.ActionForm.Views;
using static PriteTro.CollectionStuff.Data.Collection;
using PriteTro.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.CollectionStuff.Views
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class CollectionFilterDialog : ContentPage, PriteTro.Models.IMuddy
    {
        /// <summary>
        /// Receives the filter map keyed by column Id. It is null rather than empty when no filter
        /// holds a value, because valueChanged drops the dictionary when its last key is removed.
        /// </summary>
        public delegate void ChangedHandler(Dictionary<string,string> values);

        /// <summary>
        /// Columns passed to the constructor; each becomes one row of the form.
        /// </summary>
        IEnumerable<CollectionColumn> ListFilters { get; set; }

        /// <summary>
        /// Filter values by column Id: a Select key, a dd.MM.yyyy date, '~'-joined key=text pairs
        /// for Multi, or typed text. Starts as the dictionary the caller passed in and becomes null
        /// whenever no filter is set.
        /// </summary>
        Dictionary<string, string> CurrentValues { get; set; }

        public event ChangedHandler Changed;

        /// <summary>
        /// Text of the header label; it must be assigned before BuildHeader runs.
        /// </summary>
        public string Title;

        /// <summary>
        /// Shared handler for Entry and Picker changes. It takes the control's ClassId as the
        /// filter id, reads the control's value and hands both to the string overload.
        /// </summary>
        void valueChanged (object sender, EventArgs args)
        {
            string id = null, value = null;

            var entr = sender as Entry;
            if (entr != null) {
                id = entr.ClassId;
                value = entr.Text;
            }
            else {
                var pick = sender as Picker;
                if (pick != null) {
                    id = pick.ClassId;
                    var kpv = pick.SelectedItem;
                    // Picker items are key/value pairs displayed by Value, and the stored filter
                    // value is the Key. With no selection there is no pair, so value stays null
                    // and the filter is removed.
                    if (kpv is KeyValuePair<string,string>) {
                        var kv = (KeyValuePair<string,string>)kpv;
                        value = kv.Key;
                    }
                }
            }
            // For a sender that is neither an Entry nor a Picker, id stays null and the call
            // changes nothing.
            valueChanged (id, value);
        }

        /// <summary>
        /// The single place where CurrentValues changes. A null or empty value removes the id, and
        /// removing the last id sets the whole map to null. A non-empty value adds or overwrites
        /// the id, creating the map if needed. Example: from {A:1}, (A, "") leaves null, then (B,
        /// "x") gives {B:x}. Null or empty ids are ignored.
        /// </summary>
        void valueChanged (string id, string value)
        {
            if (!string.IsNullOrEmpty (id)) {
                if (string.IsNullOrEmpty (value)) {
                    if (CurrentValues != null && CurrentValues.ContainsKey (id)) {
                        CurrentValues.Remove (id);
                        if (CurrentValues.Count == 0) {
                            CurrentValues = null;
                        }
                    }
                }
                else {
                    if (CurrentValues!=null)
                        CurrentValues [id] = value;
                    else
                        CurrentValues = new Dictionary<string, string>() { { id, value } };
                }
            }
        }

        /// <summary>
        /// Fires for every property change on a default text cell. Only Text changes are forwarded,
        /// so each keystroke updates the map.
        /// </summary>
        void editCellPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var ec = sender as EntryCell;
            if (e.PropertyName == EntryCell.TextProperty.PropertyName)
            {
                valueChanged(ec.ClassId, ec.Text);
            }
        }

        /// <summary>
        /// Stores the date in the same dd.MM.yyyy form that the constructor parses back with the
        /// invariant culture.
        /// </summary>
        void valueChangedDate (object sender, DateChangedEventArgs e)
        {

            var d = sender as DatePicker;
            valueChanged (d.ClassId, d.Date.ToString("dd.MM.yyyy"));
        }

        /// <summary>
        /// Adds a grey frame holding the Title label to MainStack. MainStack comes from
        /// InitializeComponent, so this must run after that call and after Title is set.
        /// </summary>
        void BuildHeader ()
        {
            Frame fPageTitle = new Frame
            {
                BackgroundColor = Color.FromHex("#F3F3F3"),
                HasShadow = false,
                Margin = new Thickness(0),
                Padding = new Thickness(5),
                CornerRadius = 0
            };
            StackLayout headerWrapper = new StackLayout
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BackgroundColor = Color.FromHex("#F3F3F3"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Start,
            };

            headerWrapper.Children.Add(new Label
            {
                Text = Title,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
            });
            fPageTitle.Content = headerWrapper;
            MainStack.Children.Add(fPageTitle);
        }

        /// <summary>
        /// Order matters: Title is set before BuildHeader, and InitializeComponent runs before
        /// anything touches MainStack or FiltersSection. A null column list gives a page with only
        /// the header.
        /// </summary>
        public CollectionFilterDialog(IEnumerable<CollectionStuff.Data.Collection.CollectionColumn> _listFilters, Dictionary<string,string> currentValues, string Text)
        {
            ListFilters = _listFilters;
            CurrentValues = currentValues;
            Title = Text;

            InitializeComponent();

            MainPage.TuckCss(Resources, Pages.Collection, false, this);
            PlatformSpecific.SetSafeArea(this);
            BuildHeader();

            if (_listFilters != null)
                foreach (var filterItem in _listFilters)
                {
                    var filterId = filterItem.Id;
                    // val is declared inside the loop body, so each row's event handlers capture
                    // their own copy.
                    var val = CurrentValues != null && CurrentValues.ContainsKey(filterId) ? CurrentValues[filterId] : null;
                    switch (filterItem.Type)
                    {
                        // Select: a Picker over the column's entries that shows each entry's
                        // Value.
                        case Data.Collection.CollectionType.Select:
                            var picker = new Picker
                            {
                                BackgroundColor = Color.White,
                                TextColor = Color.Black,
                                ItemsSource = filterItem.Entries,
                                ItemDisplayBinding = new Binding("Value"),
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                                ClassId = filterId
                            };
                            // FindIndex yields -1 when val is null or not among the keys, which
                            // leaves no selection. The handler is attached after this, so the
                            // pre-selection does not go through valueChanged.
                            if (filterItem.Entries != null)
                                picker.SelectedIndex = filterItem.Entries.FindIndex(e => e.Key == val);
                            picker.SelectedIndexChanged += valueChanged;
                            picker.HorizontalOptions = LayoutOptions.FillAndExpand;
                            var viewCellP = new ViewCell();
                            StackLayout viewCellLayoutP = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Children = {
                                    new Label
                                    {
                                        Text = filterItem.Title,
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.Start,
                                        TextColor = Color.Black,
                                    },
                                    picker,
                                }
                            };
                            viewCellP.View = viewCellLayoutP;
                            FiltersSection.Add(viewCellP);
                            break;
                        // Date: a hidden DatePicker supplies the calendar and a visible Entry
                        // shows the chosen date. A clear button appears only while a date is set.
                        case Data.Collection.CollectionType.Date:
                            DatePicker dt = null;
                            Entry entryDate = null;
                            Button lClear = null;
                            dt = new DatePicker
                            {
                                Format = "dd.MM.yyyy",
                                StyleClass = new[] { "PrimaryColor", "Text" },
                                ClassId = filterId,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = false
                            };
                            entryDate = new Entry
                            {
                                StyleClass = new[] { "PrimaryColor", "Text", "EntryMulti" },
                                ClassId = filterId,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.White,
                                TextColor = Color.Black,
                            };
                            lClear = new Button
                            {
                                Text = "Очистить",
                                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                                BackgroundColor = Color.Transparent,
                                Margin = new Thickness(0),
                                Padding = new Thickness(0),
                                IsVisible = false
                            };
                            // A stored value that does not parse as dd.MM.yyyy leaves the row
                            // blank and the button hidden, but it stays in CurrentValues.
                            if (val != null)
                            {
                                DateTime date;
                                if (DateTime.TryParseExact(val, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                                {
                                    dt.Date = date;
                                    entryDate.Text = date.ToString("dd.MM.yyyy");
                                    lClear.IsVisible = true;
                                }
                            }
                            // Tapping the entry opens the hidden picker's dialog instead of a
                            // keyboard. Posting to the main thread lets the focus event finish
                            // before focus moves.
                            entryDate.Focused +=  async (s, e) => {

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    dt.Focus();
                                    entryDate.Unfocus();
                                });
                            };
                            var viewCel = new ViewCell();
                            StackLayout viewCellLayout = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Children = {
                                    new Label
                                    {
                                        Text = filterItem.Title,
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.Start,
                                        TextColor = Color.Black,
                                    },
                                    dt,
                                    entryDate,
                                    lClear,
                                }
                            };
                            viewCel.View = viewCellLayout;
                            FiltersSection.Add(viewCel);
                            // Clearing passes an empty string, which removes the id from
                            // CurrentValues. The hidden picker keeps its last date.
                            lClear.Clicked += (s, e) =>
                            {
                                valueChanged(filterId, "");
                                entryDate.Text = "";
                                lClear.IsVisible = false;
                            };
                            // Both picker hooks use this handler. It writes the same formatted
                            // date to CurrentValues and to the entry, then shows the clear button.
                            EventHandler<EventArgs> dateSelected = (s, e) => {
                                var d = s as DatePicker;
                                valueChanged(filterId, d.Date.ToString("dd.MM.yyyy"));
                                entryDate.Text = d.Date.ToString("dd.MM.yyyy");
                                lClear.IsVisible = true;
                            };
                            dt.DateSelected += (s, e) => dateSelected(s, e);
                            dt.Unfocused += (s, e) => dateSelected(s, e);  // the picker's dialog closed: its date too when it is unchanged (today, or the one cleared)
                            break;
                        // Multi: an Entry that shows the chosen texts and opens a multi-select
                        // dialog when it gains focus.
                        case Data.Collection.CollectionType.Multi:
                            var entr = new Entry
                            {
                                StyleClass = new []{ "PrimaryColor","Text", "EntryMulti" },
                                ClassId = filterId,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.White,
                                TextColor = Color.Black,
                            };
                            // The stored value is key=text pairs joined by '~', and only the part
                            // after '=' is shown. Example: "1=Red~2=Blue" displays as "Red; Blue".
                            if (!string.IsNullOrEmpty(val))
                            {
                                var arr = val.Split('~');
                                var ltext = new List<string>();
                                for (int i = 0; i < arr.Length; i++)
                                {
                                    ltext.Add(arr[i].Split('=')[1]);
                                }
                                entr.Text = string.Join("; ", ltext);
                            }
                            entr.Focused +=  async (s, e) =>
                            {
                                var curEntry = s as Entry;
                                // Unfocusing first keeps the keyboard from opening; the entry
                                // serves only to open the dialog.
                                curEntry.Unfocus();
                                // The value is re-read here instead of using the one captured at
                                // build time, so reopening the dialog starts from the latest
                                // selection.
                                val = CurrentValues != null && CurrentValues.ContainsKey(filterId) ? CurrentValues[filterId] : null;
                                var dialog = new FilterFormMultiSelectDialog(filterItem.Entries, val, filterItem.Title);
                                // With ConfigureAwait(false), the code after these awaits may run
                                // off the UI thread. That is why the entry text is set through
                                // BeginInvokeOnMainThread.
                                await Navigation.PushModalAsync(dialog).ConfigureAwait(false);
                                var res = await dialog.DialogTask.ConfigureAwait(false);

                                // Item1 false means the dialog closed without confirming, and
                                // nothing changes.
                                if (res.Item1)
                                {
                                    var ltext = new List<string>();
                                    res.Item2.ForEach(d => {
                                        // Items without '=' are left out of the shown text but
                                        // still kept in the stored value. An empty confirmed list
                                        // stores "" and so removes the filter.
                                        if (!string.IsNullOrEmpty(d) && d.Contains("="))
                                            ltext.Add(d.Split('=')[1]);
                                    });
                                    Device.BeginInvokeOnMainThread(() => {
                                        curEntry.Text = string.Join("; ", ltext.ToArray());
                                    });
                                    valueChanged(filterId, string.Join("~", res.Item2));
                                }
                            };
                            var viewCellMulti = new ViewCell();
                            StackLayout viewCellLayoutMulti = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                StyleClass = new [] { "stackMulti" },
                                Children = {
                                    new Label
                                    {
                                        Text = filterItem.Title,
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.Start,
                                        StyleClass = new[] { "labelMulti" },
                                        LineBreakMode = LineBreakMode.TailTruncation,
                                        MinimumWidthRequest = 100,
                                        TextColor = Color.Black,
                                    },
                                    entr,
                                }
                            };
                            viewCellMulti.View = viewCellLayoutMulti;
                            FiltersSection.Add(viewCellMulti);
                            break;
                        // Any other type gets a plain EntryCell, and its typed text is stored as
                        // is.
                        default:
                            var ec = new EntryCell
                               {
                                   ClassId = filterId,
                                   Label = filterItem.Title,
                                   LabelColor = Color.Black
                               };
                            if (CurrentValues != null && CurrentValues.ContainsKey(filterId))
                            {
                                ec.Text = CurrentValues[filterId];
                            }
                            ec.PropertyChanged += editCellPropChange;
                            FiltersSection.Add(ec);
                            break;
                    }
                }
        }

        /// <summary>
        /// Detaches every Changed subscriber. GetInvocationList returns an array, so the removals
        /// do not disturb the loop. Afterwards Changed is null and raising it does nothing.
        /// </summary>
        void mopUp ()
        {
            if (Changed != null) {
                foreach (var item in Changed.GetInvocationList()) {
                    Changed -= (ChangedHandler)item;
                }
            }
        }

        /// <summary>
        /// The pop is not awaited, so Changed runs while the page closes. Subscribers get
        /// CurrentValues, which is null when every filter was cleared, and are detached right
        /// after.
        /// </summary>
        void OkButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            if (Changed != null)
                Changed(CurrentValues);
            mopUp();
        }

        /// <summary>
        /// Closes the page without raising Changed.
        /// </summary>
        void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            mopUp();
        }

        /// <summary>
        /// The IMuddy member; it only detaches the Changed subscribers.
        /// </summary>
        public void Cleanse ()
        {
            mopUp ();
        }
    }
}
