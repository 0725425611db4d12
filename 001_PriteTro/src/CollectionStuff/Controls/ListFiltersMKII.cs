using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using PriteTro.CollectionStuff.Services;
using PriteTro.CollectionStuff.Views;
using PriteTro.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.CollectionStuff.Controls
{
    /// <summary>
    /// The bar itself. The drawer it fills belongs to the host page and reaches this control only
    /// through ContentPageFilter and BoxViewBack.
    /// </summary>
    public class ListFiltersMKII : StackLayout
    {
        /// <summary>
        /// Last TotalY seen during a pan on platforms other than Android, so each update moves the
        /// drawer only by the change since the previous one. A value of 0 marks the start of a
        /// gesture and is restored when the gesture completes.
        /// </summary>
        private double lastTotalY;
        /// <summary>
        /// Applied values by column Id, written only by the apply button: a Select column stores
        /// its entry key, a Multi column key=label pairs joined by ~, and other columns their text
        /// or a dd.MM.yyyy date. Null until the first apply, and null again after Model changes.
        /// </summary>
        Dictionary<string, string> currentValues;
        #region contorls

        /// <summary>
        /// Shows how many columns carry a value: the number of presets when Model is set with some,
        /// and the number of applied columns after apply.
        /// </summary>
        Label filterNumberControl;
        /// <summary>
        /// Caption of the title label. Assigning null is ignored, so the label keeps its previous
        /// text.
        /// </summary>
        public string Text
        {
            get
            {
                return titleControl.Text;
            }
            set
            {
                if (value != null)
                {
                    titleControl.Text = value;
                }
            }
        }
        Label titleControl;
        /// <summary>
        /// Read only once, by the constructor, when it picks the image of the open button.
        /// </summary>
        public ImageSource Icon { get; set; }
        ImageButton button;
        /// <summary>
        /// Reset and apply buttons of the drawer currently built. They are replaced by new
        /// instances on every BuildFilter, and OnVisibleCloseButton works on whichever pair is
        /// stored here.
        /// </summary>
        Button buttonClose;
        Button buttonApply;


        #endregion

        #region collection

        /// <summary>
        /// Columns the filter sections are built from. Every change of this property resets the
        /// applied values through OnModelChanged.
        /// </summary>
        public static readonly BindableProperty ModelProperty = BindableProperty.Create(propertyName: "Model", returnType: typeof(List<CollectionColumn>),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay, declaringType: typeof(ListFiltersMKII),
            propertyChanged: OnModelChanged);

        /// <summary>
        /// Starts a new Model from its presets. It drops the applied values, lets presets fill
        /// empty fields again, and shows the number of columns whose CurrentValue is set; for
        /// example, three columns with presets on two of them give "2". A null new value changes
        /// nothing.
        /// </summary>
        static void OnModelChanged(BindableObject bindable, object oldValue, object newValue)
        {

            var current = bindable as ListFiltersMKII;
            if (current != null && newValue != null)
            {
                current.currentValues = null;  // a new collection: its own presets, not the filters applied before
                current.InitFilter = false;
                // Counts columns with a non-null preset, whether or not that preset matches one of
                // the column's entries.
                var count = (newValue as IEnumerable<CollectionColumn>).Where(s => s.CurrentValue != null).Count();
                if (count > 0)
                {

                    current.filterNumberControl.Text = count.ToString();

                }
            }
        }


        public List<CollectionColumn> Model
        {
            get { return (List<CollectionColumn>)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        #endregion

        #region Drawer

        /// <summary>
        /// Backdrop shown behind the open drawer; tapping it closes the drawer. BuildFilter,
        /// DestroyFilter and both drawer animations use it directly, so the host must set it before
        /// the open button is tapped.
        /// </summary>
        public static readonly BindableProperty BoxViewBackProperty = BindableProperty.Create(propertyName: "BoxViewBack", returnType: typeof(BoxView),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay, declaringType: typeof(ListFiltersMKII));
        /// <summary>
        /// The sliding drawer. Its content is searched for StackLayouts named BoxViewCenter (the
        /// drag handle), StackButtonPanel (the button row) and StackLayoutFilter (the sections),
        /// and each is used only when it is found.
        /// </summary>
        public static readonly BindableProperty ContentPageFilterProperty = BindableProperty.Create(propertyName: "ContentPageFilter", returnType: typeof(Frame),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay, declaringType: typeof(ListFiltersMKII));


        /// <summary>
        /// Height used for the drag thresholds in PanTap. Every change replays the current drawer
        /// state through UpdateDrawer, so the drawer is animated back to the position of that
        /// state.
        /// </summary>
        public static readonly BindableProperty AppHeightProperty = BindableProperty.Create(propertyName: "AppHeight", returnType: typeof(double),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay, declaringType: typeof(ListFiltersMKII), propertyChanged: OnAppHeightChanged);
        static void OnAppHeightChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var current = bindable as ListFiltersMKII;
            current.UpdateDrawer();
        }

        public BoxView BoxViewBack
        {
            get { return (BoxView)GetValue(BoxViewBackProperty); }
            set { SetValue(BoxViewBackProperty, value); }
        }
        public Frame ContentPageFilter
        {
            get { return (Frame)GetValue(ContentPageFilterProperty); }
            set { SetValue(ContentPageFilterProperty, value); }
        }
        public double AppHeight
        {
            get { return (double)GetValue(AppHeightProperty); }
            set { SetValue(AppHeightProperty, value); }
        }
        public string Group
        {
            get { return (string)GetValue(GroupProperty); }
            set { SetValue(GroupProperty, value); }
        }

        public static readonly BindableProperty GroupProperty = BindableProperty.Create(propertyName: "Group", returnType: typeof(string),
           defaultValue: null, defaultBindingMode: BindingMode.OneWay, declaringType: typeof(ListFiltersMKII));

        // NotOpen - 0
        // OpenMedium - 1
        // OpenOver - 2
        uint drawerState = 0;
        #endregion
        #region events

        /// <summary>
        /// Receives the applied values as pairs of column Id and stored string, in the same order
        /// as currentValues.
        /// </summary>
        public delegate void ChangedHandler(ListFiltersMKII sender, List<KeyValuePair<string, string>> values);
        /// <summary>
        /// Raised only by the apply button, once the drawer has had time to slide out.
        /// </summary>
        public event ChangedHandler Changed;

        #endregion
        /// <summary>
        /// Length in milliseconds of the slide and fade animations. ApplyButton_Clicked also waits
        /// this long before it raises Changed.
        /// </summary>
        uint duration = 300;
        /// <summary>
        /// Builds only the bar: title, count label and open button. The drawer content is built
        /// again on every opening, because it depends on Model and currentValues at that moment.
        /// </summary>
        public ListFiltersMKII()
        {
            Orientation = StackOrientation.Horizontal;

            Children.Add(titleControl = new Label { Text = "Filters", StyleClass = new List<string> { "Text" }, LineBreakMode = LineBreakMode.NoWrap, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center });
            Children.Add(filterNumberControl = new Label { Text = "", TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });

            button = new ImageButton
            {
                Source = Icon ?? "filter.png",
                WidthRequest = 25,


            };

            button.Clicked += openFiltersDlg;
            Children.Add(button);
            drawerState = 0;




        }
        /// <summary>
        /// Handles the open button. DestroyFilter runs first so that gestures and buttons from an
        /// earlier opening are not stacked with the new ones. The sections are then rebuilt from
        /// currentValues and the drawer opens at the middle position. With a null Model nothing
        /// opens.
        /// </summary>
        void openFiltersDlg(object sender, System.EventArgs eventArgs)
        {
            DestroyFilter();
            var model = Model;
            if (model != null)
            {
                BuildFilter(model, currentValues);
                drawerState = 1;
                // Not awaited: the animation is queued on the main thread and runs after this
                // handler returns.
                OpenDrawer();
                // Evaluated after the build, once every field is in FilterFields, so that any
                // field preselected during the build can show the reset button.
                OnVisibleCloseButton();
            }

        }
        /// <summary>
        /// Makes the tap recognizer for one Select or Multi row. The pair of entry and column is
        /// passed to CommandTapItem as the command parameter.
        /// </summary>
        public TapGestureRecognizer getTapItem(KeyValuePair<DataFilterEntries, CollectionColumn> i)
        {

            return new TapGestureRecognizer
            {
                Command = new Command(CommandTapItem),
                CommandParameter = i
            };
        }
        /// <summary>
        /// Toggles a tapped entry in its column's working selection, then redraws every indicator
        /// of that column from the result. Select keeps at most one entry: tapping the selected
        /// entry clears it, and tapping another replaces it. Multi adds or removes only the tapped
        /// entry. Example: Select with a selected and b tapped gives [b], and tapping b again gives
        /// []. Other column types are ignored. All of it runs on the main thread because it changes
        /// views.
        /// </summary>
        public async void CommandTapItem(object i)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (i is KeyValuePair<DataFilterEntries, CollectionColumn> dataCommand)
                {

                    // The working state lives in the DataFilter that BuildFilter stored under this
                    // column's Id, so it is looked up there rather than read from the tapped
                    // column.
                    var target = FilterFields.Where(d => d.Key == dataCommand.Value.Id).FirstOrDefault();
                    switch (dataCommand.Value.Type)
                    {
                        case CollectionType.Select:

                            // Entries are matched by Key, not by reference.
                            var found = target.Value.ListValue.Where(_e => _e.Key == dataCommand.Key.Key).FirstOrDefault();
                            if (found != null)
                                target.Value.ListValue.Remove(found);
                            else
                            {
                                // Clearing before adding keeps a Select field at one entry at
                                // most.
                                target.Value.ListValue.Clear();
                                target.Value.ListValue.Add(dataCommand.Key);
                            }
                            List<DataFilterEntries> ListSelected = target.Value.ListValue.ToList();
                            // Every entry of the column is redrawn, so the indicator of a replaced
                            // selection is hidden as well.
                            target.Value.ListEntries.ToList().ForEach((e) =>
                            {
                                var ex = ListSelected.Where(__t => __t.Key == e.Key).FirstOrDefault();
                                SetStatusElement(e.active, target.Value.Type, ex != null ? true : false);
                            });
                            break;
                        case CollectionType.Multi:
                            // Multi toggles only the tapped entry and leaves the others selected.
                            var sub = target.Value.ListValue.Where(_e => _e.Key == dataCommand.Key.Key).FirstOrDefault();
                            if (sub != null)
                                target.Value.ListValue.Remove(sub);
                            else
                                target.Value.ListValue.Add(dataCommand.Key);


                            List<DataFilterEntries> ListSelected_m = target.Value.ListValue.ToList();

                            target.Value.ListEntries.ToList().ForEach((e) =>
                            {
                                var ex = ListSelected_m.Where(__t => __t.Key == e.Key).FirstOrDefault();

                                SetStatusElement(e.active, target.Value.Type, ex != null ? true : false);
                            });
                            break;
                        default:
                            break;
                    }

                    // A tap can add the first value or remove the last one across all fields,
                    // which shows or hides the reset button.
                    OnVisibleCloseButton();
                }
            });
        }







        /// <summary>
        /// Working state of the open drawer: one DataFilter per column, keyed by column Id. It is
        /// replaced on every build and read by the tap handler, both buttons and
        /// OnVisibleCloseButton. Two columns with the same Id make Dictionary.Add throw during the
        /// build.
        /// </summary>
        Dictionary<string, DataFilter> FilterFields;
        /// <summary>
        /// False while presets may fill empty fields. Apply sets it to true, and a Model change
        /// clears it.
        /// </summary>
        bool InitFilter = false;
        /// <summary>
        /// Fills the drawer for one opening. It sizes the drawer, attaches the drag gesture to the
        /// handle and the close tap to the backdrop, and adds a fresh reset/apply row. It then
        /// replaces all sections with new ones built by GetTableSectionCustom from the given
        /// columns and applied values. It expects DestroyFilter to have already removed the
        /// previous gestures and buttons.
        /// </summary>
        private void BuildFilter(IEnumerable<CollectionColumn> filterItems, Dictionary<string, string> currentValues)
        {

            PanGestureRecognizer panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += PanTap;

            // In portrait this is 60% of the page height. In landscape it is -1, the Xamarin.Forms
            // value for no requested height.
            ContentPageFilter.HeightRequest = getMiddleHeightApp();
            var panel = CollectionTools.GetElementByName(ContentPageFilter, "BoxViewCenter");
            if (panel != null)
            {
                ((panel as StackLayout)).GestureRecognizers.Add(panGesture);
            }



            // Tapping the backdrop goes to CloseDrawerTap, which closes the drawer without
            // applying.
            BoxViewBack.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(CloseDrawerTap),
            });


            var buttonPanel = CollectionTools.GetElementByName(ContentPageFilter, "StackButtonPanel");
            if (buttonPanel != null)
            {


                // Lays out the two buttons in one row; the bases set below are fractions of this
                // row's width.
                FlexLayout flex = new FlexLayout
                {

                    JustifyContent = FlexJustify.SpaceAround,

                };

                // Hidden until some field has a value; OnVisibleCloseButton toggles it.
                Button buttonClose = new Button()
                {
                    Text = "Сбросить",

                    Margin = new Thickness(0),
                    Padding = new Thickness(0),

                    CornerRadius = 4,
                    HeightRequest = 36,
                    TextTransform = TextTransform.None,
                    IsVisible = false,
                    BackgroundColor = Color.White,
                    BorderWidth = 1,
                    BorderColor = Color.FromHex("#D32F2F"),
                    TextColor = Color.FromHex("#D32F2F"),

                };
                Button buttonApply = new Button()
                {
                    Text = "Показать",

                    Margin = new Thickness(0),
                    Padding = new Thickness(0),

                    CornerRadius = 4,
                    HeightRequest = 36,
                    TextTransform = TextTransform.None,
                    IsVisible = true,
                    BackgroundColor = Color.FromHex("#D32F2F"),
                    BorderColor = Color.FromHex("#D32F2F"),
                    TextColor = Color.White,


                };
                // Stored in the fields so that later handlers work on the buttons of this opening,
                // not on those of an earlier one.
                this.buttonClose = buttonClose;
                this.buttonApply = buttonApply;

                // While reset is hidden, apply takes 98% of the row. When reset shows, each button
                // gets 49%.
                FlexLayout.SetBasis(buttonClose, new FlexBasis(.49f, true));
                FlexLayout.SetBasis(buttonApply, new FlexBasis(.98f, true));

                buttonClose.Clicked += CloseButton_Clicked;
                buttonApply.Clicked += ApplyButton_Clicked;

                (flex).Children.Add(buttonClose);
                (flex).Children.Add(buttonApply);
                (buttonPanel as StackLayout).Children.Add(flex);


            }
            // Old sections are removed and FilterFields is replaced, so nothing from a previous
            // opening or Model survives.
            var panelFilters = CollectionTools.GetElementByName(ContentPageFilter, "StackLayoutFilter");
            if (panelFilters != null)
            {
                (panelFilters as StackLayout).Children.Clear();
                FilterFields = new Dictionary<string, DataFilter>();
                foreach (CollectionColumn filterItem in filterItems)
                {
                    var sub = GetTableSectionCustom(filterItem, currentValues, new DataFilter());
                    if (sub != null)
                    {
                        FilterFields.Add(sub.ID, sub);
                        (panelFilters as StackLayout).Children.Add(sub.View);
                    }
                }
            }
        }

        /// <summary>
        /// Removes what BuildFilter attaches outside the section list: the backdrop taps, the
        /// handle drag and the button row. The sections and FilterFields stay until the next build.
        /// Called on opening, before the build, and on every close.
        /// </summary>
        private void DestroyFilter() {
            BoxViewBack.GestureRecognizers.Clear();
            var panel = CollectionTools.GetElementByName(ContentPageFilter, "BoxViewCenter");
            if (panel != null)
            {
                ((panel as StackLayout)).GestureRecognizers.Clear();
            }
            var buttonPanel = CollectionTools.GetElementByName(ContentPageFilter, "StackButtonPanel");
            if (buttonPanel != null)
            {
                (buttonPanel as StackLayout).Children.Clear();
            }
        }
        /// <summary>
        /// Reset button. It clears the working selection of every field and resets its view, but
        /// leaves currentValues, the count and Changed untouched until apply. Each selected entry's
        /// view is reset through SetStatusElement with its elem passed; for a date field that elem
        /// is the clear image, which gets hidden.
        /// </summary>
        private async void CloseButton_Clicked(object sender, EventArgs e)
        {
            FilterFields.ToList().ForEach((_e) =>
            {
                _e.Value.ListValue.ToList().ForEach(__e =>
                {
                    SetStatusElement(__e.active, _e.Value.Type, false, __e.elem);
                });
                // Cleared right after the view resets are queued. For a text field, the emptied
                // Entry later raises TextChanged, which clears this list again.
                _e.Value.ListValue.Clear();
            });
           
            OnVisibleCloseButton();
        }
        /// <summary>
        /// Apply button. It turns each field's working selection into one string per column Id,
        /// closes the drawer, raises Changed and shows how many columns have a value. A field with
        /// nothing selected adds no pair, so Changed carries only active filters.
        /// </summary>
        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
           

            // A new dictionary, so a field emptied since the last apply loses its old value
            // instead of keeping it.
            currentValues = new Dictionary<string, string>();
            FilterFields.ToList().ForEach(f =>
            {
                switch (f.Value.Type)
                {
                    case CollectionType.Select:
                        // A Select field holds one value at most, so Add sees each Id only once.
                        f.Value.ListValue.ForEach(value =>
                        {
                            currentValues.Add(f.Key, value.Key);
                        });
                        break;
                    case CollectionType.Multi:
                        List<string> ListMulti = new List<string>();
                        f.Value.ListValue.ForEach(value =>
                        {
                            // Each selected entry becomes key=label, joined by ~. For example,
                            // keys 3 and 7 labelled Red and Blue give 3=Red~7=Blue;
                            // GetTableSectionCustom later reads back only the part before each =.
                            ListMulti.Add(value.Key + "=" + value.Value);
                        });
                        if (ListMulti.Count() > 0)
                        {
                            currentValues.Add(f.Key, string.Join("~", ListMulti));
                        }

                        break;
                    // Text and Date fields end up here: the value is the Entry text or the date as
                    // dd.MM.yyyy.
                    default:
                        f.Value.ListValue.ForEach(value =>
                        {
                            currentValues.Add(f.Key, value.Value);
                        });
                        break;
                }


            });

            InitFilter = true;  // the presets are used until the user applies his own
            // Set before closing, so a later AppHeight change replays the closed state.
            drawerState = 0;
            // CloseDrawer returns as soon as its animations are queued, so the delay that follows
            // lets the slide-out finish before listeners react to Changed.
            await CloseDrawer();
            await Task.Delay((int)duration);
            Changed?.Invoke(this, currentValues.ToList());

            // Counts columns, not entries: a Multi column with three selected entries counts as 1.
            filterNumberControl.Text = currentValues.Count == 0 ? string.Empty : currentValues.Count.ToString();
        }
        
        
        /// <summary>
        /// Moves the drawer along with the handle while the finger drags. When the finger lifts, it
        /// snaps the drawer to a state chosen by where the drawer's top ended.
        /// </summary>
        private async void PanTap(object sender, PanUpdatedEventArgs e)
        {
            if (e.StatusType == GestureStatus.Running)
            {

                double originPan = 0;
                if (ContentPageFilter != null)
                {
                    // On Android, each update's TotalY is added to the current TranslationY. On
                    // other platforms only the change since the previous update is added, which
                    // lastTotalY tracks.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        originPan = (ContentPageFilter.TranslationY + e.TotalY);
                    }
                    else
                    {
                        // The first update of a gesture has no previous value, so its whole TotalY
                        // is used.
                        if (lastTotalY == 0)
                        {
                            originPan = (ContentPageFilter.TranslationY + e.TotalY);
                        }
                        else
                        {
                            originPan = (ContentPageFilter.TranslationY + (e.TotalY - lastTotalY));
                        }
                        lastTotalY = e.TotalY;




                    }
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A position of 0 or less is ignored, so dragging cannot lift the drawer
                        // above its untranslated position.
                        if (originPan > 0)
                        {

                            ContentPageFilter.TranslationY = originPan;
                            // The height shrinks as the top moves down, which keeps the bottom
                            // edge at the backdrop's bottom. Example: a backdrop of 800 with the
                            // top at 300 gives a height of 500.
                            ContentPageFilter.HeightRequest = (BoxViewBack.Height - originPan);
                        }
                    });




                }

            }
            if (e.StatusType == GestureStatus.Completed)
            {
                // Reset so that the next gesture starts without a previous value.
                lastTotalY = 0;
                var yT = ContentPageFilter.TranslationY;
                var height = AppHeight;
                var width = Application.Current.MainPage.Width;
                // Portrait is judged by comparing AppHeight with the page width. With AppHeight
                // 900: a top at 200 opens nearly full, a top at 400 or 500 returns to the middle,
                // and a top at 700 closes.
                if (height > width)
                {
                    if (yT < height / 3)
                    {
                        drawerState = 2;
                        await OpenDrawer();
                    }
                    else if ((yT < height / 2 && yT > height / 3) || (yT < height / 3 * 2 && yT > height / 2))
                    {
                        drawerState = 1;
                        await OpenDrawer();

                    }
                    else
                    {
                        drawerState = 0;
                        await CloseDrawer();
                    }
                }
                else
                {
                    // Landscape has two zones. With the top above a third of AppHeight, the drawer
                    // reopens in its current state; otherwise it closes.
                    if (yT < height / 3)
                    {
                        await OpenDrawer();
                    }
                    else
                    {
                        drawerState = 0;
                        await CloseDrawer();
                    }
                }



            }
        }
        /// <summary>
        /// TranslationY of the middle state. In portrait it is 40% of the page height (a page of
        /// 1000 gives 400), leaving the 60% that getMiddleHeightApp requests. In landscape it is 0.
        /// </summary>
        double getMiddleHeight()
        {
            var h = Application.Current.MainPage.Height;
            var w = Application.Current.MainPage.Width;
            if (h > w)
            {
                return h - (h * 0.6);
            }

            return 0;

        }
        /// <summary>
        /// Height the drawer requests when built: 60% of the page height in portrait (1000 gives
        /// 600), and -1 in landscape.
        /// </summary>
        double getMiddleHeightApp()
        {
            var h = Application.Current.MainPage.Height;
            var w = Application.Current.MainPage.Width;
            if (h > w)
            {
                return h * 0.6;
            }

            return -1;

        }

        /// <summary>
        /// TranslationY of the nearly full state: 10% of the page height in portrait (1000 gives
        /// 100), and 0 in landscape.
        /// </summary>
        double getMaxHeight()
        {
            var h = Application.Current.MainPage.Height;
            var w = Application.Current.MainPage.Width;
            if (h > w)
            {
                return h - (h * 0.9);
            }

            return 0;
        }
        /// <summary>
        /// TranslationY of the closed state: the larger page side. This pushes the drawer down by
        /// at least the page height in either orientation.
        /// </summary>
        double getMinHeight()
        {
            var h = Application.Current.MainPage.Height;
            var w = Application.Current.MainPage.Width;
            if (h > w)
            {
                return h;
            }
            else {

                return w;
            }


        }
        /// <summary>
        /// Replays the current state's animation without waiting for it. State 0 goes through
        /// CloseDrawer, so it also removes the drawer's gestures and buttons.
        /// </summary>
        private void UpdateDrawer()
        {
            switch (drawerState)
            {
                case 0:
                    CloseDrawer();
                    break;
                case 1:
                case 2:
                    OpenDrawer();
                    break;
            }

        }
        /// <summary>
        /// Shows the backdrop and fades it in over 10 ms. It then slides the drawer's top to the
        /// position of the state and stretches the drawer's height to fill the rest of the
        /// backdrop. State 1 uses the middle position; any other state uses the nearly full one.
        /// The work is queued on the main thread and never awaited, so the returned task completes
        /// before the animation does.
        /// </summary>
        async Task OpenDrawer()
        {
            double openY = drawerState == 1 ? getMiddleHeight() : getMaxHeight();

            Device.BeginInvokeOnMainThread(async () =>
         {
             BoxViewBack.IsVisible = true;

             var fade = new Animation();
             // Fades from the current opacity, so reopening while the backdrop is already visible
             // does not jump.
             fade.Add(0, 1, new Animation((v) => BoxViewBack.Opacity = v, BoxViewBack.Opacity, 1, Easing.SinIn));
             fade.Commit(this, "customAnimetion1", length: 10, easing: Easing.SinIn,
                 finished: (v1, d) =>
                 {
                     // Computed when the fade ends, from the backdrop's laid-out height. Example:
                     // a backdrop of 800 with openY 320 gives a height of 480.
                     var endY = BoxViewBack.Height - openY;
                     var h = new Animation();


                     h.Add(0, 1, new Animation((v) => ContentPageFilter.TranslationY = v, ContentPageFilter.TranslationY, openY, Easing.SinIn));
                     h.Add(0, 1, new Animation((v) => ContentPageFilter.HeightRequest = v, ContentPageFilter.Height, endY, Easing.SinIn));
                     h.Commit(this, "customAnimetion", length: duration, easing: Easing.SinIn);

                 }
                 );

         });

        }
        /// <summary>
        /// Backdrop tap command: closes the drawer without applying.
        /// </summary>
        private void CloseDrawerTap(object obj)
        {
            drawerState = 0;
            CloseDrawer();
        }
        /// <summary>
        /// Removes the drawer's gestures and buttons, hides the backdrop, then queues the fade-out
        /// and the slide down to getMinHeight together on the main thread. Like OpenDrawer, it
        /// returns before the animations end, which is why apply adds its own wait.
        /// </summary>
        async Task CloseDrawer()
        {
            DestroyFilter();
            Device.BeginInvokeOnMainThread(async () =>
            {
                BoxViewBack.IsVisible = false;
                await Task.WhenAll(
                     BoxViewBack.FadeTo(0, duration),
                     ContentPageFilter.TranslateTo(0, getMinHeight(), duration, Easing.SinIn)


                );
            });
           
        }

        #region filter
        /// <summary>
        /// Builds one column's section, a grey title bar above a value area, and fills dataFilter
        /// with the column's Id and type, the entries it offers (ListEntries) and those chosen at
        /// first (ListValue). The first value is the applied one for this Id or, while presets are
        /// allowed, the column's CurrentValue. Select and Multi build tappable rows, Date a label
        /// that opens a hidden DatePicker, and any other type a text Entry. The handlers attached
        /// here keep ListValue current while the drawer is open.
        /// </summary>
        DataFilter GetTableSectionCustom(CollectionColumn filterItem, Dictionary<string, string> currentValues, DataFilter dataFilter)
        {

            dataFilter.ID = filterItem.Id;
            dataFilter.Type = filterItem.Type;

            StackLayout layoutLine = new StackLayout { Orientation = StackOrientation.Vertical };
            StackLayout layoutLine1 = new StackLayout { Orientation = StackOrientation.Vertical };
            layoutLine1.Children.Add(new Frame
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BackgroundColor = Color.FromHex("#F4F4F4"),
                HasShadow = false,
                Content = new Label { Text = filterItem.Title, Margin = new Thickness(6, 2), FontSize = 16, TextColor = Color.FromHex("#A6A6A6") }
            });
            layoutLine.Children.Add(layoutLine1);
            var layoutValues = new StackLayout() { Orientation = StackOrientation.Vertical, Padding = new Thickness(5, 0) };
            layoutLine.Children.Add(layoutValues);
            // currentValues is null before the first apply; the comparison with true then fails
            // and value stays null.
            string value = currentValues?.ContainsKey(dataFilter.ID) == true ? currentValues[dataFilter.ID] : null;
            if ((value == null) && (filterItem.CurrentValue != null) && !InitFilter)
            {
                value = filterItem.CurrentValue;
            }
            switch (filterItem.Type)
            {
                case CollectionType.Select:

                    if (filterItem.Entries != null)
                    {
                        // One row per entry, in the order Entries yields them. The entry's Key
                        // identifies it, and its Value is the label shown.
                        foreach (KeyValuePair<string, string> entry in filterItem.Entries)
                        {
                            DataFilterEntries _ent = new DataFilterEntries();
                            var main = new StackLayout { Orientation = StackOrientation.Horizontal };

                            // Filled dot shown only while the entry is selected. It is the view
                            // that SetStatusElement toggles.
                            StackLayout status = new StackLayout
                            {
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                IsVisible = false,
                                Children =
                                {
                                    new Frame
                                    {
                                        HorizontalOptions = LayoutOptions.Center,
                                        VerticalOptions = LayoutOptions.Center,
                                        BorderColor = Color.FromHex("#D32F2F"),
                                        HasShadow = false,
                                        Margin = new Thickness(0),
                                        Padding = new Thickness(0),
                                        WidthRequest = 15,
                                        HeightRequest = 15,
                                        BackgroundColor = Color.FromHex("#D32F2F"),
                                        CornerRadius = 15 / 2f
                                    }
                                }
                            };
                            // active is the indicator SetStatusElement toggles for this entry;
                            // elem is the whole row.
                            _ent.active = status;

                            main.Children.Add(new Grid
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                                },
                                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                                Padding = new Thickness(5),
                                RowSpacing = 0,
                                Children =
                                {
                                    {
                                        new Label
                                        {
                                            Text = entry.Value,
                                            VerticalOptions = LayoutOptions.Center,
                                            HorizontalOptions = LayoutOptions.Start,
                                            TextColor = Color.Black
                                        }, 0, 0
                                    },
                                    {
                                        new StackLayout
                                        {
                                            VerticalOptions = LayoutOptions.CenterAndExpand,
                                            HeightRequest = 30,
                                            WidthRequest = 30,
                                            Children =
                                            {
                                                new Frame
                                                {
                                                    BorderColor = Color.FromHex("#D32F2F"),
                                                    Margin = new Thickness(0),
                                                    Padding = new Thickness(0),
                                                    WidthRequest = 30,
                                                    HeightRequest = 30,
                                                    CornerRadius = 15,
                                                    HasShadow = false,
                                                    Content = status
                                                }
                                            }
                                        }, 1, 0
                                    }
                                }
                            });

                            _ent.Key = entry.Key;
                            _ent.Value = entry.Value;
                            _ent.elem = main;
                          
                            // The entry whose key equals the stored value is preselected; a value
                            // that matches no key selects nothing.
                            if ((value != null) && (_ent.Key == value))
                            {
                                SetStatusElement(_ent.active, filterItem.Type, true);
                                dataFilter.ListValue.Add(_ent);

                            }
                            main.GestureRecognizers.Add(getTapItem(new KeyValuePair<DataFilterEntries, CollectionColumn>(_ent, filterItem)));

                            layoutValues.Children.Add(main);
                            // Every offered entry goes into ListEntries, so a tap can redraw all
                            // of the column's indicators.
                            dataFilter.ListEntries.Add(_ent);


                        }
                    }
                    break;
                case CollectionType.Multi:
                    if (filterItem.Entries != null)
                    {
                        var CurrentSelectMultiLList = new List<string>();
                        // Keeps only the key of each key=label pair. For example, 3=Red~7=Blue
                        // gives [3, 7].
                        if (!string.IsNullOrEmpty(value))
                        {
                            value.Split('~').ToList().ForEach(__f => CurrentSelectMultiLList.Add(__f.Split('=')[0]));
                        }
                        foreach (KeyValuePair<string, string> entry in filterItem.Entries)
                        {
                            DataFilterEntries _ent = new DataFilterEntries();
                            var stat = new StackLayout { Orientation = StackOrientation.Horizontal };

                            // Check mark shown while the entry is selected. The frame's
                            // CornerRadius of 2 makes a square box, unlike Select's ring.
                            StackLayout status = new StackLayout
                            {
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                IsVisible = false,
                                Children =
                                {
                                    new Image
                                    {
                                        Source = "check_mark.png",
                                        WidthRequest = 10,
                                        HeightRequest = 10,
                                        Aspect = Aspect.AspectFit,
                                        Margin = new Thickness(6)
                                    }
                                }
                            };
                            _ent.active = status;

                            stat.Children.Add(new Grid
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                                },
                                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                                Padding = new Thickness(5),
                                RowSpacing = 0,
                                Children =
                                {
                                    {
                                        new Label
                                        {
                                            Text = entry.Value,
                                            VerticalOptions = LayoutOptions.Center,
                                            HorizontalOptions = LayoutOptions.Start,
                                            TextColor = Color.Black
                                        }, 0, 0
                                    },
                                    {
                                        new StackLayout
                                        {
                                            VerticalOptions = LayoutOptions.CenterAndExpand,
                                            HeightRequest = 30,
                                            WidthRequest = 30,
                                            Children =
                                            {
                                                new Frame
                                                {
                                                    BorderColor = Color.FromHex("#D32F2F"),
                                                    Margin = new Thickness(0),
                                                    Padding = new Thickness(0),
                                                    WidthRequest = 30,
                                                    HeightRequest = 30,
                                                    CornerRadius = 2,
                                                    HasShadow = false,
                                                    Content = status
                                                }
                                            }
                                        }, 1, 0
                                    }
                                }
                            });

                            _ent.Key = entry.Key;
                            _ent.Value = entry.Value;
                            _ent.elem = stat;

                            // Entries are preselected by key, so a changed label does not lose the
                            // selection.
                            if (CurrentSelectMultiLList.Contains(_ent.Key))
                            {
                                SetStatusElement(_ent.active, filterItem.Type, true);
                                dataFilter.ListValue.Add(_ent);
                            }
                            stat.GestureRecognizers.Add(getTapItem(new KeyValuePair<DataFilterEntries, CollectionColumn>(_ent, filterItem)));
                            layoutValues.Children.Add(stat);
                            dataFilter.ListEntries.Add(_ent);
                        }

                    }

                    break;
                case CollectionType.Date:


                    DatePicker dt;
                    Label labelDate;
                    Image clearButton;
                    DataFilterEntries _entDate = new DataFilterEntries();
                    // The picker stays hidden. The label beside it shows the chosen date and opens
                    // the picker when tapped.
                    dt = new DatePicker()
                    {
                        Format = "dd.MM.yyyy",
                        StyleClass = new List<string> { "PrimaryColor", "Text" },
                        ClassId = filterItem.Id,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        IsVisible = false
                    };
                    labelDate = new Label()
                    {
                        Text = null,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = Color.Black,
                        HeightRequest = 30
                    };
                    clearButton = new Image()
                    {
                        Source = "clear_black.png",

                        IsVisible = false,
                        HeightRequest = 17,
                        Margin = 1
                    };

                    layoutValues.Children.Add(new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children =
                        {
                            new StackLayout()
                            {
                                Margin = new Thickness(0, 0), Padding = new Thickness(0), Spacing = 0,
                                Children =
                                {
                                    new Grid
                                    {
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                                        },
                                        RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                                        Padding = new Thickness(0),
                                        Margin = new Thickness(0),
                                        RowSpacing = 0,
                                        Children =
                                        {
                                            { labelDate, 0, 0 },
                                            { clearButton, 1, 0 }
                                        }
                                    },
                                    new BoxView() { BackgroundColor = Color.Black, HeightRequest = 1, Margin = new Thickness(0) },
                                    dt
                                }
                            }
                        }
                    });
                    var gestureTap1 = new TapGestureRecognizer();
                    gestureTap1.Tapped += (s, e) =>
                    {
                        // The hidden picker is focused to bring up its date dialog.
                        dt.Focus();

                    };
                    var gestureTap2 = new TapGestureRecognizer();
                    // Tapping the clear image empties the field without changing the picker's
                    // date.
                    gestureTap2.Tapped += (s, e) =>
                    {
                        labelDate.Text = null;
                        clearButton.IsVisible = false;
                        dataFilter.ListValue.Clear();
                        OnVisibleCloseButton();
                    };
                    labelDate.GestureRecognizers.Add(gestureTap1);
                    clearButton.GestureRecognizers.Add(gestureTap2);
                    // For a Date field, active is the label and elem is the clear image: the pair
                    // that SetStatusElement resets.
                    _entDate.Key = dataFilter.ID;
                    _entDate.active = labelDate;
                    _entDate.elem = clearButton;


                    // Shared by both events, so either one writes the picked date to the label and
                    // makes it the field's only value.
                    EventHandler<EventArgs> dateSelected = (s, e) => {
                        labelDate.Text = (s as DatePicker).Date.ToString("dd.MM.yyyy");
                        clearButton.IsVisible = true;
                        _entDate.Value = (s as DatePicker).Date.ToString("dd.MM.yyyy");
                        dataFilter.ListValue.Clear();
                        dataFilter.ListValue.Add(_entDate);
                        OnVisibleCloseButton();
                    };
                    dt.DateSelected += (s, e) => dateSelected(s, e);
                    dt.Unfocused += (s, e) => dateSelected(s, e);  // the picker's dialog closed: its date too when it is unchanged (today, or the one cleared)
                    DateTime temp;
                    // A stored value is restored only if it has exactly the dd.MM.yyyy form;
                    // anything else leaves the field empty.
                    if (!string.IsNullOrEmpty(value) && DateTime.TryParseExact(value, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out temp))
                    {
                        dt.Date = temp;
                        labelDate.Text = temp.ToString("dd.MM.yyyy");
                        clearButton.IsVisible = true;
                        _entDate.Value = temp.ToString("dd.MM.yyyy");
                        dataFilter.ListValue.Clear();
                        dataFilter.ListValue.Add(_entDate);
                        OnVisibleCloseButton();
                    }
                    // A Date field has a single entry, and that entry stands for the whole field.
                    dataFilter.ListEntries.Add(_entDate);
                    break;
                default:





                    // Any type other than Select, Multi and Date is free text. On iOS, PumpedEntry
                    // is used instead of Entry.
                    Entry _e;
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        _e = new PumpedEntry
                        {
                            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                            TextColor = Color.Black,
                        };
                    }
                    else
                    {
                        _e = new Entry
                        {
                            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                            TextColor = Color.Black,
                        };
                    }

                    DataFilterEntries _entE = new DataFilterEntries();

                    _entE.active = _e;
                    _entE.Key = dataFilter.ID;
                    _entE.Value = null;
                    _entE.elem = _e;
                    // Text is set before the TextChanged handler is attached, so the first value
                    // is added to ListValue here rather than by the handler.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _e.Text = value;
                        _entE.Value = value;
                        dataFilter.ListValue.Add(_entE);
                    }
                    layoutValues.Children.Add(new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children = {
                    _e
                    }
                    });

                    _e.TextChanged += (s, e) =>
                    {

                        // Text that is only whitespace counts as empty and clears the value; any
                        // other text replaces it.
                        if (!string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrWhiteSpace(e.NewTextValue))
                        {
                            _entE.Value = e.NewTextValue;
                            dataFilter.ListValue.Clear();
                            dataFilter.ListValue.Add(_entE);
                        }
                        else
                        {
                            dataFilter.ListValue.Clear();
                        }
                        OnVisibleCloseButton();



                    };
                    break;
            }


            // The caller adds View to the filter panel and adds this DataFilter to FilterFields.
            dataFilter.View = layoutLine;
            return dataFilter;
        }

        /// <summary>
        /// Shows the reset button when any field has a value and splits the row evenly between the
        /// two buttons; otherwise it hides reset and lets apply fill the row. It needs the
        /// FilterFields and buttons that BuildFilter creates.
        /// </summary>
        void OnVisibleCloseButton()
        {
            bool b = false;

            // One field with at least one value is enough.
            FilterFields.ToList().ForEach((_e) =>
           {
               if(_e.Value.ListValue.Count > 0)
               {
                   b = true;
               }
               

            });
            if (b)
            {
                buttonClose.IsVisible = true;
                FlexLayout.SetBasis(buttonApply, new FlexBasis(.49f, true));
            }
            else
            {
                buttonClose.IsVisible = false;
                FlexLayout.SetBasis(buttonApply, new FlexBasis(.98f, true));
            }
        }

        /// <summary>
        /// Updates one field's view on the main thread. For Select and Multi it shows or hides the
        /// indicator according to status. For Date and text it only clears and ignores status: it
        /// empties the Date label and hides its clear image el, or sets the Entry text to null.
        /// elem must have the view type that the column's type implies, as GetTableSectionCustom
        /// builds it.
        /// </summary>
        void SetStatusElement(Element elem, CollectionType type, bool status, Element el = null)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (type)
                {
                    case CollectionType.Select:
                        (elem as StackLayout).IsVisible = status;

                        break;
                    case CollectionType.Date:
                        (elem as Label).Text = null;
                        if (el != null)
                        {
                            (el as Image).IsVisible = false;
                        }
                        break;
                    case CollectionType.Multi:
                        (elem as StackLayout).IsVisible = status;
                        break;
                    default:
                        (elem as Entry).Text = null;
                        break;
                }
            });
        }
        #endregion
    }
}
