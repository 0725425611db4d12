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
        public Element RefreshObject
        {
            get { return (Element)GetValue(RefreshObjectProperty); }
            set { SetValue(RefreshObjectProperty, value); }
        }

        public string DataObject
        {
            get { return (string)GetValue(DataObjectProperty); }
            set { SetValue(DataObjectProperty, value); }
        }

        private int CurentTab
        {
            get { return _curentTab; }
            set
            {
                _curentTab = value;
                ChangeTab();
            }
        }

        public Dictionary<int, View> _tabs = new Dictionary<int, View>();

        public DateTime curMonth = DateTime.Today;
        public DateTime curWeek = DateTime.Today;
        public DateTime curDay = DateTime.Today;

        public DateTime timeRequest = DateTime.UtcNow;

        TextInfo ti = CultureInfo.CurrentCulture.TextInfo;
        int _curentTab = 2;

        public CalendarEventPage()
        {
            InitializeComponent();
            CurentTab = 2;
            WorkTabs();
            BuildWeek(0);
            setStyle();
        }

        private void WorkTabs()
        {
            {
                _tabs.Add(1, Tab1);
                _tabs.Add(2, Tab2);
                _tabs.Add(3, Tab3);
                foreach (var elem in _tabs)
                {
                    elem.Value.GestureRecognizers.Add(s1(elem));
                }
            }
        }
        
        public TapGestureRecognizer s1(KeyValuePair<int, View> elem)
        {
            var _tap = new TapGestureRecognizer();
            _tap.CommandParameter = elem;
            _tap.Tapped += SelectTab;
            return _tap;
        }

        public async void SelectTab(object data, EventArgs e)
        {
            if (data is View elem)
            {
                var command = ((TapGestureRecognizer)elem.GestureRecognizers[0]).CommandParameter;
                if (command != null && command is KeyValuePair<int, View>)
                {
                    KeyValuePair<int, View> _key = (KeyValuePair<int, View>)command;
                    CurentTab = _key.Key;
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
            StackMonth.IsVisible = (_curentTab == 1 ? true : false);
            StackWeek.IsVisible = (_curentTab == 2 ? true : false);
            StackDay.IsVisible = (_curentTab == 3 ? true : false);
            lineDay.IsVisible = !(_curentTab == 3 ? true : false);
            lineWeek.IsVisible = !(_curentTab == 2 ? true : false);
            lineMonth.IsVisible = !(_curentTab == 1 ? true : false);
            Tab1.BackgroundColor = (_curentTab == 1 ? Color.White : TabGray);
            Tab2.BackgroundColor = (_curentTab == 2 ? Color.White : TabGray);
            Tab3.BackgroundColor = (_curentTab == 3 ? Color.White : TabGray);
        }
        private void PrevDay(object sender, EventArgs e)
        {
            BuildDay(-1);
        }

        private void NextDay(object sender, EventArgs e)
        {
            BuildDay(1);
        }
        private void BuildDay(int i)
        {
            var _curDayGlobal = curDay;
            if (i == 1)
            {
                _curDayGlobal = _curDayGlobal.AddDays(1);
            }
            else if (i == -1)
            {
                _curDayGlobal = _curDayGlobal.AddDays(-1);
            }

            day1.Text = _curDayGlobal.AddDays(-3).ToString("dd");
            day2.Text = _curDayGlobal.AddDays(-2).ToString("dd");
            day3.Text = _curDayGlobal.AddDays(-1).ToString("dd");
            day4.Text = _curDayGlobal.ToString("dd");
            day5.Text = _curDayGlobal.AddDays(1).ToString("dd");
            day6.Text = _curDayGlobal.AddDays(2).ToString("dd");
            day7.Text = _curDayGlobal.AddDays(3).ToString("dd");
            curMonthName.Text = ti.ToTitleCase(_curDayGlobal.ToString("Y"));
            curDay = _curDayGlobal;
            curMonth = _curDayGlobal;
            curWeek = _curDayGlobal;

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
            var _curDayGlobal = curMonth.AddMonths(-1);
            if (i == 1)
            {
                _curDayGlobal = _curDayGlobal.AddMonths(1);
            }
            else if (i == -1)
            {
                _curDayGlobal = _curDayGlobal.AddMonths(-1);
            }

            month1.Text = ti.ToTitleCase(_curDayGlobal.ToString("Y"));
            month2.Text = ti.ToTitleCase(_curDayGlobal.AddMonths(1).ToString("Y"));
            month3.Text = ti.ToTitleCase(_curDayGlobal.AddMonths(2).ToString("Y"));

            curMonth = _curDayGlobal.AddMonths(1);
            curDay = new DateTime(curMonth.Year, curMonth.Month, 1);
            curWeek = curDay;
            timeRequest = DateTime.UtcNow;
            SendData(1);
        }

        private void BuildWeek(int i)
        {
            var _curDayGlobal = curWeek;
            if (i == 1)
            {
                _curDayGlobal = curWeek.AddDays(7);
            }
            else if (i == -1)
            {
                _curDayGlobal = curWeek.AddDays(-7);
            }
            if (_curDayGlobal.DayOfWeek != DayOfWeek.Monday)
            {
                while (_curDayGlobal.DayOfWeek != DayOfWeek.Monday)
                {
                    _curDayGlobal = _curDayGlobal.AddDays(-1);
                }
            }


            WeekDay1.Text = _curDayGlobal.AddDays(0).ToString("dd.MM");
            WeekDay2.Text = _curDayGlobal.AddDays(1).ToString("dd.MM");
            WeekDay3.Text = _curDayGlobal.AddDays(2).ToString("dd.MM");
            WeekDay4.Text = _curDayGlobal.AddDays(3).ToString("dd.MM");
            WeekDay5.Text = _curDayGlobal.AddDays(4).ToString("dd.MM");
            WeekDay6.Text = _curDayGlobal.AddDays(5).ToString("dd.MM");
            WeekDay7.Text = _curDayGlobal.AddDays(6).ToString("dd.MM");

            difDay.Text = _curDayGlobal.ToString("dd.MM") + " - " + _curDayGlobal.AddDays(6).ToString("dd.MM");

            curWeek = _curDayGlobal;
            curDay = _curDayGlobal;
            curMonth = _curDayGlobal;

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
            Task.Run(async () =>
            {
                DateTime startDate = timeRequest;
                await Task.Delay(1000);
                if (timeRequest == startDate)
                {
                    JsonDocument doc = JsonDocument.Parse(DataObject);
                    if (doc.RootElement.TryGetProperty("idCollection", out JsonElement _idCollection))
                    {
                        if (doc.RootElement.TryGetProperty("refresh", out JsonElement _refresh))
                        {
                            if (_idCollection.ValueKind == JsonValueKind.String && _refresh.ValueKind == JsonValueKind.String)
                            {
                                DateTime _start = DateTime.Now;
                                DateTime _end = DateTime.Now;
                                if (i == 1)
                                {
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
                                string _text = "data=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                                    "{" +
                                    "'start' : '" + _start.ToString("dd.MM.yyyy") + "'" +
                                    ", 'end' : '" + _end.ToString("dd.MM.yyyy") + "'" +
                                    "}"));
                                MainPage.DoThrobber(true);
                                try
                                {
                                    var body = await CollectionTools.ExecuteCollection(_idCollection.ToString(), _text).ConfigureAwait(false);
                                    if (JsonDocument.Parse(String.IsNullOrEmpty(body) ? "{\"data\":[]}" : body).RootElement.TryGetProperty("data", out JsonElement _data))
                                    {
                                        if (_data.ValueKind == JsonValueKind.Array)
                                        {
                                            foreach (JsonElement lvl1 in _data.EnumerateArray())
                                            {
                                                if (lvl1.TryGetProperty("aEvents", out JsonElement _Date))
                                                {
                                                    if (_Date.ValueKind == JsonValueKind.Array)
                                                    {
                                                        Device.BeginInvokeOnMainThread(() =>
                                                        {
                                                            RefreshObject.BindingContext = CollectionTools.UpdateContext("aEvents", _Date.ToString(), (RefreshObject.BindingContext as CellDynamicBinding));

                                                        });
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
            if (DeviceInfo.Model == "iPhone12,8")
            {
                day4.FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label));
            }
        }
    }
}
