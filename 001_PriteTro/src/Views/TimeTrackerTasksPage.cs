/*
 * Drives a three-step carousel for choosing a project, then a task, then a time-entry form, with
 * one shared view model behind all three steps. The constructor keeps every carousel page in the
 * pages list. In New mode it then empties the carousel, and setPage adds pages back one at a time
 * as the user advances. In Edit mode all pages stay in the carousel. Changing to page 0 or 1
 * reloads projects or tasks, except while pagesReorganization is set. The action buttons hand the
 * chosen task and description to DoTask and close the flow when it reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.ViewModels;

using static PriteTro.ViewModels.TimeTrackerViewModel;
using System.ComponentModel;

namespace PriteTro.Views
{
    [XamlFilePath("Views\\TimeTrackerTasksPage.xaml")]
    public partial class TimeTrackerTasksPage : Controls.PumpedCarouselPage
    {
        /// <summary>
        /// Built in the constructor with the preselected task and project and set as BindingContext
        /// before InitializeComponent, so the XAML bindings resolve against it from the start.
        /// </summary>
        private TimeTrackerTasksVM viewModel;
        /// <summary>
        /// Edit when an existing time entry was passed in, otherwise New; it decides whether pages
        /// are kept or rebuilt and whether the description is cleared.
        /// </summary>
        private TTDetailMode Mode;
        private int _initPage;

        /// <summary>
        /// Full set of carousel pages in XAML order; indices 0, 1 and 2 are the project, task and
        /// entry steps whether or not they are currently in Children.
        /// </summary>
        private readonly List<ContentPage> pages = new List<ContentPage>();
        /// <summary>
        /// Starts true so that the Children changes made in the constructor do not trigger
        /// refreshes through OnCurrentPageChanged.
        /// </summary>
        private bool pagesReorganization = true;

        public TimeTrackerTasksPage(TimeTrackerViewModel parentViewModel, 
            int currentPage = 0,
            TTTimeEntry timeEntryToEdit = null,
            TTTask task = null, TTProject project = null)
        {
            Mode = timeEntryToEdit == null ? TTDetailMode.New : TTDetailMode.Edit;
            viewModel = new TimeTrackerTasksVM(parentViewModel) { SelectedTask = task, SelectedProject = project };
            viewModel.InitEditPage(false, timeEntryToEdit);
            BindingContext = viewModel;
            InitializeComponent();
            MainPage.TuckCss(Resources, Pages.Timetracker, false, this);

            var ind = 0;
            foreach (var item in Children.Cast<ContentPage>())
            {
                pages.Add(item);
                // Only the first page on tablets gets this handler; the one-millisecond delay lets
                // the page finish appearing before the search entry takes focus.
                if (ind == 0 && Device.Idiom == TargetIdiom.Tablet)
                {
                    item.Appearing += (sender, e) =>
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Task.Delay(1);
                            ProjectSearchEntry.Focus();
                        });
                    };
                }
                ind++;
            }
            if (Mode != TTDetailMode.Edit) // edit - уже выбран нужный
            {
                // The pages stay in the pages list; OnAppearing adds back only the starting page.
                Children.Clear();              
            }
            pagesReorganization = false;
            _initPage = currentPage;
        }

        public bool IsHardEditMode
        {
            get
            {
                return Mode == TTDetailMode.Edit;
            }
        }

        private void setPage(int index, bool append = true)
        {
            if (Mode == TTDetailMode.Edit)
            {
                // In Edit mode every page is still in Children, so the page only needs to be
                // selected.
                CurrentPage = pages.ElementAt(index);
            }
            else
            {
                var p = pages.ElementAt(index);
                if (Children.IndexOf(p) < 0)
                {
                    Children.Add(p);
                }
                CurrentPage = p;
                if (!append)
                {
                    // The flag is raised only around the removals, so the CurrentPage assignment
                    // above still triggers its refresh, while removing earlier pages does not.
                    pagesReorganization = true;
                    // Removes children from the front until one is left; in New mode with an empty
                    // carousel, setPage(0, false) adds page 0 as the only child and the loop does
                    // not run.
                    while (Children.Count > 1)
                    {
                        Children.RemoveAt(0);
                    }
                    pagesReorganization = false;
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return false; // false identifies that button event not handled by view model
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            if (pagesReorganization)
            {
                return;
            }
              
            // Any index other than 0 or 1 (the entry form) needs no reload.
            switch (pages.IndexOf(CurrentPage))
            {
                case 0:
                    viewModel.RefreshProjects.Execute(null);
                    break;
                case 1:
                    viewModel.RefreshTasks.Execute(null);
                    break;

            }
        }

        protected override void OnAppearing()
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                // Подписка для запуска таймера
                // для интервала запускать только при выборе вкладки
                MessagingCenter.Subscribe<TimeTrackerViewModel, string>(this, "TaskEditTabChange",
                    (sender, arg) =>
                    {
                        // Other messages keep the subscription; only the first "interval" message
                        // runs the workaround and unsubscribes.
                        if (arg == "interval")
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                IntervalDateSelectFrom.IsEnabled = false;
                                IntervalDateSelectTo.IsEnabled = false;
                                // Fixing the current heights keeps the pickers from changing size
                                // while they are disabled during the delay.
                                IntervalDateSelectFrom.HeightRequest = IntervalDateSelectFrom.Height;
                                IntervalDateSelectTo.HeightRequest = IntervalDateSelectTo.Height;
                                // Без задержки бывает не успевает обработать событие
                                // и дата не отображается в поле ввода
                                await Task.Delay(250).ConfigureAwait(true);
                                IntervalDateSelectFrom.IsEnabled = true;
                                IntervalDateSelectTo.IsEnabled = true;
                            });
                            // уже разово установили.
                            MessagingCenter.Unsubscribe<TimeTrackerViewModel, string>(this, "TaskEditTabChange");
                        }
                    });
            }
            // Runs again every time the page appears, so the carousel returns to the page given to
            // the constructor.
            base.OnAppearing();
            setPage(_initPage, false);
        }

        protected override void OnDisappearing()
        {
            // Removing the subscription here means the next OnAppearing does not add a second
            // handler.
            MessagingCenter.Unsubscribe<TimeTrackerViewModel, string>(this, "TaskEditTabChange");
            base.OnDisappearing();
        }

        private void ProjectEntry_Tapped(object sender, EventArgs e)
        {
            // The tasks and the task selection are cleared before moving on, so the old project's
            // tasks are not shown on page 1 while the new list loads.
            var item = ProjectsList.SelectedItem as TTProject;
            // обнуление, иначе показываются до обновления
            viewModel.Tasks = null;
            TaskList.SelectedItem = null;
            viewModel.SelectedTask = null;
            viewModel.SelectedProject = item;
            // Appends the task page and keeps the project page, so the user can still swipe back
            // to it.
            setPage(1, true);
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                TaskSearchEntry.Focus();
            }
        }

        private void ProjectSearchEntry_Completed(object sender, EventArgs e)
        {
            viewModel.SearchProjects();
        }

        private void TaskSearchEntry_Completed(object sender, EventArgs e)
        {
            viewModel.SearchTasks();
        }

        private void TaskEntry_Tapped(object sender, EventArgs e)
        {
            var item = TaskList.SelectedItem as TTTask;

            // аккуратно - tapped вызывается даже при выходе без выбора
            // и очищает ввод в комментарии
            if (Mode != TTDetailMode.Edit)
            {
                viewModel.TaskEditDescription = "";
                // The notification is raised on the page itself, not on the view model.
                OnPropertyChanged("TaskEditDescription");
            }
            viewModel.SelectedTask = item;
            // The third argument tells InitEditPage whether an existing entry is being edited.
            viewModel.InitEditPage(true, null, 
                Mode == TTDetailMode.Edit);            
            setPage(2);
        }

        private async void StartTask_Clicked(object sender, EventArgs e)
        {
            // при привязке вызывает сразу, а не после OnTextChanged
            // по этому через отдельное свойство (((Entry)e))
            string editDescription = viewModel.TaskEditDescription;
            // Takes the task from the view model, whereas the interval handlers below read
            // TaskList.SelectedItem directly.
            var res = await viewModel.DoTask(viewModel.SelectedTask,
                "stopwatch",
                editDescription,  
                true).ConfigureAwait(false);
            if (res)
            {
                // Runs only when DoTask reports success; after ConfigureAwait(false) this
                // continuation is not forced back onto the captured context.
                viewModel.SayGoodbye();
            }
        }

        private async void IntervalTask_Clicked(object sender, EventArgs e)
        {
            // при привязке вызывает сразу, а не после OnTextChanged
            // по этому через отдельное свойство (((Entry)e))
            string editDescription = viewModel.TaskEditDescription;
            var res = await viewModel.DoTask(TaskList.SelectedItem as TTTask, 
                "interval",
                editDescription,  
                true).ConfigureAwait(false);
            if (res)
            {
                viewModel.SayGoodbye();
            }
        }

        private async void IntervalTaskDelete_Clicked(object sender, EventArgs e)
        {
            // No description is passed for a delete.
            var res = await viewModel.DoTask(TaskList.SelectedItem as TTTask, 
                "intervaldelete",
                null, 
                true).ConfigureAwait(false);
            if (res)
            {
                viewModel.SayGoodbye();
            }
        }

        private void HiddenDateSelector_Clicked(object sender, EventArgs e)
        {
            (((sender as View).Parent) as StackLayout)
                .Children.First(child => child is DatePicker)
                .Focus();
        }

        /// <summary>
        /// Clears the entry's background when it gets focus.
        /// </summary>
        private void DateTimeEntry_Focused(object sender, FocusEventArgs e)
        {
            (sender as Entry).BackgroundColor = Color.Transparent;
        }

        private void HiddenTimeSelector_Clicked(object sender, EventArgs e)
        {
            (((sender as View).Parent) as StackLayout)
                .Children.First(child => child is TimePicker)
                .Focus();
        }
    }
}
