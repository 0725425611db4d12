/*
 * Code-behind for a time tracker page that uses one view model instance as its binding context and
 * sends taps and clicks to it. Outside header mode, the constructor adds a button that opens
 * projects. The page subscribes to "HistoryLoaded" messages while it is shown and requests task
 * history each time it appears. History rows are bound to groupings keyed by a task, and their
 * handlers read that key or a single time entry.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PriteTro.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriteTro.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class TimeTrackerPage : ContentPage
    {
        int historyScrollIndex;

        /// <summary>
        /// This one instance is the binding context and is the target of every handler, so all
        /// actions share its state.
        /// </summary>
        TimeTrackerViewModel ViewModel = new TimeTrackerViewModel();

        public TimeTrackerPage()
        {
            MainPage.ContentPageInstructions(this, false);
            PlatformSpecific.SetSafeArea(this);
            // The binding context is assigned before InitializeComponent, so XAML bindings resolve
            // against the view model as soon as the markup loads.
            BindingContext = ViewModel;
            InitializeComponent();

            MainPage.TuckCss(Resources, Pages.Timetracker, false, this, null);

            if (!RuntimeInfo.HeaderMode)
            {
                var AddButton = new ImageButton()
                {
                    Source = ImageSource.FromFile("tt_add_white.png"),
                    HeightRequest = 30,
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.End
                };
                AddButton.Clicked += OpenProjects_Clicked;
                // Inserting at index 0 puts the button ahead of the children declared in XAML.
                TTContainer.Children.Insert(0, AddButton);
            }
        }

        public int UWP_DescWidth
        {
            get
            {
                // Subtracts 200 from the main page width and truncates the result, so a width of
                // 1000.5 gives 800.
                return (int)(Application.Current.MainPage.Width - 200);
            }
        }

        public int IOS_DescWidth
        {
            get
            {
                // Uses a 250 margin instead, so a width of 400 gives 150.
                return (int)(Application.Current.MainPage.Width - 250);
            }
        }

        protected override void OnAppearing()
        {
            // A true payload resets the scroll index to 0. A false payload leaves it unchanged.
            MessagingCenter.Subscribe<TimeTrackerViewModel, bool>(this, "HistoryLoaded", (sender, args) =>
            {
                if (args)
                {
                    historyScrollIndex = 0;
                }
            });
            base.OnAppearing();

            ViewModel.GetTaskHistory(false);
        }

        protected override void OnDisappearing()
        {
            // Removing the subscription here means the callback runs only while the page is on
            // screen.
            MessagingCenter.Unsubscribe<TimeTrackerViewModel, bool>(this, "HistoryLoaded");
            base.OnDisappearing();
        }

        async void StartStop_Clicked(object sender, EventArgs e)
        {
            // Taps are ignored while the view model is busy, so a second toggle cannot start
            // during one in progress.
            if (!ViewModel.IsBusy)
            {
                var button = sender as View;
                await button.ScaleTo(1.2, 50, Easing.SpringOut);
                await button.ScaleTo(1, 50, Easing.SpringIn);

                // Asks for the opposite of the current running state and passes the current
                // description. History reloads only when the toggle reports true.
                if (await ViewModel.ToggleTask(!ViewModel.IsRunning, ViewModel.TaskRunDescription, true).ConfigureAwait(false))
                {
                    await ViewModel.GetTaskHistory(false);
                }
            }
        }

        void OpenProjects_Clicked(object sender, EventArgs e)
        {
            ViewModel.OpenProjects(null, null);
        }

        async void HistoryProjectButton_Clicked(object sender, EventArgs e)
        {
            var button = sender as View;
            // The button's binding context is a group of time entries, and its key is the task to
            // pass to the timer.
            TimeTrackerViewModel.TTTask task = (button.BindingContext as IGrouping<TimeTrackerViewModel.TTTask, TimeTrackerViewModel.TTTimeEntry>).Key;

            await ViewModel.DoTimer(task, null, true).ConfigureAwait(false);
            await ViewModel.GetTaskHistory(false);
        }

        async void HistoryTimeEntry_Tapped(object sender, EventArgs e)
        {
            var historyItem = sender as View;
            await historyItem.ScaleTo(1.05, 30).ConfigureAwait(false);
            await historyItem.ScaleTo(1, 10).ConfigureAwait(false);

            // The as cast yields null for any other binding context, and the null check then skips
            // the edit.
            var timeEntry = historyItem.BindingContext as TimeTrackerViewModel.TTTimeEntry;
            if (timeEntry != null)
            {
                ViewModel.EditTask(timeEntry.Task, timeEntry);
            }
        }

        async void HistoryLoadMore_Clicked(object sender, EventArgs e)
        {
            // Records how many history items were already loaded, then requests more with true
            // instead of the full reload used elsewhere.
            historyScrollIndex = ViewModel.ComplexTaskHistory.Count;
            await ViewModel.GetTaskHistory(true);
        }

        async void HistoryProjectTitle_Tapped(object sender, EventArgs e)
        {
            var historyItem = sender as View;
            await historyItem.ScaleTo(1.05, 30).ConfigureAwait(false);
            await historyItem.ScaleTo(1, 10).ConfigureAwait(false);

            var task = (historyItem.BindingContext as IGrouping<TimeTrackerViewModel.TTTask, TimeTrackerViewModel.TTTimeEntry>).Key;
            // The null-conditional gives a null project when the group key is null.
            var project = task?.Project;

            ViewModel.OpenProjects(null, project);
        }

        async void HistoryTaskTitle_Tapped(object sender, EventArgs e)
        {
            var historyItem = sender as View;
            await historyItem.ScaleTo(1.05, 30).ConfigureAwait(false);
            await historyItem.ScaleTo(1, 10).ConfigureAwait(false);

            var tasks = (historyItem.BindingContext as IGrouping<TimeTrackerViewModel.TTTask, TimeTrackerViewModel.TTTimeEntry>);
            var task = tasks.Key;
            var project = task?.Project;

            // Passes both the task and its project, while the project title tap passes only the
            // project.
            ViewModel.OpenProjects(task, project);
        }

        void RefreshHistoryButton_Clicked(object sender, EventArgs e)
        {
            ViewModel.GetTaskHistory(false);
        }

        void HistoryLayout_SizeChanged(object sender, EventArgs e)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                // Only UWP raises this notification, so bindings there re-read the width after the
                // layout resizes.
                OnPropertyChanged("UWP_DescWidth");
            }
        }
    }
}
