/*
 * Keeps a time tracker in step with a remote service reached through Connector. At start-up it
 * asks the service for a timer that is already running and, if there is one, starts a local
 * Stopwatch offset by the time already spent. It starts and stops timers on the service. It loads
 * the history of entries page by page and groups them by day and then by task. The static
 * runningTask and stopWatch hold the single active timer for every instance. DoTimer stops any
 * current timer, installs the new task and resets the watch, then hands off to ToggleTask. The
 * backgroundTasks counter and IsTaskHistoryRefreshing flag mark work in flight, and history
 * results are applied to bound collections on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Resources;
using PriteTro.Services;
using static PriteTro.TimeTracker.Controls.PeriodGauge;
using PriteTro.Views;
using Xamarin.Forms;
using Storage = PriteTro.Data.Storage;

namespace PriteTro.ViewModels
{
    public class TimeTrackerViewModel : BaseViewModel
    {
        /// <summary>
        /// A project as read from the service XML; ToString yields Name, so default text rendering
        /// of the object shows the name.
        /// </summary>
        public class TTProject
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Organization { get; set; }

            public override string ToString()
            {
                return Name;
            }

        }
        /// <summary>
        /// Offset is time already run before local tracking began and is added to the stopwatch in
        /// TimerPanel; GetTaskHistory sets Duration to the sum of the parsed entry durations for
        /// that load.
        /// </summary>
        public class TTTask
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsRunning { get; set; }
            public TimeSpan Offset { get; set; }
            public TTProject Project { get; set; }
            public string PhaseName { get; set; }    //Название этапа                              (НЕ ИСПОЛЬЗУЕТСЯ)
            public int Duration { get; set; }        //Длительность в секундах выполнения задачи

            public override string ToString()
            {
                return Name;
            }
        }
        /// <summary>
        /// Start and Finish stay null when their attribute is missing or unparsable, and Duration
        /// stays 0 when its attribute is.
        /// </summary>
        public class TTTimeEntry
        {
            public string Id { get; set; }
            public TTTask Task { get; set; }
            public DateTime? Start { get; set; }
            public DateTime? Finish { get; set; }
            public int Duration { get; set; }   //В секундах
            public string Desc { get; set; }    //Описание записи
        }
        /// <summary>
        /// The header of one day in ComplexTaskHistory; ColorGauge holds spans on a 0–100 scale
        /// across that day.
        /// </summary>
        public class TTHistoryBlock
        {
            public string Title { get; set; }
            public DateTime BlockDate { get; set; }
            public int Duration { get; set; }

            public IEnumerable<ColorLine> ColorGauge { get; set; }

            /// <summary>
            /// Maps a time to a percentage of BlockDate's day, ignoring seconds, e.g. 18:30 gives
            /// (18 + 0.5) / 24 * 100 ≈ 77.08; null gives 0, a later day clamps to 100 and an
            /// earlier day to 0, so a span crossing midnight ends at the edge of the bar.
            /// </summary>
            private double timeToCoordinate(DateTime? dt)
            {
                if (!dt.HasValue)
                    return 0;
                DateTime dtTime = dt.Value;
                DateTime justDate = dtTime.Date;
                DateTime lcBlockDate = this.BlockDate.Date;
                if (justDate > lcBlockDate)
                    return 100;
                if (justDate < lcBlockDate)
                    return 0;
                return (dtTime.Hour + ((double)dtTime.Minute / 60)) / 24 * 100;
            }

            /// <summary>
            /// Entries are walked in Start order, and spans with x1 &gt;= x2 are dropped, including
            /// those with no Finish (x2 = 0). If x1 lies inside an existing line, that line is
            /// stretched to x2 instead of a new line being added. Example: 9:00–10:00 gives
            /// 37.5–41.67, and 9:30–11:00 starts at 39.58 inside it, so the first line becomes
            /// 37.5–45.83.
            /// </summary>
            public void CookColorGauge(IEnumerable<TTTimeEntry> timeEntries)
            {
                var lines = new List<ColorLine>();
                foreach(var te in timeEntries.OrderBy(t => t.Start))
                {
                    var x1 = timeToCoordinate(te.Start);                    
                    var x2 = timeToCoordinate(te.Finish);

                    if (x1 < x2)
                    {
                        bool Insert = true;
                        foreach (var cl in lines)
                        {
                            if (x1 >= cl.X1 && x1 <= cl.X2)
                            {
                                if (x2 > cl.X2)
                                    cl.X2 = x2;
                                Insert = false;
                                break;
                            }
                        }
                        if (Insert)
                        {
                            lines.Add(new ColorLine(x1, x2));
                        }

                    }
                }

                // The gauge is replaced whole on each call, not merged with earlier lines.
                ColorGauge = lines;
            }

        }


        /// <summary>
        /// Static, so every instance of the view model sees the same running task; null while
        /// nothing runs.
        /// </summary>
        private static TTTask runningTask = null;
        public TTTask RunningTask { get => runningTask; }
        private string taskRunDescription;
        public string TaskRunDescription
        {
            get => taskRunDescription;
            set => SetProperty(ref taskRunDescription, value);
        }

        /// <summary>
        /// Created lazily by DoTimer; until then ToggleTask does nothing and returns false.
        /// </summary>
        static Stopwatch stopWatch = null;


        private bool _running = false;
        /// <summary>
        /// Counts operations in flight rather than holding a flag, so overlapping operations don't
        /// clear each other's busy state.
        /// </summary>
        private short backgroundTasks = 0;

        /// <summary>
        /// Parsed from stored settings in the constructor; stays 0 when the setting is not an
        /// integer.
        /// </summary>
        public int InactiveThreshold;
        /// <summary>
        /// Hours come from TotalHours truncated, so they don't wrap at 24: a watch at 00:10:15 plus
        /// an Offset of 25:00:00 shows "25:10:15". Returns null before any stopwatch exists.
        /// </summary>
        public string TimerPanel
        {
            get
            {
                if (stopWatch == null)
                return null;

                TimeSpan ts = stopWatch.Elapsed;
                if (runningTask != null)
                    ts = ts.Add(runningTask.Offset);
                return $@"{(int)ts.TotalHours:00}:{ts:mm\:ss}";
            }
        }

        /// <summary>
        /// The play/stop icon depends on _running, so its binding is notified too.
        /// </summary>
        public bool IsRunning
        {
            get => _running;
            set {
                SetProperty(ref _running, value);
                OnPropertyChanged("MainRunButtonImageSource");
            }
        }

        /// <summary>
        /// Setting true increments and false decrements; the getter is true while the count is
        /// non-zero. A notification fires only when the count crosses zero, so true, true, false,
        /// false notifies on the first and last calls only. Every true must be paired with a false.
        /// </summary>
        public bool BackgroundTaskRunning
        {
            get => Convert.ToBoolean(backgroundTasks);
            set
            {
                var begins = backgroundTasks == 0;
                if (value)
                    backgroundTasks++;
                else
                    backgroundTasks--;
                if (begins != (backgroundTasks == 0))
                    OnPropertyChanged("BackgroundTaskRunning");
            }
        }

        /// <summary>
        /// Source for CurrentTaskHistory, which returns null while this is null.
        /// </summary>
        IEnumerable<TTTimeEntry> _historyOfTasks = null;

        /// <summary>
        /// After each history load this holds the last entry when the service reports more pages,
        /// otherwise null.
        /// </summary>
        public TTTimeEntry LastTimeEntry { get; set; }
        /// <summary>
        /// The start_date from the last page's info element, sent back as the date parameter for
        /// the next page; null when loading the first page.
        /// </summary>
        DateTime? dDateBreaker;
        bool hasMore = false;
        /// <summary>
        /// Write-only; raises LoadMore only when the value really changes.
        /// </summary>
        public bool HasMore
        {
            set
            {
                if (hasMore != value)
                {
                    hasMore = value;
                    OnPropertyChanged("LoadMore");
                }
            }
        }
        public bool LoadMore => hasMore && (LastTimeEntry != null);
        /// <summary>
        /// Fills the Time_LoadMore resource string with dDateBreaker, or today when it is null, in
        /// the long date format.
        /// </summary>
        public string LoadMoreTitle
        {
            get
            {
                var sDate = dDateBreaker.HasValue ? dDateBreaker.Value.ToString("D") : DateTime.Today.ToString("D");
                return string.Format(Language.ResourceManager.GetString("Time_LoadMore"), sDate);
            }
        }


        /// <summary>
        /// Builds a fresh collection on every get. It groups by TTTask reference, because TTTask
        /// does not override equality.
        /// </summary>
        public ObservableCollection<ObservableGroupList<TTTask, TTTimeEntry>> CurrentTaskHistory
        {
            get
            {
                if (_historyOfTasks == null)
                    return null;

                return new ObservableCollection<ObservableGroupList<TTTask, TTTimeEntry>>(
                    _historyOfTasks.GroupBy(g => g.Task).Select(g => new ObservableGroupList<TTTask, TTTimeEntry>(g.Key, g)));
            }
        }

        /// <summary>
        /// Day blocks, each grouping tasks, each grouping that task's entries; replaced on a fresh
        /// load and extended when paging.
        /// </summary>
        public ObservableCollection<IGrouping<TTHistoryBlock, IGrouping<TTTask, TTTimeEntry>>> ComplexTaskHistory { get; set; }


        bool _isRefreshTaskHistory = false;
        public bool IsTaskHistoryRefreshing
        {
            get => _isRefreshTaskHistory;
            set => SetProperty(ref _isRefreshTaskHistory, value);
        }
        public ICommand RefreshTaskHistory { get; set; }

        public ImageSource MainRunButtonImageSource => ImageSource.FromFile(_running ? "tt_stop_white.png" : "tt_play_white.png");

        /// <summary>
        /// The refresh command reloads from scratch and discards the Task it returns;
        /// GetCurrentTask runs on the thread pool so construction doesn't wait for the network.
        /// </summary>
        public TimeTrackerViewModel()
        {
            RefreshTaskHistory = new Xamarin.Forms.Command(() => GetTaskHistory(false));
            Connector.ConnectivityCheck();
            int.TryParse(Storage.Setting(SettingType.time_inactivethreshold), out InactiveThreshold);
            Task.Run(GetCurrentTask);
        }
        /// <summary>
        /// Sends m=ttget. When the reply has a progress element with both id and task_id, it
        /// rebuilds the task and project. It then starts the local timer through DoTimer with
        /// notify false, so no start request goes back to the service for a timer the service
        /// already has. DoTimer is not awaited here.
        /// </summary>
        public async void GetCurrentTask()
        {
            BackgroundTaskRunning = true;
            //Результат запроса
            //м = ttget
            var XRes = await Connector.ServiceCall(new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("m", "ttget")
            }).ConfigureAwait(false);

            if (!XRes.Success)
            {
                Tools.DisplayError(string.Format("({0}) {1}", XRes.Status, XRes.StatusText));
            }
            else
            {
                //Парсинг и сбор данных
                var progress = XRes.Content.Root.Element("progress");            //progress
                if (progress != null)
                {
                    var p_id = progress.Element("id")?.Value;                    //id
                    var t_id = progress.Element("task_id")?.Value;               //task_id
                    if (!string.IsNullOrEmpty(p_id) && !string.IsNullOrEmpty(t_id))
                    {
                        var t_name = progress.Element("task_name")?.Value;           //task_name

                        TTProject ttProject = new TTProject()
                        {
                            Id = progress.Element("project_id")?.Value,              //project_id
                            Name = progress.Element("project_name")?.Value,          //project_name
                            Organization = progress.Element("org_name")?.Value       //org_name
                        };
                        TTTask ttTask = new TTTask()
                        {
                            Name = t_name,
                            Id = t_id,
                            Project = ttProject
                        };

                        var startText = progress.Element("start_date")?.Value;           //start_date
                        // Offset is now minus start_date: a start at 10:00 read at 11:30 gives
                        // 1:30, and the fresh stopwatch then shows 01:30:00. A start in the future
                        // or unparsable leaves Offset at zero.
                        if (!string.IsNullOrEmpty(startText) && DateTime.TryParse(startText, out var startDate))
                        {
                            var endDate = DateTime.Now;
                            if (endDate > startDate)
                                ttTask.Offset = endDate - startDate;
                        }

                        DoTimer(ttTask, progress.Element("description")?.Value, false);
                    }
                }
            }
            BackgroundTaskRunning = false;
        }
        /// <summary>
        /// The flag blocks overlapping loads. append false drops the paging anchor so the first
        /// page is requested again.
        /// </summary>
        public async Task GetTaskHistory(bool append = false)
        {
            if (IsTaskHistoryRefreshing) return;
            IsTaskHistoryRefreshing = true;
            if (!append)
            {
                LastTimeEntry = null;
                dDateBreaker = null;
            }

            // The anchor's local midnight is converted to UTC in the sortable yyyy-MM-ddTHH:mm:ss
            // pattern; on the first page the parameter is null.
            string date = dDateBreaker?.Date.ToUniversalTime().ToString("s");

            var XRes = await Connector.ServiceCall(new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("m", "ttlte"),
                new KeyValuePair<string, string>("date", date)
            }).ConfigureAwait(false);

            if (!XRes.Success)
            {
                Tools.DisplayError(string.Format("({0}) {1}", XRes.Status, XRes.StatusText));
                // On failure the flag is cleared here directly; on success it is cleared only
                // after the main-thread update below.
                IsTaskHistoryRefreshing = false;
                return;
            }
            IEnumerable<XElement> taskelements = XRes.Content.Root.Elements("task");
            var info = XRes.Content.Root.Element("info");
            // The info element drives paging: "more" becomes HasMore, and an unparsable or absent
            // start_date clears the anchor.
            bool hasmore = ConvertOr.XmlBool(info?.Attribute("more")?.Value);
            HasMore = hasmore;
            dDateBreaker = DateTime.TryParse(info?.Attribute("start_date")?.Value, out DateTime startDate) ? startDate : (DateTime?)null;
            OnPropertyChanged("LoadMoreTitle");
            // Created as a List so the cast below can append to it; the entries of all tasks end
            // up in this one flat list.
            IEnumerable<TTTimeEntry> enTimeEntries = new List<TTTimeEntry>();
            TTTimeEntry lastTimeEntry = null;
            foreach (XElement task in taskelements)
            {
                // A new TTTask object per task element, shared by that element's entries, so later
                // grouping by Task keeps each element separate.
                TTTask ttTask = new TTTask()
                {
                    Id = task.Attribute("id")?.Value,
                    Name = task.Element("name")?.Value,
                    Project = new TTProject()
                    {
                        Id = task.Element("project_id")?.Value,
                        Name = task.Element("project_name")?.Value,
                    },
                };
                // Only durations that parse are summed, so bad values count as 0.
                int cumulativeDuration = 0;
                var ttTimeEntries = (List<TTTimeEntry>)enTimeEntries;
                foreach (XElement time_entry in task.Elements("time_entry"))
                {
                    TTTimeEntry ttTimeEntry = new TTTimeEntry()
                    {
                        Id = time_entry.Attribute("id")?.Value,
                        Task = ttTask,
                        Desc = time_entry.Value
                    };
                    if (DateTime.TryParse(time_entry.Attribute("start_date")?.Value, out DateTime dt))
                        ttTimeEntry.Start = dt;
                    if (DateTime.TryParse(time_entry.Attribute("end_date")?.Value, out dt))
                        ttTimeEntry.Finish = dt;
                    if (int.TryParse(time_entry.Attribute("duration")?.Value, out int dr))
                    {
                        cumulativeDuration += dr;
                        ttTimeEntry.Duration = dr;
                    }
                    ttTimeEntries.Add(ttTimeEntry);
                    lastTimeEntry = ttTimeEntry;
                }
                ttTask.Duration = cumulativeDuration;
            }

            // Sorts by date only, newest day first. The sort is stable, so entries within a day
            // keep their XML order, and entries with no Start sort last.
            enTimeEntries = enTimeEntries.OrderByDescending(e => e.Start.HasValue ? e.Start.Value.Date : (DateTime?)null);
            // Only a local here; the LastTimeEntry property is assigned on the main thread below.
            lastTimeEntry = hasmore ? enTimeEntries.LastOrDefault() : null;
            OnPropertyChanged("LastTimeEntry");

            //complexHistory
            var reallyComplexHistory = enTimeEntries.GroupBy(e => e.Start.HasValue ? e.Start.Value.Date : (DateTime?)null,
                (key, dayEntries) => {
                    DateTime blockDate = key.HasValue ? key.Value : DateTime.MinValue;
                    var groupByTasks = dayEntries.GroupBy(g => g.Task);
                    var retVal = new TTHistoryBlock() { BlockDate = blockDate };
                    retVal.CookColorGauge(dayEntries);
                    string dayName;
                    // Some cultures give lowercase day names for "dddd", hence the first letter is
                    // upper-cased below; an empty name leaves Title null.
                    if (blockDate.Date == DateTime.Today)
                        dayName = Language.ResourceManager.GetString("Time_Today");
                    else if (blockDate.Date == DateTime.Today.AddDays(-1))
                        dayName = Language.ResourceManager.GetString("Time_Yesterday");
                    else
                        dayName = blockDate.Date.ToString("dddd");
                    char[] chars = dayName.ToCharArray();
                    if (chars.Length > 0)
                    {
                        chars[0] = Char.ToUpper(chars[0]);
                        retVal.Title = new string(chars);
                    }
                    // Seconds summed over this day's entries across all its task groups.
                    retVal.Duration = groupByTasks.Sum(tg => tg.Sum(e => e.Duration));  // this day's entries only
                    return new GroupList<TTHistoryBlock, IGrouping<TTTask, TTTimeEntry>>(retVal, groupByTasks);
                    });

            // Captured before switching threads so the append check uses the collection as it was
            // at this point.
            var currentHistory = ComplexTaskHistory;
            Device.BeginInvokeOnMainThread(() => {

                if ((currentHistory != null) && append)
                {
                    // Paged day blocks are added as they come, without merging into blocks already
                    // present.
                    foreach (var g in reallyComplexHistory)
                        currentHistory.Add(g);
                }
                else
                {
                    ComplexTaskHistory = new ObservableCollection<IGrouping<TTHistoryBlock, IGrouping<TTTask, TTTimeEntry>>>(reallyComplexHistory);
                    OnPropertyChanged("ComplexTaskHistory");
                }
                // When the new value is null and differs from the current one, paging has ended:
                // only LoadMore is raised. In every other case listeners get HistoryLoaded with
                // true for a fresh load and false for an appended page.
                if (LastTimeEntry != lastTimeEntry && lastTimeEntry == null)
                {
                    LastTimeEntry = lastTimeEntry;
                    OnPropertyChanged("LoadMore");
                }
                else
                {
                    LastTimeEntry = lastTimeEntry;
                    MessagingCenter.Send(this, "HistoryLoaded", !append);
                }

                IsTaskHistoryRefreshing = false;
            });
        }

        /// <summary>
        /// A running timer is first stopped on the service with its current description. The stop's
        /// result is ignored, and the new task replaces runningTask either way. Reset also halts a
        /// running watch and zeroes it. The return value is the result of starting the new timer,
        /// and TaskRunDescription is updated only after that attempt.
        /// </summary>
        public async Task<bool> DoTimer(TTTask task, string description = null, bool notify = true)
        {
            if (IsRunning)
                await ToggleTask(false, TaskRunDescription);
            runningTask = task;
            OnPropertyChanged("RunningTask");
            if (stopWatch == null)
                stopWatch = new Stopwatch();
            else
                stopWatch.Reset();

            var b = await ToggleTask(true, description, notify);

            TaskRunDescription = description;
            return b;
        }

        /// <summary>
        /// Смена состояния таймера
        /// </summary>
        /// <param name="Start">Включить/Выключить таймер</param>
        /// <param name="description">Описание записи. Используется при завершении работы.</param>
        /// <param name="notify">Уведомить сервер о включении/выключении таймера</param>
        /// <returns></returns>
        public async Task<bool> ToggleTask(bool Start, string description = null, bool notify = true)
        {
            bool isOkay = false;
            if (stopWatch == null)
                return isOkay;

            IsBusy = true;
            BackgroundTaskRunning = true;
            // Refreshes the display at once rather than waiting for the next tick.
            OnPropertyChanged("TimerPanel");
            if (Start)              //Пытаемся запустить
            {
                // Starting a watch that already runs does nothing and returns false.
                if (!stopWatch.IsRunning)
                {
                    //Сообщаем о запуске
                    if (notify)     //м = ttr
                    {
                        // Sends the running task's id and the description; a failed call shows the
                        // error and leaves the watch stopped.
                        var XRes = await Connector.ServiceCall(new List<KeyValuePair<string, string>>() {
                        new KeyValuePair<string, string>("m", "ttr"),
                        new KeyValuePair<string, string>("t_id", runningTask.Id),
                        new KeyValuePair<string, string>("tdesc", description)
                     }).ConfigureAwait(false);

                        if (!XRes.Success)
                        {
                            Tools.DisplayError(string.Format("({0}) {1}", XRes.Status, XRes.StatusText));
                            isOkay = false;
                        }
                        else
                            isOkay = true;
                    }
                    else
                        isOkay = true;

                    if (isOkay)
                    {
                        IsRunning = true;
                        stopWatch.Start();
                        // The one-second UI timer raises TimerPanel each tick and renews itself
                        // only while the watch runs, so it ends at the first tick after a stop.
                        Device.BeginInvokeOnMainThread(() => {
                            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                                OnPropertyChanged("TimerPanel");
                                return (stopWatch != null) && stopWatch.IsRunning;
                            });
                        });

                    }
                }
            }
            else                    //Останавливаем
            {
                // Stopping a watch that isn't running does nothing and returns false.
                if (stopWatch.IsRunning)
                {
                    //Сообщаем об остановке
                    if (notify)  //м = tts
                    {
                        var XRes = await Connector.ServiceCall(new List<KeyValuePair<string, string>>() {
                        new KeyValuePair<string, string>("m", "tts"),
                        new KeyValuePair<string, string>("tdesc", description)
                        }).ConfigureAwait(false);

                        if (!XRes.Success)
                        {
                            Tools.DisplayError(string.Format("({0}) {1}", XRes.Status, XRes.StatusText));
                            isOkay = false;
                        }
                        else
                            isOkay = true;
                    }
                    else
                        isOkay = true;

                    // Only a confirmed stop clears the watch and the running task; after a failed
                    // stop everything keeps running.
                    if (isOkay)
                    {
                        IsRunning = false;
                        stopWatch.Stop();
                        stopWatch.Reset();
                        runningTask = null;
                        OnPropertyChanged("RunningTask");
                    }
                }
            }
            // Reached on every path past the null check, balancing the increment above.
            IsBusy = false;
            BackgroundTaskRunning = false;
            return isOkay;
        }
        /// <summary>
        /// levelPage counts the supplied selections, e.g. both a task and a project give 2, neither
        /// gives 0.
        /// </summary>
        public void OpenProjects(TTTask SelectedTask = null, TTProject SelectedProject = null)
        {
            int levelPage = 0;
            if (SelectedProject != null)
                levelPage++;
            if (SelectedTask != null)
                levelPage++;

            App.MainPageInstance.NavigateWithHomebrewPage(new TimeTrackerTasksPage(this, levelPage, null, SelectedTask, SelectedProject));
        }

        /// <summary>
        /// Always opens level 2 with the given time entry; the task argument is not passed on.
        /// </summary>
        public void EditTask(TTTask task, TTTimeEntry timeEntry = null)
        {
            App.MainPageInstance.NavigateWithHomebrewPage(new TimeTrackerTasksPage(this, 2, timeEntry));
        }
    }
}
