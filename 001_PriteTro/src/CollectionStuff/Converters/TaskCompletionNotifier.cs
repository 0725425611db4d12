/*
 * Wraps a task so that bindings can read IsCompleted and Result, and it raises change
 * notifications for both on the main thread once a pending task finishes, however it finishes.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Converters
{
    public class TaskCompletionNotifier<T> : INotifyPropertyChanged
    {
        public TaskCompletionNotifier(Task<T> task)
        {
            Task = task;
            // A task that is already complete gets no continuation, because the first read of the
            // properties already sees their final values.
            if (!task.IsCompleted)
            {
                task.ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsCompleted"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Result"));
                }), TaskScheduler.Default);
            }
        }

        public Task<T> Task { get; }

        public bool IsCompleted => Task.IsCompleted;

        /// <summary>
        /// Task.Result is read only after a successful run. A pending, faulted or cancelled task
        /// gives default(T), so reading it never blocks and never throws AggregateException.
        /// </summary>
        public T Result => Task.Status == TaskStatus.RanToCompletion ? Task.Result : default(T);

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
