/*
 * Backs the time tracker's task picker and time-entry editor. ObtainProjects and ObtainTasks load
 * projects and tasks from the remote service into static caches. The Projects and CurrentTasks
 * getters build a new list from those caches on every read: filtered by the search strings, sorted
 * by name, and grouped by organization or phase. InitEditPage loads the edit state (date and time
 * parts, description, selected entry and tab) and DoTask then uses it to save an interval, delete
 * one, or pass the work to the parent view model's stopwatch. ObtainTasks needs SelectedProject to
 * be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xamarin.Forms;


using PriteTro.Services;
using PriteTro.ViewModels;
using PriteTro.Models;
using PriteTro.Views;
using System.Collections.ObjectModel;


namespace PriteTro.ViewModels
{
    public class TimeTrackerTasksVM : BaseViewModel
    {
        /// <summary>
        /// Neither search string raises a change event when set, so the page must call
        /// SearchProjects or SearchTasks afterwards to make the filtered lists re-read.
        /// </summary>
        public string ProjectSearchString { get; set; }
        public string TaskSearchString { get; set; }

        /// <summary>
        /// InitEditPage writes these backing fields directly and skips SetProperty, so bound
        /// controls update only when it is called with notify true. DoTask adds each date to its
        /// matching time of day.
        /// </summary>
        private DateTime intervalDateFrom;

        public DateTime IntervalDateFrom
        {
            get => intervalDateFrom;
            set => SetProperty(ref intervalDateFrom, value);
        }


        private DateTime intervalDateTo;

        public DateTime IntervalDateTo
        {
            get => intervalDateTo;
            set => SetProperty(ref intervalDateTo, value);
        }

        private TimeSpan intervalTimeFrom;

        public TimeSpan IntervalTimeFrom
        {
            get => intervalTimeFrom;
            set => SetProperty(ref intervalTimeFrom, value);
        }

        private TimeSpan intervalTimeTo;

        public TimeSpan IntervalTimeTo
        {
            get => intervalTimeTo;
            set => SetProperty(ref intervalTimeTo, value);
        }

        /// <summary>
        /// IntervalControls and StopWatchControls are kept as opposites. Neither raises a change
        /// event itself, so TaskEditTabChanged raises both by hand.
        /// </summary>
        public bool IntervalControls { get; set; }


        /// <summary>
        /// The tab ids "stopwatch" and "interval" are the same strings that DoTask switches on and
        /// that TaskEditTabChanged tests.
        /// </summary>
        public List<TabItem> TaskSetTabs { get; private set; } = new List<TabItem>()
        {
            new TabItem("stopwatch", Resources.Language.ResourceManager.GetString("Time_Stopwatch")),
            new TabItem("interval", Resources.Language.ResourceManager.GetString("Time_Interval"))
        };

        /// <summary>
        /// Index of the active tab in TaskSetTabs: 0 is stopwatch and 1 is interval.
        /// </summary>
        public int TaskEditPosition { get; set; } = 0;
        public bool StopWatchControls { get; set; } = true;
        public string TaskEditDescription { get; set; }
        /// <summary>
        /// Entry being edited. DoTask sends its Id as "teid" both when saving and when deleting,
        /// and sends null when no entry is set.
        /// </summary>
        private TimeTrackerViewModel.TTTimeEntry SelectedEntry;

        private TimeTrackerViewModel ParentVM;


        public System.Windows.Input.ICommand TaskEditTabChanged { get; set; }

        /// <summary>
        /// Keeps a project when its name or organization contains the search text, ignoring case. A
        /// null name or organization makes its side of the test null, and null &gt;= 0 is false.
        /// Matches are sorted by name before grouping by organization, so each group stays in name
        /// order. Example: the search "ac" keeps a project named "Backup" and any project whose
        /// organization is "Acme".
        /// </summary>
        public ObservableCollection<GroupList<string, TimeTrackerViewModel.TTProject>> Projects
        {
            get
            {
                if (_projects == null)
                    return null;

                var projects = _projects;
                if (projects != null)
                {
                    if (!string.IsNullOrEmpty(ProjectSearchString))
                    {
                        projects = projects.Where((TimeTrackerViewModel.TTProject p) =>
                           p.Name?.IndexOf(ProjectSearchString, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                           p.Organization?.IndexOf(ProjectSearchString, StringComparison.CurrentCultureIgnoreCase) >= 0);
                    }

                    return new ObservableCollection<GroupList<string, TimeTrackerViewModel.TTProject>>
                        (from p in projects.OrderBy((TimeTrackerViewModel.TTProject p) => p.Name) group p by p.Organization into g select
                        new GroupList<string, TimeTrackerViewModel.TTProject>(g.Key, g));
                }

                return null;
            }
        }

        /// <summary>
        /// Setting this raises the change event for CurrentTasks, not for Tasks, because
        /// CurrentTasks is the list the page binds to.
        /// </summary>
        public IEnumerable<TimeTrackerViewModel.TTTask> Tasks
        {
            set
            {
                _tasks = value;
                OnPropertyChanged("CurrentTasks");
            }
        }

        /// <summary>
        /// Filters the same way as Projects but matches task name or phase name. Tasks are grouped
        /// by phase, and each group stays in name order.
        /// </summary>
        public ObservableCollection<GroupList<string, TimeTrackerViewModel.TTTask>> CurrentTasks
        {
            get
            {
                if (_tasks == null)
                    return null;

                var tasks = _tasks;

                if (!string.IsNullOrEmpty(TaskSearchString))
                {
                    tasks = tasks.Where((TimeTrackerViewModel.TTTask p) =>
                        p.Name?.IndexOf(TaskSearchString, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        p.PhaseName?.IndexOf(TaskSearchString, StringComparison.CurrentCultureIgnoreCase) >= 0);
                }

                return new ObservableCollection<GroupList<string, TimeTrackerViewModel.TTTask>>
                    (from p in tasks.OrderBy((TimeTrackerViewModel.TTTask p) => p.Name) group p by p.PhaseName into g select
                    new GroupList<string, TimeTrackerViewModel.TTTask>(g.Key, g));
            }
        }

        /// <summary>
        /// These caches are static, so every instance of this view model shares the last loaded
        /// projects and tasks. A new instance shows those lists until it refreshes.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<TimeTrackerViewModel.TTProject> _projects = null;
        private static System.Collections.Generic.IEnumerable<TimeTrackerViewModel.TTTask> _tasks = null;

        public TimeTrackerViewModel.TTProject SelectedProject;
        private TimeTrackerViewModel.TTTask selectedTask;
        public TimeTrackerViewModel.TTTask SelectedTask
        {
            get => selectedTask;
            set => SetProperty(ref selectedTask, value);
        }

        public System.Windows.Input.ICommand RefreshProjects { get; set; }
        public System.Windows.Input.ICommand RefreshTasks { get; set; }

        private bool _isRefreshing = false;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        public TimeTrackerTasksVM(TimeTrackerViewModel parentVm)
        {
            ParentVM = parentVm;

            // Both refresh commands turn IsRefreshing on for the length of the load. The load
            // methods return errors as a message string instead of throwing, and the commands show
            // that message through Tools.DisplayError. ConfigureAwait(false) on the project load
            // means the rest of this handler may run off the UI thread.
            RefreshProjects = new Command(async () =>
            {
                if (!_isRefreshing)
                    IsRefreshing = true;

                var ret = await ObtainProjects().ConfigureAwait(false);
                if (!string.IsNullOrEmpty(ret))
                    Tools.DisplayError(ret);

                if (_isRefreshing)
                    IsRefreshing = false;
            });

            RefreshTasks = new Command(async () =>
            {
                if (!_isRefreshing)
                    IsRefreshing = true;

                var ret = await ObtainTasks();
                if (!string.IsNullOrEmpty(ret))
                    Tools.DisplayError(ret);

                if (_isRefreshing)
                    IsRefreshing = false;
            });


            // Sets the two control flags from the tab id and raises their change events. It then
            // sends the id through MessagingCenter as "TaskEditTabChange", with this view model as
            // the sender.
            TaskEditTabChanged = new Command<TabItem>(
                i =>
                {
                    var isInterval = i.Id == "interval";
                    IntervalControls = isInterval;
                    OnPropertyChanged("IntervalControls");
                    StopWatchControls = !isInterval;
                    OnPropertyChanged("StopWatchControls");

                    MessagingCenter.Send(this, "TaskEditTabChange", i.Id);
                });
        }

        /// <summary>
        /// EditMode only switches to the interval tab and keeps the current dates, entry and
        /// description. Given an entry, it splits the entry's start and finish into date and time
        /// of day, and a missing end falls back to the local time now. With neither, it returns to
        /// the stopwatch tab and sets both ends to now. SelectedTask goes through its setter and
        /// always notifies; the other fields change silently unless notify is true.
        /// </summary>
        public void InitEditPage(bool notify = false, TimeTrackerViewModel.TTTimeEntry timeEntry = null, bool EditMode = false)
        {
            // Clears the task filter without raising a change event for CurrentTasks.
            TaskSearchString = null;

            if (EditMode)
            {
                TaskEditPosition = 1;

                IntervalControls = true;
                StopWatchControls = false;

                if (notify)
                    OnPropertyChanged("TaskEditPosition");
            }
            else
            {
                if (timeEntry != null)
                {
                    SelectedEntry = timeEntry;
                    SelectedTask = timeEntry.Task;
                    // The project comes from the entry's task, so an entry without a task leaves
                    // SelectedProject null.
                    SelectedProject = timeEntry.Task?.Project;

                    if (timeEntry.Start.HasValue)
                    {
                        var dt = timeEntry.Start.Value;
                        intervalDateFrom = dt.Date;
                        intervalTimeFrom = dt.TimeOfDay;
                    }
                    else
                    {
                        intervalDateFrom = DateTime.Now.Date;
                        intervalTimeFrom = DateTime.Now.TimeOfDay;
                    }

                    if (timeEntry.Finish.HasValue)
                    {
                        var dt = timeEntry.Finish.Value;

                        intervalDateTo = dt.Date;
                        intervalTimeTo = dt.TimeOfDay;
                    }
                    else
                    {
                        intervalDateTo = DateTime.Now.Date;
                        intervalTimeTo = DateTime.Now.TimeOfDay;
                    }

                    TaskEditDescription = timeEntry.Desc;

                    TaskEditPosition = 1;

                    IntervalControls = true;
                    StopWatchControls = false;
                }
                else
                {
                    TaskEditPosition = 0;

                    IntervalControls = false;
                    StopWatchControls = true;

                    TaskEditDescription = null;
                    SelectedEntry = null;

                    intervalDateTo = intervalDateFrom = DateTime.Now.Date;
                    intervalTimeFrom = intervalTimeTo = DateTime.Now.TimeOfDay;
                }


                if (notify)
                {
                    OnPropertyChanged("IntervalDateTo");
                    OnPropertyChanged("IntervalDateFrom");
                    OnPropertyChanged("IntervalTimeFrom");
                    OnPropertyChanged("IntervalTimeTo");
                    OnPropertyChanged("TaskEditPosition");
                    OnPropertyChanged("TaskEditDescription");
                }
            }
        }

        /// <summary>
        /// Raising the change event makes the binding re-read Projects, which applies the current
        /// ProjectSearchString.
        /// </summary>
        public void SearchProjects()
        {
            OnPropertyChanged("Projects");
        }

        /// <summary>
        /// Same as SearchProjects, but for CurrentTasks and TaskSearchString.
        /// </summary>
        public void SearchTasks()
        {
            OnPropertyChanged("CurrentTasks");
        }

        /// <summary>
        /// Asks the service for the selected project's tasks (m = "ttlt") and skips any task
        /// element that has no id. Each task keeps a reference to SelectedProject. Returns null on
        /// success, or "(status) text" on failure.
        /// </summary>
        public async Task<string> ObtainTasks()
        {
            IsBusy = true;

            var currentTasks = new List<TimeTrackerViewModel.TTTask>();

            string sMessage = null;
            // With no project id no request is made, and the cache below is replaced by an empty
            // list.
            if (SelectedProject?.Id != null && !string.IsNullOrEmpty(SelectedProject.Id))
            {
                var feed = await Connector.ServiceCall(new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("m", "ttlt"),
                    new KeyValuePair<string, string>("project_id", SelectedProject.Id)
                }).ConfigureAwait(false);

                if (!feed.Success)
                {
                    sMessage = $"({feed.Status}) {feed.StatusText}";
                }
                else
                {
                    var elements = feed.Content.Root.Elements("task");
                    foreach (var element in elements)
                    {
                        var sId = element.Attribute("id")?.Value;
                        if (!string.IsNullOrEmpty(sId))
                        {
                            currentTasks.Add(new TimeTrackerViewModel.TTTask
                            {
                                Id = sId,
                                Name = element.Attribute("name")?.Value,
                                Project = SelectedProject,
                                PhaseName = element.Attribute("phase_name")?.Value
                            });
                        }
                    }
                }
            }

            // The task cache is replaced in every case, so a failed call or a missing project
            // leaves the task list empty.
            _tasks = new ObservableCollection<TimeTrackerViewModel.TTTask>(currentTasks.OrderBy((TimeTrackerViewModel.TTTask t) => t.Name));

            OnPropertyChanged("CurrentTasks");
            IsBusy = false;

            if (string.IsNullOrEmpty(sMessage)) return null; else return sMessage;
        }

        /// <summary>
        /// Asks the service for all projects (m = "ttlp") and keeps only elements that have an id.
        /// </summary>
        public async Task<string> ObtainProjects()
        {
            IsBusy = true;

            string sMessage;

            var feed = await Connector.ServiceCall(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("m", "ttlp"),
            }).ConfigureAwait(false);

            // On failure the old project cache is kept and the error string is returned, so the
            // earlier list stays on screen. ObtainTasks clears its list instead.
            if (!feed.Success)
            {
                sMessage = $"({feed.Status}) {feed.StatusText}";
            }
            else
            {
                var elements = feed.Content.Root.Elements("project");
                var currentProjects = new List<TimeTrackerViewModel.TTProject>();

                foreach (var element in elements)
                {
                    var sId = element.Attribute("id")?.Value;
                    if (!string.IsNullOrEmpty(sId))
                    {
                        currentProjects.Add(new TimeTrackerViewModel.TTProject
                        {
                            Id = sId,
                            Name = element.Attribute("name")?.Value,
                            Organization = element.Attribute("org_name")?.Value
                        });
                    }
                }

                _projects = currentProjects;
                OnPropertyChanged("Projects");

                sMessage = null;
            }

            IsBusy = false;

            if (string.IsNullOrEmpty(sMessage)) return null; else return sMessage;
        }


        /// <summary>
        /// Chooses the work by the mode string. Returns true only when the service call succeeds or
        /// the parent's timer reports success. A failed check, a failed call or an unknown mode
        /// returns false.
        /// </summary>
        public async Task<bool> DoTask(TimeTrackerViewModel.TTTask task, string mode, string description = null, bool notify = true)
        {
            bool bRet = false;

            switch (mode)
            {
                case "interval":
                    {
                        IsRefreshing = true;
                        IsBusy = true;

                        // Adding the time of day to the date rebuilds the local moment, which is
                        // then turned into UTC. The "s" format writes it as yyyy-MM-ddTHH:mm:ss
                        // with no offset. Example: 09:30 local time at UTC+2 is sent as 07:30.
                        var dtTimeFrom = intervalDateFrom.Add(IntervalTimeFrom);
                        var dtFrom = dtTimeFrom.ToUniversalTime();

                        var dtTimeTo = intervalDateTo.Add(IntervalTimeTo);
                        var dtTo = dtTimeTo.ToUniversalTime();

                        // A start equal to or after the finish is refused here with a message. No
                        // request is sent, and the result stays false.
                        if (dtFrom >= dtTo)
                        {
                            Tools.DisplayError(Resources.Language.ResourceManager.GetString("Time_SDateGTEDate"));
                        }
                        else
                        {
                            // The task id comes from the selectedTask field, not from the task
                            // parameter. teid is null when no entry is being edited.
                            var feed = await Connector.ServiceCall(new List<KeyValuePair<string, string>>()
                            {
                                new KeyValuePair<string, string>("m", "tti"),
                                new KeyValuePair<string, string>("t_id", selectedTask?.Id),
                                new KeyValuePair<string, string>("dfrom", dtFrom.ToString("s")),
                                new KeyValuePair<string, string>("dto", dtTo.ToString("s")),
                                new KeyValuePair<string, string>("tdesc", description),
                                new KeyValuePair<string, string>("teid", SelectedEntry?.Id)
                            }).ConfigureAwait(false); ;

                            if (!feed.Success)
                            {
                                Tools.DisplayError($"({feed.Status}) {feed.StatusText}");
                            }
                            else
                            {
                                bRet = true;
                            }
                        }

                        IsBusy = false;
                        IsRefreshing = false;
                    }
                    break;

                case "intervaldelete":
                    {
                        IsRefreshing = true;
                        IsBusy = true;

                        // Deletes SelectedEntry by its id (m = "ttid"). The task and description
                        // arguments are not used in this mode.
                        var feed = await Connector.ServiceCall(new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair<string, string>("m", "ttid"),
                            new KeyValuePair<string, string>("teid", SelectedEntry?.Id)
                        }).ConfigureAwait(false);

                        if (!feed.Success)
                        {
                            Tools.DisplayError($"({feed.Status}) {feed.StatusText}");
                        }
                        else
                        {
                            bRet = true;
                        }

                        IsBusy = false;
                        IsRefreshing = false;
                    }
                    break;

                // Hands off to the parent's DoTimer with the task argument. This mode does not
                // touch IsRefreshing.
                case "stopwatch":
                    {
                        IsBusy = true;

                        var task1 = ParentVM.DoTimer(task, description, notify);
                        await task1;
                        bRet = task1.Result;

                        IsBusy = false;
                    }
                    break;
            }

            return bRet;
        }

        public void SayGoodbye()
        {
            // On the main thread, waits until the "time" page has been left, then asks the parent
            // view model for the task history.
            Device.BeginInvokeOnMainThread(async () =>
           {
               await App.MainPageInstance.LeaveHomebrewPage("time");

               ParentVM.GetTaskHistory(false);
           });
        }
    }
}
