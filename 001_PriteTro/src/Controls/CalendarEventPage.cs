/*
 * A three-tab calendar control that shows a month, week or day strip and loads that period's
 * events in the background. Each Build method moves the shared anchor dates, relabels its strip,
 * stamps timeRequest and calls SendData. SendData waits one second and goes on only if no newer
 * build has run since. It then reads the collection id from DataObject and sends the period's
 * start and end through CollectionTools.ExecuteCollection. On the main thread it puts the first
 * returned "aEvents" array into RefreshObject's binding context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using PriteTro.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarEventPage : ContentView
    {
        /// <summary>
        /// Element whose BindingContext receives the fetched events; SendData passes its current
        /// context, cast as CellDynamicBinding, to CollectionTools.UpdateContext.
        /// </summary>
        public Element RefreshObject
        {
            get { return (Element)GetValue(RefreshObjectProperty); }
            set { SetValue(RefreshObjectProperty, value); }
        }

        /// <summary>
        /// JSON text read by SendData on every fetch; the request is only sent when it has string
        /// properties "idCollection" and "refresh".
        /// </summary>
        public string DataObject
        {
            get { return (string)GetValue(DataObjectProperty); }
            set { SetValue(DataObjectProperty, value); }
        }

        /// <summary>
        /// The setter calls ChangeTab, so every assignment also updates visibility and header
        /// colours; 1 is month, 2 is week, 3 is day.
        /// </summary>
        private int CurrentTab
        {
            get { return _currentTab; }
            set
            {
                _currentTab = value;
                ChangeTab();
            }
        }

        /// <summary>
        /// Maps each tab number to its header view; WorkTabs fills it and each header's tap
        /// recognizer carries its own entry.
        /// </summary>
        public Dictionary<int, View> _tabs = new Dictionary<int, View>();

        /// <summary>
        /// Anchor dates shared by the three views; every Build method overwrites all three, so
        /// switching tabs reopens near the last shown period.
        /// </summary>
        public DateTime curMonth = DateTime.Today;
        public DateTime curWeek = DateTime.Today;
        public DateTime curDay = DateTime.Today;

        /// <summary>
        /// Stamp of the latest build; SendData compares it after its delay to drop superseded
        /// requests.
        /// </summary>
        public DateTime timeRequest = DateTime.UtcNow;

        TextInfo ti = CultureInfo.CurrentCulture.TextInfo;
        int _currentTab = 2;

        public CalendarEventPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent because ChangeTab touches the named XAML elements.
            CurrentTab = 2;
            WorkTabs();
            BuildWeek(0);
            setStyle();
        }

        private void WorkTabs()
        {
            {
                // Dictionary.Add throws on a repeated key, so WorkTabs can only run once per
                // instance.
                _tabs.Add(1, Tab1);
                _tabs.Add(2, Tab2);
                _tabs.Add(3, Tab3);
                foreach (var elem in _tabs)
                {
                    elem.Value.GestureRecognizers.Add(CreateTabTap(elem));
                }
            }
        }
        
        public TapGestureRecognizer CreateTabTap(KeyValuePair<int, View> elem)
        {
            var _tap = new TapGestureRecognizer();
            // The pair rides on CommandParameter so SelectTab can recover the tab number from the
            // tapped view.
            _tap.CommandParameter = elem;
            _tap.Tapped += SelectTab;
            return _tap;
        }

        public async void SelectTab(object data, EventArgs e)
        {
            if (data is View elem)
            {
                // Reads recognizer index 0, which relies on the tab tap being the first recognizer
                // added to each header.
                var command = ((TapGestureRecognizer)elem.GestureRecognizers[0]).CommandParameter;
                if (command != null && command is KeyValuePair<int, View>)
                {
                    KeyValuePair<int, View> _key = (KeyValuePair<int, View>)command;
                    // Switches the visible panel first, then rebuilds that view with offset 0
                    // around the anchors left by the last build of any view.
                    CurrentTab = _key.Key;
                    switch (_key.Key)
                    {
                        case 1:
                            BuildMonth(0);
                            break;
                        case 2:
                            BuildWeek(0);
                            break;
                        case 3:
                            BuildDay(0);
                            break;
                    }
                }
            }
        }

        private void ChangeTab()
        {
            StackMonth.IsVisible = (_currentTab == 1 ? true : false);
            StackWeek.IsVisible = (_currentTab == 2 ? true : false);
            StackDay.IsVisible = (_currentTab == 3 ? true : false);
            // The separator line shows under the inactive tabs and hides under the active one.
            lineDay.IsVisible = !(_currentTab == 3 ? true : false);
            lineWeek.IsVisible = !(_currentTab == 2 ? true : false);
            lineMonth.IsVisible = !(_currentTab == 1 ? true : false);
            Tab1.BackgroundColor = (_currentTab == 1 ? Color.White : TabGray);
            Tab2.BackgroundColor = (_currentTab == 2 ? Color.White : TabGray);
            Tab3.BackgroundColor = (_currentTab == 3 ? Color.White : TabGray);
        }
        private void PrevDay(object sender, EventArgs e)
        {
            BuildDay(-1);
        }

        private void NextDay(object sender, EventArgs e)
        {
            BuildDay(1);
        }
        /// <summary>
        /// i of 1 or -1 moves one day; any other value rebuilds around curDay unchanged.
        /// </summary>
        private void BuildDay(int i)
        {
            var day = curDay;
            if (i == 1)
            {
                day = day.AddDays(1);
            }
            else if (i == -1)
            {
                day = day.AddDays(-1);
            }

            // Seven labels with the current day in the middle, day4; for example a current day of
            // the 14th gives 11 through 17.
            day1.Text = day.AddDays(-3).ToString("dd");
            day2.Text = day.AddDays(-2).ToString("dd");
            day3.Text = day.AddDays(-1).ToString("dd");
            day4.Text = day.ToString("dd");
            day5.Text = day.AddDays(1).ToString("dd");
            day6.Text = day.AddDays(2).ToString("dd");
            day7.Text = day.AddDays(3).ToString("dd");
            // Title uses the culture's year-month pattern, title-cased.
            curMonthName.Text = ti.ToTitleCase(day.ToString("Y"));
            curDay = day;
            curMonth = day;
            curWeek = day;

            timeRequest = DateTime.UtcNow;
            SendData(3);
        }


        private void PrevMonth(object sender, EventArgs e)
        {
            BuildMonth(-1);
        }

        private void NextMonth(object sender, EventArgs e)
        {
            BuildMonth(1);
        }

        private void BuildMonth(int i)
        {
            // Starts one month back so the three labels read previous, current and next; for
            // example with curMonth in March and i = 1, day becomes March, the labels are March to
            // May, and curMonth becomes April.
            var day = curMonth.AddMonths(-1);
            if (i == 1)
            {
                day = day.AddMonths(1);
            }
            else if (i == -1)
            {
                day = day.AddMonths(-1);
            }

            month1.Text = ti.ToTitleCase(day.ToString("Y"));
            month2.Text = ti.ToTitleCase(day.AddMonths(1).ToString("Y"));
            month3.Text = ti.ToTitleCase(day.AddMonths(2).ToString("Y"));

            curMonth = day.AddMonths(1);
            // The day and week anchors start at the first of the middle month.
            curDay = new DateTime(curMonth.Year, curMonth.Month, 1);
            curWeek = curDay;
            timeRequest = DateTime.UtcNow;
            SendData(1);
        }

        private void BuildWeek(int i)
        {
            var day = curWeek;
            if (i == 1)
            {
                day = curWeek.AddDays(7);
            }
            else if (i == -1)
            {
                day = curWeek.AddDays(-7);
            }
            // Steps back to Monday; a Thursday the 14th becomes Monday the 11th, and the labels
            // run 11 to 17.
            if (day.DayOfWeek != DayOfWeek.Monday)
            {
                while (day.DayOfWeek != DayOfWeek.Monday)
                {
                    day = day.AddDays(-1);
                }
            }


            WeekDay1.Text = day.AddDays(0).ToString("dd.MM");
            WeekDay2.Text = day.AddDays(1).ToString("dd.MM");
            WeekDay3.Text = day.AddDays(2).ToString("dd.MM");
            WeekDay4.Text = day.AddDays(3).ToString("dd.MM");
            WeekDay5.Text = day.AddDays(4).ToString("dd.MM");
            WeekDay6.Text = day.AddDays(5).ToString("dd.MM");
            WeekDay7.Text = day.AddDays(6).ToString("dd.MM");

            // Header text for the range, Monday through Sunday.
            difDay.Text = day.ToString("dd.MM") + " - " + day.AddDays(6).ToString("dd.MM");

            curWeek = day;
            curDay = day;
            curMonth = day;

            timeRequest = DateTime.UtcNow;
            SendData(2);
        }

        private void PrevWeek(object sender, EventArgs e)
        {
            BuildWeek(-1);
        }

        private void NextWeek(object sender, EventArgs e)
        {
            BuildWeek(1);
        }

        private void SendData(int i)
        {
            // Runs on a pool thread; the one-second delay plus the stamp check means only the last
            // of several quick taps sends a request.
            Task.Run(async () =>
            {
                DateTime startDate = timeRequest;
                await Task.Delay(1000);
                // Any later Build call replaces timeRequest, so this older task exits without
                // fetching.
                if (timeRequest == startDate)
                {
                    JsonDocument doc = JsonDocument.Parse(DataObject);
                    if (doc.RootElement.TryGetProperty("idCollection", out JsonElement _idCollection))
                    {
                        if (doc.RootElement.TryGetProperty("refresh", out JsonElement _refresh))
                        {
                            if (_idCollection.ValueKind == JsonValueKind.String && _refresh.ValueKind == JsonValueKind.String)
                            {
                                // An i outside 1 to 3 leaves both ends at the current time.
                                DateTime _start = DateTime.Now;
                                DateTime _end = DateTime.Now;
                                if (i == 1)
                                {
                                    // The end is exclusive: month from the 1st to the 1st of the
                                    // next month, week Monday to the next Monday, day to the next
                                    // day.
                                    _start = new DateTime(curMonth.Year,curMonth.Month,1);
                                    _end = _start.AddMonths(1);
                                }
                                else if (i == 2)
                                {
                                    _start = curWeek;
                                    _end = curWeek.AddDays(7);
                                }
                                else if (i == 3)
                                {
                                    _start = curDay;
                                    _end = curDay.AddDays(1);
                                }
                                // The body is "data=" plus Base64 of the UTF-8 text holding start
                                // and end in dd.MM.yyyy form.
                                string _text = "data=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                                    "{" +
                                    "'start' : '" + _start.ToString("dd.MM.yyyy") + "'" +
                                    ", 'end' : '" + _end.ToString("dd.MM.yyyy") + "'" +
                                    "}"));
                                // The throbber is hidden again after the try block, on both
                                // success and caught failure.
                                MainPage.DoThrobber(true);
                                try
                                {
                                    var body = await CollectionTools.ExecuteCollection(_idCollection.ToString(), _text).ConfigureAwait(false);
                                    // An empty or null body is treated as an empty data array, so
                                    // nothing is updated.
                                    if (JsonDocument.Parse(String.IsNullOrEmpty(body) ? "{\"data\":[]}" : body).RootElement.TryGetProperty("data", out JsonElement _data))
                                    {
                                        if (_data.ValueKind == JsonValueKind.Array)
                                        {
                                            foreach (JsonElement lvl1 in _data.EnumerateArray())
                                            {
                                                if (lvl1.TryGetProperty("aEvents", out JsonElement events))
                                                {
                                                    if (events.ValueKind == JsonValueKind.Array)
                                                    {
                                                        // The binding context is changed on the main thread
                                                        // because this code runs inside Task.Run.
                                                        Device.BeginInvokeOnMainThread(() =>
                                                        {
                                                            RefreshObject.BindingContext = CollectionTools.UpdateContext("aEvents", events.ToString(), (RefreshObject.BindingContext as CellDynamicBinding));

                                                        });
                                                        // Only the first element holding an "aEvents" array
                                                        // is applied; later ones are ignored.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)  // a failed call or a reply that is not JSON
                                {
                                    Services.Tools.DisplayError(ex.Message);
                                }
                                MainPage.DoThrobber(false);
                            }
                        }
                    }
                }
            });
        }



        private void setStyle()
        {
            // Only when the device model string matches exactly does the centre day label get the
            // Title named font size.
            if (DeviceInfo.Model == "iPhone12,8")
            {
                day4.FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label));
            }
        }
    }
}
