// The host: does what Android does to start and run the app (data folder, UI thread, MegaActivity, lifecycle) and turns command lines into a user's input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Firebase.Messaging;
using Android.App;
using Application = Xamarin.Forms.Application;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace PriteTro.Example
{
    /// <summary>
    /// Owns a UI thread with its own SynchronizationContext. The constructor points the Essentials
    /// folders and pickers at this host, starts the thread, creates the activity on it and waits
    /// for rest. Run parses one command line and dispatches it, waits until the app is idle, and
    /// returns the screen text with any notes. Dispose ends the thread's queue.
    /// </summary>
    public sealed class Host : IDisposable
    {
        readonly UiContext ui = new UiContext();
        readonly Thread thread;
        readonly List<string> notes = new List<string>();
        readonly Action<Exception> onError;
        /// <summary>
        /// Reference equality means each element gets its renderer once, even if the element type
        /// overrides Equals.
        /// </summary>
        readonly HashSet<VisualElement> rendered = new HashSet<VisualElement>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// asleep records Sleep and Resume, so a notification tap that brings the activity back can
        /// also resume the Forms app.
        /// </summary>
        bool disposed, asleep;

        public string DataFolder { get; }
        public PriteTro.Droid.MegaActivity Activity { get; private set; }

        public Host(string dataFolder, Action<Exception> onError = null)
        {
            this.onError = onError;
            // Making the path absolute fixes the folder, even if the current directory changes
            // later.
            DataFolder = Path.GetFullPath(dataFolder);
            var cache = Path.Combine(DataFolder, "cache");
            Directory.CreateDirectory(cache);
            Xamarin.Essentials.FileSystem.AppDataDirectory = DataFolder;
            Xamarin.Essentials.FileSystem.CacheDirectory = cache;
            ui.Error = Fail;
            // The file picker and both photo pickers all wait in Pick for a "file" command.
            Xamarin.Essentials.FilePicker.PickHandler = _ => Pick();
            Xamarin.Essentials.MediaPicker.PickPhotoHandler = _ => Pick();
            Xamarin.Essentials.MediaPicker.CapturePhotoHandler = _ => Pick();   // the camera's shot: a file too
            // A background thread does not keep the process alive after the caller exits.
            thread = new Thread(ui.Loop) { Name = "UI", IsBackground = true };
            thread.Start();
            try { Start(); }
            catch { Dispose(); throw; }
            // Waits up to 30 s for the UI to settle, but not for busy indicators; running out of
            // time only adds a note.
            WaitIdle(TimeSpan.FromSeconds(30), false);
        }

        void Start()
        {
            Invoke(() =>
            {
                Device.MainThreadContext = ui;
                // Runs inside Invoke, so the recorded id is the UI thread's and Forms main-thread
                // calls land on its queue.
                Device.MainThreadId = Environment.CurrentManagedThreadId;
                // a start in a process that already ran the app behaves like the start of a new process
                RuntimeInfo.FIRST_RUN = true;
                RuntimeInfo.DebugMode = false;
                DialogRequest.Pending.Clear();   // the alerts of an earlier run went with it
                // The property is set to null by reflection, and only if it exists, so a page from
                // an earlier host is not reused.
                typeof(App).GetProperty(nameof(App.MainPageInstance))?.SetValue(null, null);
                var activity = new PriteTro.Droid.MegaActivity();
                Activity = activity;
                activity.PerformCreate(null);   // OnCreate, OnStart, OnResume
                // Subscribed after creation, so every element added later gets its renderer as it
                // appears.
                Application.Current.DescendantAdded += (s, e) => Render(e.Element);
                Application.Current.SendStart();
            });
        }

        // as Android pauses and resumes the activity: the app goes to sleep and comes back
        public void Sleep() => Invoke(() => { asleep = true; Activity.PerformPause(); Application.Current.SendSleep(); });
        /// <summary>
        /// Clears asleep before resuming, matching Sleep in reverse.
        /// </summary>
        public void Resume() => Invoke(() => { asleep = false; Activity.PerformResume(); Application.Current.SendResume(); });

        // as Android does when an element comes on screen: its renderer, when its type has one ([ExportRenderer])
        bool Render(Element e)
        {
            // Returns false for a non-visual element, a type without a renderer, or an element
            // already rendered; HashSet.Add is false for the duplicate.
            if (!(e is VisualElement ve) || AndroidPlatform.GetRendererType(ve.GetType()) == null || !rendered.Add(ve)) return false;
            // A renderer that throws is only noted; the element still counts as rendered and is
            // not retried.
            try { AndroidPlatform.CreateRendererWithContext(ve, Activity); }
            catch (Exception x) { Note("! renderer of " + ve.GetType().Name + ": " + Short(x)); }
            return true;
        }

        /// <summary>
        /// Count walks every node, so all of them get rendered in one pass; Any would stop at the
        /// first. A true result tells WaitIdle the screen is still changing.
        /// </summary>
        bool RenderShown() => Screen.Nodes(Screen.TopPage(out _)).Count(n => Render(n.Element)) > 0;

        // device inputs: a push message or token from Firebase, a tap on a notification, the camera, a link in the web page
        void Input(string cmd, string rest)
        {
            if (cmd == "push")
            {
                // The format is "title|message|travel|badge". The appended "|||" guarantees four
                // parts: "Hi|Hello" gives ["Hi","Hello","","",""]. An empty title sends a
                // data-only message with no Notification.
                var p = (rest + "|||").Split('|').Select(x => x.Trim()).ToArray();
                var data = new Dictionary<string, string> { ["message"] = p[1] };
                if (p[2] != "") data["travel"] = p[2];
                if (p[3] != "") data["badge"] = p[3];
                // Push and token run on the caller's thread and block until the service's task
                // ends.
                FirebaseMessagingService.Deliver(new RemoteMessage(data, p[0] == "" ? null : new RemoteMessage.Notification(p[0], p[1]))).Wait();
            }
            else if (cmd == "token") FirebaseMessagingService.DeliverToken(rest).Wait();
            else Invoke(() =>
            {
                var scanner = ZXing.Mobile.MobileBarcodeScanner.Scanning;
                var web = Screen.Nodes(Screen.TopPage(out _)).Select(n => Screen.NativeWeb(n.Element)).FirstOrDefault(w => w != null);
                List<Notification> shown;
                // The list is copied under its lock, because notifications can be added from other
                // threads.
                lock (NotificationManager.Notifications) shown = NotificationManager.Notifications.ToList();
                // An empty rest picks the latest notification; otherwise "tapnotification 3" picks
                // the one whose id prints as "3".
                var n = rest == "" ? shown.LastOrDefault() : shown.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == rest);
                if (cmd == "tapnotification" && n == null) Note("! no notification " + rest);
                else if (cmd == "tapnotification")
                {
                    NotificationManager.Tap(n.Id);
                    // When the tap brought a sleeping activity back, the Forms app also gets its
                    // resume, as on a phone.
                    if (asleep && Activity.IsResumed) { asleep = false; Application.Current.SendResume(); }
                }
                else if (cmd == "link" && web == null) Note("! no web page on screen");
                else if (cmd == "link") web.FollowLink(rest);
                else if (scanner == null) Note("! no scan is open");
                else if (rest == "") scanner.Cancel();
                else if (!System.IO.File.Exists(rest)) scanner.Deliver(rest);
                else if (!scanner.DeliverImage(rest)) Note("! no code found in " + rest);
            });
        }

        public string Run(string commandLine)
        {
            // The first word, lowercased, is the command; the rest keeps its case. "Tap  Save "
            // gives cmd "tap" and rest "Save".
            var line = (commandLine ?? "").Trim();
            var sp = line.IndexOf(' ');
            var cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            try
            {
                switch (cmd)
                {
                    // These do nothing themselves; they still wait and return the screen. "wait"
                    // waits up to 30 s and also until nothing shows as busy.
                    case "": case "show": case "wait": case "quit": break;
                    case "sleep": Sleep(); break;
                    case "resume": Resume(); break;
                    case "menu": case "back": case "tap": case "type": case "pick": Invoke(() => Command(cmd, rest)); break;
                    // Input runs push and token off the UI thread and posts the other inputs to it
                    // itself.
                    case "push": case "token": case "tapnotification": case "scan": case "link": Input(cmd, rest); break;
                    case "file": Invoke(() => File(rest)); break;
                    case "scroll": Invoke(() => Scroll(rest)); break;
                    case "touch": Invoke(() => Touch(rest)); break;
                    default: Note("! unknown command: " + cmd); break;
                }
            }
            catch (Exception e) { Note("! " + Short(e)); }
            WaitIdle(TimeSpan.FromSeconds(cmd == "wait" ? 30 : 10), cmd == "wait");
            return Show();
        }

        public string Show()
        {
            var text = Invoke(() => Screen.Render());
            if (picking != null) text += "-- picking a file: file <path> | file cancel\n";
            lock (notes) { if (notes.Count > 0) text += string.Join("\n", notes) + "\n"; notes.Clear(); }
            return text;
        }

        void Command(string cmd, string rest)
        {
            // The last pending dialog is the one on top.
            var dialog = Xamarin.Forms.DialogRequest.Pending.LastOrDefault();
            if (cmd == "menu")
            {
                if (Application.Current.MainPage is FlyoutPage fp) fp.IsPresented = true;
                else Note("! no flyout menu");
            }
            else if (cmd == "back")
            {
                // Back on an alert answers it with null, as a dismissal does.
                if (dialog != null) dialog.Answer(null);
                else Back();
            }
            else if (cmd == "tap")
            {
                if (dialog != null)
                {
                    // An exact match is preferred; otherwise the first button containing the text
                    // is used.
                    var b = dialog.Buttons.FirstOrDefault(x => Screen.Same(x, rest)) ?? dialog.Buttons.FirstOrDefault(x => Screen.Has(x, rest));
                    if (b == null) Note("! an alert is open; its buttons: " + string.Join(", ", dialog.Buttons));
                    else dialog.Answer(b);
                    return;
                }
                var target = Screen.Find(rest, Screen.TapAction).FirstOrDefault();
                if (target == null) Note("! nothing to tap: " + rest);
                else Screen.TapAction(target)();
            }
            else if (dialog != null)
            {
                // Type and pick are refused while an alert covers the page.
                Note("! an alert is open; its buttons: " + string.Join(", ", dialog.Buttons));
            }
            else
            {
                bool typing = cmd == "type";
                // The null value only tests the type: a non-null action marks an element that can
                // be typed into or picked.
                Func<Screen.Node, Action> act = typing ? (n => TypeAction(n, null)) : (n => PickAction(n, null));
                // Shorter targets are tried first. "type Name John Smith" tries "Name" with "John
                // Smith", then "Name John" with "Smith". The first split whose target exists is
                // used, and only that one.
                foreach (var (what, value) in Splits(rest))
                {
                    var target = Screen.Find(what, act).FirstOrDefault();
                    if (target == null) continue;
                    try { (typing ? TypeAction(target, value) : PickAction(target, value))(); }
                    catch (Exception e) when (e is FormatException || e is OverflowException) { Note("! " + e.Message); }
                    return;
                }
                Note($"! nothing to {cmd}: {rest}");
            }
        }

        // "a b c" -> (a, "b c"), (a b, c), (a b c, ""); a quoted target comes alone
        static IEnumerable<(string, string)> Splits(string rest)
        {
            // "\"First name\" John" gives ("First name", "John"). A quote with no closing quote
            // falls back to splitting on spaces.
            if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0)
            {
                var q = rest.IndexOf('"', 1);
                yield return (rest.Substring(1, q - 1), rest.Substring(q + 1).Trim());
                yield break;
            }
            var words = rest.Split(' ');
            // The last split has an empty value. Double spaces produce empty words, which stay in
            // the joined texts.
            for (int i = 1; i <= words.Length; i++)
                yield return (string.Join(" ", words.Take(i)), string.Join(" ", words.Skip(i)));
        }

        static Action TypeAction(Screen.Node n, string value)
        {
            switch (n.Element)
            {
                case Entry en: return () => { en.Focus(); en.Text = value; en.SendCompleted(); en.Unfocus(); };   // tap, type, done: the focus leaves
                // Sets the text and presses the search button.
                case SearchBar sb: return () => { sb.Text = value; sb.OnSearchButtonPressed(); };
                // An editor gets its text and completion without a focus change.
                case Editor ed: return () => { ed.Text = value; ed.SendCompleted(); };
            }
            return null;
        }

        static Action PickAction(Screen.Node n, string value)
        {
            switch (n.Element)
            {
                case Picker p: return () =>
                {
                    // Items is used when filled; otherwise the ItemsSource entries as ToString,
                    // and an empty list when there is neither.
                    var items = p.Items != null && p.Items.Count > 0 ? p.Items.ToList()
                        : (p.ItemsSource?.Cast<object>().Select(x => x?.ToString()).ToList() ?? new List<string>());
                    var i = items.FindIndex(x => Screen.Same(x, value));
                    if (i < 0) i = items.FindIndex(x => Screen.Has(x, value));
                    // Command catches this and shows the item list in a note.
                    if (i < 0) throw new FormatException($"no item '{value}' in {string.Join(", ", items)}");
                    p.SelectedIndex = i;
                };
                case DatePicker d: return () => { d.Focus(); d.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); d.Unfocus(); };   // its dialog opens, is set and closes
                // Parsed as invariant text, such as "14:30".
                case TimePicker t: return () => t.Time = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                case CheckBox c: return () => c.IsChecked = Bool(value);
                case Switch s: return () => s.IsToggled = Bool(value);
                case CarouselView cv: return () => cv.Position = int.Parse(value, CultureInfo.InvariantCulture) - 1;   // a swipe to page n
            }
            return null;
        }

        static bool Bool(string v)
        {
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "1": case "yes": case "x": return true;
                case "false": case "off": case "0": case "no": case "": return false;
            }
            // Any word outside the two lists throws, and Command notes it.
            throw new FormatException("true or false, not " + v);
        }

        // The device's file/photo picker: a pick waits for "file <path>" or "file cancel"; one given before the pick answers it.
        TaskCompletionSource<Xamarin.Essentials.FileResult> picking;
        (bool given, Xamarin.Essentials.FileResult file) nextPick;

        Task<Xamarin.Essentials.FileResult> Pick()
        {
            // A file given before the pick answers it once and is then cleared.
            if (nextPick.given) { var f = nextPick.file; nextPick = default; return Task.FromResult(f); }
            // Otherwise a new pending pick starts; one still unanswered is replaced.
            picking = new TaskCompletionSource<Xamarin.Essentials.FileResult>();
            return picking.Task;
        }

        void File(string path)
        {
            var cancel = path == "cancel";
            // "cancel" answers with a null result, as a dismissed picker does.
            if (!cancel && !System.IO.File.Exists(path)) { Note("! no such file: " + path); return; }
            var f = cancel ? null : new Xamarin.Essentials.FileResult(Path.GetFullPath(path));
            var p = picking;
            // Cleared before answering, so Show stops printing the picking hint.
            picking = null;
            if (p != null) p.SetResult(f); else nextPick = (true, f);
        }

        // scrolls a list to its end: a list that wants more items (RemainingItemsThreshold >= 0) is told so
        void Scroll(string name)
        {
            // The returned action is only a marker for scrollable elements.
            var target = Screen.Find(name, n => n.Element is ItemsView || n.Element is ScrollView ? () => { } : null).FirstOrDefault();
            if (target == null) Note("! nothing to scroll: " + name);
            else if (target.Element is ItemsView iv && iv.RemainingItemsThreshold >= 0) iv.SendRemainingItemsThresholdReached();
            else if (target.Element is ScrollView sv) sv.SetScrolledPosition(0, Math.Max(0, sv.ContentSize.Height - sv.Height));   // to its end
        }

        // a finger on a canvas: "touch <name> x y" taps, "touch <name> x y x2 y2" drags from x y to x2 y2 (the canvas's pixels)
        void Touch(string rest)
        {
            var w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Four numbers are taken only when there are at least five words and the last four
            // parse. "touch Sign pad 10 20 30 40" is a drag on "Sign pad"; "touch pad 10 20" is a
            // tap.
            int n = w.Length >= 5 && w.Skip(w.Length - 4).All(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) ? 4 : 2;
            // When the last words are not numbers, Parse throws and Run notes the error.
            var p = w.Skip(Math.Max(0, w.Length - n)).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var target = Screen.Find(string.Join(" ", w.Take(w.Length - n)), x => x.Element is SkiaSharp.Views.Forms.SKCanvasView ? () => { } : null).FirstOrDefault();
            // Fewer than two words leave p short, and the touch is refused.
            if (target == null || p.Length < 2) { Note("! nothing to touch: " + rest); return; }
            var canvas = (SkiaSharp.Views.Forms.SKCanvasView)target.Element;
            SkiaSharp.SKPoint at = new SkiaSharp.SKPoint(p[0], p[1]), to = n == 4 ? new SkiaSharp.SKPoint(p[2], p[3]) : at;
            // A press, a move only for a drag, then a release at the end point with contact ended.
            canvas.SendTouch(new SkiaSharp.Views.Forms.SKTouchEventArgs(1, SkiaSharp.Views.Forms.SKTouchAction.Pressed, at, true));
            if (n == 4) canvas.SendTouch(new SkiaSharp.Views.Forms.SKTouchEventArgs(1, SkiaSharp.Views.Forms.SKTouchAction.Moved, to, true));
            canvas.SendTouch(new SkiaSharp.Views.Forms.SKTouchEventArgs(1, SkiaSharp.Views.Forms.SKTouchAction.Released, to, false));
        }

        // Android's back key: the top modal page, else the main page (the open flyout closes, the navigation stack pops)
        void Back()
        {
            var main = Application.Current.MainPage;
            var modals = main.Navigation.ModalStack;
            // A modal page that does not handle the key is popped without awaiting.
            if (modals.Count > 0) { if (!modals[modals.Count - 1].SendBackButtonPressed()) main.Navigation.PopModalAsync(); }
            else if (!main.SendBackButtonPressed()) Note("! back: nothing to go back to (a phone would leave the app)");
        }

        void WaitIdle(TimeSpan max, bool untilNotBusy)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < max)
            {
                // Rest needs all of these: an empty queue quiet for 150 ms, no new renderer, no
                // web page loading and no download running. With untilNotBusy, the screen must
                // also show nothing busy. Checks repeat every 20 ms.
                if (ui.Idle(150) && !Invoke(RenderShown) && Android.Webkit.WebView.Loading == 0 && DownloadManager.Running == 0
                    && (!untilNotBusy || !Invoke(Screen.Busy))) return;
                Thread.Sleep(20);
            }
            // Running out of time only adds a note; Run still returns the screen.
            Note(untilNotBusy ? "! still busy after " + (int)max.TotalSeconds + " s" : "! the UI thread did not come to rest");
        }

        void Note(string s) { lock (notes) notes.Add(s); }

        /// <summary>
        /// Receives exceptions that escape callbacks on the UI thread.
        /// </summary>
        void Fail(Exception e)
        {
            Note("! " + Short(e));
            onError?.Invoke(e);
        }

        static string Short(Exception e)
        {
            while (e is TargetInvocationException || e is AggregateException && e.InnerException != null) e = e.InnerException;
            // The first stack frame that mentions PriteTro shows where in the app the error arose.
            var frame = e.StackTrace?.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Contains("PriteTro"));
            return $"{e.GetType().Name}: {e.Message}" + (frame != null ? " (" + frame + ")" : "");
        }

        public void Invoke(Action a) => Invoke<object>(() => { a(); return null; });

        // runs f on the UI thread and returns its result; rethrows its exception
        public T Invoke<T>(Func<T> f)
        {
            // On the UI thread, f runs directly, since waiting on the queue from there would never
            // end.
            if (Environment.CurrentManagedThreadId == ui.ThreadId) return f();
            T result = default;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                ui.Post(_ =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                }, null);
                // Waits up to 60 s for the callback to finish.
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("the UI thread is blocked");
            }
            // Rethrows with the original stack trace.
            error?.Throw();
            return result;
        }

        // starts f on the UI thread and waits for its task (its awaits come back to the UI thread)
        public T Await<T>(Func<Task<T>> f)
        {
            // The task is created on the UI thread, so its awaits resume there, while this thread
            // waits up to 30 s. A failed task throws an AggregateException from Result.
            var t = Invoke(f);
            if (!t.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("the task did not end");
            return t.Result;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (disposed) return;
            disposed = true;
            // After CompleteAdding, Loop runs the items already queued and then ends; Join waits
            // up to 5 s.
            ui.Stop();
            thread.Join(5000);
            if (Device.MainThreadContext == ui) Device.MainThreadContext = null;
        }

        // The UI thread's queue: runs posted callbacks one at a time, in order.
        sealed class UiContext : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            /// <summary>
            /// pending counts callbacks posted but not finished; last is the tick of the latest
            /// post or finish.
            /// </summary>
            int pending;
            long last;
            public int ThreadId = -1;
            public Action<Exception> Error;

            public override void Post(SendOrPostCallback d, object state)
            {
                // Counted before Add, so Idle never sees zero while an item is queued. After Stop,
                // Add throws and the count is taken back.
                Interlocked.Increment(ref pending);
                Interlocked.Exchange(ref last, Environment.TickCount64);
                try { queue.Add((d, state)); }
                catch (InvalidOperationException) { Interlocked.Decrement(ref pending); }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // A Send on the UI thread runs inline; waiting on itself would never end.
                if (Environment.CurrentManagedThreadId == ThreadId) { d(state); return; }
                ExceptionDispatchInfo error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ => { try { d(state); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } }, null);
                    done.Wait();
                }
                error?.Throw();
            }

            /// <summary>
            /// Every copy is this instance, so all continuations share one queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            public void Loop()
            {
                // Set on the UI thread itself, so awaits there come back to this queue.
                ThreadId = Environment.CurrentManagedThreadId;
                SetSynchronizationContext(this);
                foreach (var (d, state) in queue.GetConsumingEnumerable())
                {
                    try { d(state); }
                    catch (Exception e) { Error?.Invoke(e); }
                    finally
                    {
                        // The time is updated before the count drops, so Idle sees the finish as
                        // recent activity.
                        Interlocked.Exchange(ref last, Environment.TickCount64);
                        Interlocked.Decrement(ref pending);
                    }
                }
            }

            /// <summary>
            /// With quietMs 150, the queue is idle only when nothing is pending and the last post
            /// or finish was at least 150 ms ago.
            /// </summary>
            public bool Idle(int quietMs) => Volatile.Read(ref pending) == 0 && Environment.TickCount64 - Interlocked.Read(ref last) >= quietMs;

            public void Stop() => queue.CompleteAdding();
        }
    }
}
