/*
 * Declares the RefreshObject (Element) and DataObject (string) bindable properties, both
 * defaulting to null. It also declares the private fields for the tab frames, underline boxes,
 * month, weekday and day labels, and the month, week, day and main stacks that the rest of the
 * page works with.
 */
using Xamarin.Forms;

namespace PriteTro.Controls
{
    // The bindable properties and the named views of CalendarEventPage (InitializeComponent fills the views).
    public partial class CalendarEventPage
    {
        public static readonly BindableProperty RefreshObjectProperty =
            BindableProperty.Create(nameof(RefreshObject), typeof(Element), typeof(CalendarEventPage), null);

        public static readonly BindableProperty DataObjectProperty =
            BindableProperty.Create(nameof(DataObject), typeof(string), typeof(CalendarEventPage), null);

        private Frame Tab1, Tab2, Tab3;
        private BoxView lineMonth, lineWeek, lineDay;
        private Label month1, month2, month3, difDay, curMonthName;
        private Label WeekDay1, WeekDay2, WeekDay3, WeekDay4, WeekDay5, WeekDay6, WeekDay7;
        private Label day1, day2, day3, day4, day5, day6, day7;
        private StackLayout StackMonth, StackWeek, StackDay, MainStack;
    }
}
