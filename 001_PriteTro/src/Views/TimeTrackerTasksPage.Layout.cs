/*
 * Builds the time tracker's three-page carousel in code: a project list, a task list for the
 * chosen project, and a page for recording time on the chosen task. Most controls bind by property
 * name to the page's binding context, such as Projects, CurrentTasks, SelectedTask and the
 * interval dates. A few bind to the page itself or to ProjectsList instead. The pages are added in
 * order, so carousel positions 0, 1 and 2 are projects, tasks and entry. Two row builders supply
 * the date and time inputs, and the device idiom picks between them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.Properties;
using PriteTro.DataObjects;
using PriteTro.DataSources;
using PriteTro.Helpers;
using Xamarin.Essentials;
using System.Runtime.CompilerServices;
using SkiaSharp.Views.Forms;
using PriteTro.Controls;
using PriteTro.Converters;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TimeTrackerTasksPage : PumpedCarouselPage
	{
        private TimeTrackerTasksPage TimeTrackerTasksInstance;
        private PumpedEntry ProjectSearchEntry;
        private ListView ProjectsList;
        private PumpedEntry TaskSearchEntry;
        private ListView TaskList;
        private StackLayout StopwatchControls;
        private StackLayout IntervalControls;
        private PumpedEntry IntervalDateSelectFrom;
        private PumpedEntry IntervalDateSelectTo;
        private Button IntervalDoButton;
        private Button IntervalDoDeleteButton;

        /// <summary>
        /// Creates every control and wires every handler, so the fields above stay null until this
        /// runs. The resource dictionary is replaced outright, and the converters are both
        /// registered under keys and passed directly to the bindings built here.
        /// </summary>
        private void InitializeComponent()
        {
            var notBool = new NotBoolConverter();
            var yesBool = new BoolConverter();
            var dateDisplay = new DateDisplayConverter();
            var timeDisplay = new TimeDisplayConverter();
            var placeholderColor = Color.FromHex("#79C0F7");
            var separatorColor = Color.Transparent;

            var pageStyle = new Style(typeof(ContentPage));
            pageStyle.Setters.Add(new Setter { Property = Page.PaddingProperty, Value = new Thickness(5) });

            Resources = new ResourceDictionary();
            Resources.Add("TextColor", Color.White);
            Resources.Add("PlaceholderColor", placeholderColor);
            Resources.Add("SeparatorColor", separatorColor);
            Resources.Add(pageStyle);
            Resources.Add("NotBool", notBool);
            Resources.Add("YesBool", yesBool);
            Resources.Add("DateDisplay", dateDisplay);
            Resources.Add("TimeDisplay", timeDisplay);

            TimeTrackerTasksInstance = this;
            SetBinding(TitleProperty, new Binding("CurrentPage.Title", source: this));
            Padding = new Thickness(10);
            StyleClass = new List<string> { "PrimaryColor" };

            var blankTemplate = (ControlTemplate)Application.Current.Resources["BBarTemplateBlank"];

            // Project selection
            ProjectSearchEntry = new PumpedEntry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = Word("SearchPlaceholder"),
                StyleClass = new List<string> { "TextColor" },
                PlaceholderColor = placeholderColor
            };
            ProjectSearchEntry.SetValue(PumpedEntry.ImageProperty, "search_white");
            ProjectSearchEntry.SetValue(PumpedEntry.ImageAlignProperty, PumpedEntry.ImageAlignment.Right);
            ProjectSearchEntry.SetBinding(Entry.TextProperty, "ProjectSearchString");
            ProjectSearchEntry.TextChanged += ProjectSearchEntry_Completed;

            ProjectsList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                IsPullToRefreshEnabled = true,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("Key"),
                SelectionMode = ListViewSelectionMode.Single,
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
                SeparatorColor = separatorColor,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                GroupHeaderTemplate = new DataTemplate(LoadProjectGroupHeaderTemplate),
                ItemTemplate = new DataTemplate(LoadProjectItemTemplate)
            };
            ProjectsList.SetBinding(ListView.ItemsSourceProperty, "Projects");
            ProjectsList.SetBinding(ListView.RefreshCommandProperty, "RefreshProjects");
            ProjectsList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing", BindingMode.OneWay);

            var projectsEmptyLabel = new Label
            {
                Text = Word("Empty"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            projectsEmptyLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ItemsSource", converter: notBool, source: ProjectsList));

            var projectPage = new ContentPage
            {
                StyleClass = new List<string> { "PrimaryColor" },
                Title = Word("Time_SelectProject"),
                Padding = new Thickness(20),
                ControlTemplate = blankTemplate,
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 20,
                    Children = { ProjectSearchEntry, projectsEmptyLabel, ProjectsList }
                }
            };
            Children.Add(projectPage);

            // Task selection
            var selectedProjectLabel = new Label { StyleClass = new List<string> { "Text", "HeaderText" } };
            selectedProjectLabel.SetBinding(Label.TextProperty, new Binding("SelectedItem", source: ProjectsList));

            TaskSearchEntry = new PumpedEntry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = Word("SearchPlaceholder"),
                StyleClass = new List<string> { "Text" },
                PlaceholderColor = placeholderColor
            };
            TaskSearchEntry.SetValue(PumpedEntry.ImageProperty, "search_white");
            TaskSearchEntry.SetValue(PumpedEntry.ImageAlignProperty, PumpedEntry.ImageAlignment.Right);
            TaskSearchEntry.SetBinding(Entry.TextProperty, "TaskSearchString");
            TaskSearchEntry.TextChanged += TaskSearchEntry_Completed;

            TaskList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                IsPullToRefreshEnabled = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
                BackgroundColor = Color.Transparent,
                SeparatorColor = separatorColor,
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding("Key"),
                GroupHeaderTemplate = new DataTemplate(LoadTaskGroupHeaderTemplate),
                ItemTemplate = new DataTemplate(LoadTaskItemTemplate)
            };
            TaskList.SetBinding(ListView.ItemsSourceProperty, "CurrentTasks");
            TaskList.SetBinding(ListView.RefreshCommandProperty, "RefreshTasks");
            TaskList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing", BindingMode.OneWay);

            var tasksEmptyLabel = new Label
            {
                Text = Word("Empty"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            tasksEmptyLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ItemsSource", converter: notBool, source: TaskList));

            var taskListLayout = new StackLayout { Children = { TaskList } };
            taskListLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedItem.Id", converter: yesBool, source: ProjectsList));

            var taskPage = new ContentPage
            {
                Title = Word("Time_SelectTask"),
                Padding = new Thickness(20),
                StyleClass = new List<string> { "PrimaryColor" },
                ControlTemplate = blankTemplate,
                Content = new StackLayout
                {
                    Children = { selectedProjectLabel, TaskSearchEntry, tasksEmptyLabel, taskListLayout }
                }
            };
            Children.Add(taskPage);

            // Time entry
            var noTaskLabel = new Label
            {
                Text = Word("Empty"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            noTaskLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedTask", converter: notBool));

            var taskNameLabel = new Label { StyleClass = new List<string> { "Text", "HeaderText" } };
            taskNameLabel.SetBinding(Label.TextProperty, "SelectedTask.Name");

            var descriptionEntry = new PumpedEntry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = Word("Description"),
                StyleClass = new List<string> { "Text" },
                PlaceholderColor = placeholderColor
            };
            descriptionEntry.SetBinding(Entry.TextProperty, "TaskEditDescription", BindingMode.TwoWay);

            var startButton = new ImageButton
            {
                Source = "tt_play_white.png",
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 60,
                WidthRequest = 60,
                BackgroundColor = Color.Transparent
            };
            startButton.Clicked += StartTask_Clicked;

            StopwatchControls = new StackLayout
            {
                Padding = new Thickness(0),
                Children = { startButton }
            };
            StopwatchControls.SetBinding(VisualElement.IsVisibleProperty, "StopWatchControls");

            IntervalDateSelectFrom = new PumpedEntry();
            IntervalDateSelectTo = new PumpedEntry();

            var desktopPickers = new StackLayout
            {
                Spacing = 10,
                Children =
                {
                    CreateIntervalRow(IntervalDateSelectFrom, "IntervalDateFrom", "IntervalTimeFrom", dateDisplay, timeDisplay),
                    CreateIntervalRow(IntervalDateSelectTo, "IntervalDateTo", "IntervalTimeTo", dateDisplay, timeDisplay)
                }
            };

            var endPickerRow = CreatePickerRow("IntervalDateTo", "IntervalTimeTo");
            endPickerRow.BackgroundColor = Color.Transparent;
            var defaultPickers = new StackLayout
            {
                Children = { CreatePickerRow("IntervalDateFrom", "IntervalTimeFrom"), endPickerRow }
            };

            var intervalPickers = new OnIdiom<StackLayout> { Desktop = desktopPickers, Default = defaultPickers };

            IntervalDoButton = new Button
            {
                Text = Word("Time_AddEntry"),
                StyleClass = new List<string> { "Button" }
            };
            IntervalDoButton.Clicked += IntervalTask_Clicked;

            IntervalDoDeleteButton = new Button
            {
                Text = Word("Time_DelEntry"),
                StyleClass = new List<string> { "Button" }
            };
            IntervalDoDeleteButton.Clicked += IntervalTaskDelete_Clicked;
            IntervalDoDeleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHardEditMode", source: this));

            IntervalControls = new StackLayout
            {
                Padding = new Thickness(0),
                Spacing = 10,
                Children = { (StackLayout)intervalPickers, IntervalDoButton, IntervalDoDeleteButton }
            };
            IntervalControls.SetBinding(VisualElement.IsVisibleProperty, "IntervalControls");

            var busyIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsRefreshing", BindingMode.OneWay);

            var taskEditLayout = new StackLayout
            {
                Children = { taskNameLabel, descriptionEntry, StopwatchControls, IntervalControls, busyIndicator }
            };
            taskEditLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedTask", converter: yesBool));
            taskEditLayout.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsBusy", converter: notBool));

            var tabPanel = new TabPanel { VerticalOptions = LayoutOptions.End };
            tabPanel.SetBinding(TabPanel.ItemsSourceProperty, "TaskSetTabs");
            tabPanel.SetBinding(TabPanel.TabChangedProperty, "TaskEditTabChanged");
            tabPanel.SetBinding(TabPanel.PositionProperty, "TaskEditPosition");
            tabPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHardEditMode", converter: notBool, source: this));

            var entryPage = new ContentPage
            {
                StyleClass = new List<string> { "PrimaryColor" },
                Title = Word("Time_AddEntry"),
                Padding = new Thickness(20),
                ControlTemplate = blankTemplate,
                Content = new ScrollView
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Default,
                    Content = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            noTaskLabel,
                            taskEditLayout,
                            new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand },
                            tabPanel
                        }
                    }
                }
            };
            Children.Add(entryPage);
        }

        /// <summary>
        /// Builds the desktop row for one interval end, mutating the entry passed in so the
        /// caller's field keeps a reference to it.
        /// </summary>
        private StackLayout CreateIntervalRow(PumpedEntry dateEntry, string dateProperty, string timeProperty, DateDisplayConverter dateDisplay, TimeDisplayConverter timeDisplay)
        {
            dateEntry.StyleClass = new List<string> { "SecondaryColor" };
            dateEntry.ClearButtonVisibility = ClearButtonVisibility.Never;
            dateEntry.WidthRequest = 140;
            // The binding is one-way, so text typed into the entry is never written back through
            // it; "dd.MM.yyyy" goes to the converter as its parameter.
            dateEntry.SetBinding(Entry.TextProperty, new Binding(dateProperty, BindingMode.OneWay, dateDisplay, "dd.MM.yyyy"));
            dateEntry.Unfocused += DateEntry_Unfocused;
            dateEntry.Focused += DateTimeEntry_Focused;

            var dateButton = new ImageButton { Source = "date_white.png", WidthRequest = 20 };
            dateButton.Clicked += HiddenDateSelector_Clicked;

            // The picker has zero size but stays visible and enabled, and its two-way binding to
            // the same property is what writes a date back.
            var hiddenDatePicker = new DatePicker { IsEnabled = true, IsVisible = true, WidthRequest = 0, HeightRequest = 0 };
            hiddenDatePicker.SetBinding(DatePicker.DateProperty, dateProperty, BindingMode.TwoWay);

            var timeEntry = new PumpedEntry { StyleClass = new List<string> { "SecondaryColor" } };
            timeEntry.SetBinding(Entry.TextProperty, new Binding(timeProperty, BindingMode.OneWay, timeDisplay));
            timeEntry.Focused += DateTimeEntry_Focused;
            timeEntry.Unfocused += TimeEntry_Unfocused;

            var timeButton = new ImageButton { Source = "time_white.png", WidthRequest = 20 };
            timeButton.Clicked += HiddenTimeSelector_Clicked;

            // Mirrors the date picker for the time property.
            var hiddenTimePicker = new TimePicker { IsEnabled = true, IsVisible = true, WidthRequest = 0, HeightRequest = 0 };
            hiddenTimePicker.SetBinding(TimePicker.TimeProperty, timeProperty, BindingMode.TwoWay);

            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                Children = { dateEntry, dateButton, hiddenDatePicker, timeEntry, timeButton, hiddenTimePicker }
            };
        }

        /// <summary>
        /// Builds the non-desktop row, where visible pickers bind two-way straight to the date and
        /// time properties.
        /// </summary>
        private StackLayout CreatePickerRow(string dateProperty, string timeProperty)
        {
            var datePicker = new DatePicker
            {
                HorizontalOptions = LayoutOptions.Start,
                StyleClass = new List<string> { "SecondaryColor" },
                BackgroundColor = Color.Transparent
            };
            datePicker.SetBinding(DatePicker.DateProperty, dateProperty, BindingMode.TwoWay);

            var timePicker = new TimePicker
            {
                VerticalOptions = LayoutOptions.Center,
                StyleClass = new List<string> { "SecondaryColor" },
                BackgroundColor = Color.Transparent
            };
            timePicker.SetBinding(TimePicker.TimeProperty, timeProperty, BindingMode.TwoWay);

            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { datePicker, timePicker }
            };
        }

        private static string Word(string key)
        {
            // Resolves localized text outside XAML by calling WordExtension directly with a null
            // service provider.
            return (string)new WordExtension { Text = key }.ProvideValue(null);
        }

        private async void DateEntry_Unfocused(object sender, FocusEventArgs e)
        {

        }

        private async void TimeEntry_Unfocused(object sender, FocusEventArgs e)
        {

        }
    }

}
