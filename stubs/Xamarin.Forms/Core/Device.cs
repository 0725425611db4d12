// Stand-in for Xamarin.Forms: Device, OnPlatform/On/OnIdiom, DependencyService, DependencyAttribute, MessagingCenter, Command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    /// <summary>
    /// Imitates the Xamarin.Forms Device, OnPlatform, OnIdiom, DependencyService, MessagingCenter
    /// and Command types so code can run without a platform host. Main-thread work is posted to
    /// MainThreadContext when the host sets it, and runs inline on the caller's thread otherwise.
    /// The Device properties are plain values with fixed defaults, and OnPlatform and OnIdiom read
    /// them when converted.
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// Only these three platform names are defined here. Xamarin.Forms also defines others,
        /// such as macOS, Tizen, WPF and GTK.
        /// </summary>
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        // Host contract: the UI thread's context (posts go there; when null they run inline) and its thread id.
        public static SynchronizationContext MainThreadContext { get; set; }
        public static int MainThreadId { get; set; } = -1;

        /// <summary>
        /// RuntimePlatform, Idiom and FlowDirection are publicly settable here, with fixed
        /// defaults. In Xamarin.Forms the platform supplies them and user code cannot assign them.
        /// </summary>
        public static string RuntimePlatform { get; set; } = Android;
        public static TargetIdiom Idiom { get; set; } = TargetIdiom.Phone;
        public static FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;

        internal static bool IsOnMainThread => MainThreadContext == null || MainThreadId < 0 || Thread.CurrentThread.ManagedThreadId == MainThreadId;

        /// <summary>
        /// With no MainThreadContext the action runs synchronously on the calling thread, so its
        /// exceptions reach the caller. Xamarin.Forms posts through platform services instead, and
        /// those must be initialized first.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            var ctx = MainThreadContext;
            if (ctx == null) action();
            else ctx.Post(_ => action(), null);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
            => InvokeOnMainThreadAsync(() => { action(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(() =>
            {
                try { tcs.TrySetResult(func()); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
            => InvokeOnMainThreadAsync<object>(async () => { await funcTask().ConfigureAwait(false); return null; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            var tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(async () =>
            {
                try { tcs.TrySetResult(await funcTask()); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        // Runs callback every interval on the main thread while it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            int running = 0;
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref running, 1) == 1) return;
                BeginInvokeOnMainThread(() =>
                {
                    bool again;
                    try { again = callback(); }
                    catch { again = false; throw; }
                    finally { Interlocked.Exchange(ref running, 0); }
                    if (!again) timer.Dispose();
                });
            }, null, interval, interval);
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => GetNamedSize(size, targetElementType);

        /// <summary>
        /// These sizes are fixed numbers that ignore the platform, the target element type and
        /// useOldSizes. Xamarin.Forms asks the platform, so its sizes vary by platform and element.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return targetElementType != null && targetElementType.Name == "Button" ? 14 : 14;
            }
        }

    }

    [ContentProperty("Platforms")]
    public class OnPlatform<T>
    {
        public OnPlatform() { Platforms = new List<On>(); }
        public IList<On> Platforms { get; private set; }
        public T Default { get; set; }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (var on in onPlatform.Platforms)
                if (on.Platform != null && on.Platform.Contains(Device.RuntimePlatform))
                {
                    object v = on.Value;
                    if (BindableProperty.TryConvertTo(typeof(T), ref v)) return (T)v;
                }
            return onPlatform.Default;
        }
    }

    [ContentProperty("Value")]
    public class On
    {
        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public class OnIdiom<T>
    {
        public T Phone { get; set; }
        public T Tablet { get; set; }
        public T Desktop { get; set; }
        public T TV { get; set; }
        public T Watch { get; set; }
        public T Default { get; set; }

        /// <summary>
        /// A member that is left at or set to default(T) counts as unset and yields Default, so an
        /// explicit null, 0 or false for the current idiom is never returned. Xamarin.Forms instead
        /// records whether each member was set.
        /// </summary>
        public static implicit operator T(OnIdiom<T> onIdiom)
        {
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone: return IsSet(onIdiom.Phone) ? onIdiom.Phone : onIdiom.Default;
                case TargetIdiom.Tablet: return IsSet(onIdiom.Tablet) ? onIdiom.Tablet : onIdiom.Default;
                case TargetIdiom.Desktop: return IsSet(onIdiom.Desktop) ? onIdiom.Desktop : onIdiom.Default;
                case TargetIdiom.TV: return IsSet(onIdiom.TV) ? onIdiom.TV : onIdiom.Default;
                case TargetIdiom.Watch: return IsSet(onIdiom.Watch) ? onIdiom.Watch : onIdiom.Default;
                default: return onIdiom.Default;
            }
        }

        static bool IsSet(T value) => !EqualityComparer<T>.Default.Equals(value, default(T));
    }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        public Type Implementor { get; private set; }
    }

    public static class DependencyService
    {
        static readonly object locker = new object();
        static readonly Dictionary<Type, Type> types = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (locker)
            {
                if (instances.TryGetValue(typeof(T), out var inst) && fetchTarget == DependencyFetchTarget.GlobalInstance) return (T)inst;
                var impl = FindImplementor(typeof(T));
                if (impl == null) return null;
                if (fetchTarget == DependencyFetchTarget.NewInstance) return (T)Activator.CreateInstance(impl);
                if (!instances.TryGetValue(impl, out inst)) inst = Activator.CreateInstance(impl);
                instances[typeof(T)] = inst;
                return (T)inst;
            }
        }

        public static T Resolve<T>(DependencyFetchTarget fallbackFetchTarget = DependencyFetchTarget.GlobalInstance) where T : class => Get<T>(fallbackFetchTarget);

        static Type FindImplementor(Type t)
        {
            if (types.TryGetValue(t, out var impl)) return impl;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) RegisterAssembly(asm);
            if (types.TryGetValue(t, out impl)) return impl;
            impl = types.Values.FirstOrDefault(x => t.IsAssignableFrom(x));
            if (impl != null) types[t] = impl;
            return impl;
        }

        public static void Register<T>() where T : class => Register(typeof(T));

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (locker) { types[typeof(T)] = typeof(TImpl); instances.Remove(typeof(T)); }
        }

        // Registers a type under itself and every interface it implements.
        public static void Register(Type implementorType)
        {
            lock (locker)
            {
                if (!types.ContainsKey(implementorType)) types[implementorType] = implementorType;
                foreach (var i in implementorType.GetInterfaces())
                    if (!types.ContainsKey(i)) types[i] = implementorType;
            }
        }

        // Registers the [assembly: Dependency(typeof(X))] types of an assembly.
        public static void RegisterAssembly(Assembly assembly)
        {
            lock (locker)
            {
                if (!scanned.Add(assembly)) return;
                foreach (var attr in assembly.GetCustomAttributes<DependencyAttribute>()) Register(attr.Implementor);
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public Type SenderType;
            public Type ArgsType;
            public string Message;
            public object Source;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            if (sender == null) throw new ArgumentNullException(nameof(sender));
            Deliver(sender, typeof(TSender), typeof(TArgs), message, args);
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            if (sender == null) throw new ArgumentNullException(nameof(sender));
            Deliver(sender, typeof(TSender), null, message, null);
        }

        static void Deliver(object sender, Type senderType, Type argsType, string message, object args)
        {
            List<Subscription> targets;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                targets = subscriptions.Where(s => s.Message == message && s.SenderType == senderType && s.ArgsType == argsType
                    && (s.Source == null || ReferenceEquals(s.Source, sender))).ToList();
            }
            foreach (var s in targets)
            {
                bool still;
                lock (subscriptions) still = subscriptions.Contains(s);
                if (still) s.Callback(sender, args);
            }
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            Add(new Subscription { Subscriber = new WeakReference(subscriber), SenderType = typeof(TSender), ArgsType = typeof(TArgs), Message = message, Source = source,
                Callback = (s, a) => callback((TSender)s, (TArgs)a) });
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            Add(new Subscription { Subscriber = new WeakReference(subscriber), SenderType = typeof(TSender), ArgsType = null, Message = message, Source = source,
                Callback = (s, a) => callback((TSender)s) });
        }

        static void Add(Subscription s) { lock (subscriptions) subscriptions.Add(s); }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
            => Remove(subscriber, typeof(TSender), typeof(TArgs), message);

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
            => Remove(subscriber, typeof(TSender), null, message);

        static void Remove(object subscriber, Type senderType, Type argsType, string message)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => ReferenceEquals(s.Subscriber.Target, subscriber) && s.SenderType == senderType && s.ArgsType == argsType && s.Message == message);
        }

    }

    public class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public Command(Action<object> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }
        public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute)
        {
            this.canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
        }
        public Command(Action execute, Func<bool> canExecute) : this(o => execute(), o => canExecute())
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            if (canExecute == null) throw new ArgumentNullException(nameof(canExecute));
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);
        public void Execute(object parameter) => execute(parameter);
        /// <summary>
        /// Nothing in this stub raises CanExecuteChanged. Xamarin.Forms Command raises it through
        /// ChangeCanExecute, which this class does not have.
        /// </summary>
        public event EventHandler CanExecuteChanged;
    }

    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => { if (IsValidParameter(o)) execute((T)o); }) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        public Command(Action<T> execute, Func<T, bool> canExecute)
            : base(o => { if (IsValidParameter(o)) execute((T)o); }, o => IsValidParameter(o) && canExecute((T)o))
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            if (canExecute == null) throw new ArgumentNullException(nameof(canExecute));
        }

        static bool IsValidParameter(object o)
        {
            if (o != null) return o is T;
            var t = typeof(T);
            if (Nullable.GetUnderlyingType(t) != null) return true;
            return !t.IsValueType;
        }
    }
}
