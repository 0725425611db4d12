// Stand-in for Xamarin.Forms: INavigation and the per-element navigation (NavigationPage stack, Application-wide modal stack); DialogRequest (host contract).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }

    // Navigation of an element: the nearest enclosing NavigationPage's stack; modal pages on the Application.
    internal sealed class NavigationProxy : INavigation
    {
        readonly Element owner;
        public NavigationProxy(Element owner) { this.owner = owner; }

        NavigationPage Nav
        {
            get
            {
                for (var e = owner; e != null; e = e.RealParent)
                    if (e is NavigationPage np) return np;
                return null;
            }
        }

        /// <summary>
        /// Throws with the Android wording on every platform whenever no NavigationPage encloses
        /// the owner. In Xamarin.Forms the running platform throws, so the message names iOS on
        /// iOS.
        /// </summary>
        NavigationPage RequireNav(string what) => Nav ?? throw new InvalidOperationException($"{what} is not supported globally on Android, please use a NavigationPage.");

        static Application App => Application.Current ?? throw new InvalidOperationException("No Application.Current for modal navigation.");

        public IReadOnlyList<Page> ModalStack => Application.Current?.ModalStackInternal.ToList() ?? new List<Page>();

        public IReadOnlyList<Page> NavigationStack => Nav?.Stack.ToList() ?? new List<Page>();

        public void InsertPageBefore(Page page, Page before) => RequireNav("InsertPageBefore").InsertPageBeforeInternal(page, before);
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) => RequireNav("PopAsync").PopAsync(animated);
        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated) => App.PopModal(null, animated);
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => RequireNav("PopToRootAsync").PopToRootAsync(animated);
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) => RequireNav("PushAsync").PushAsync(page, animated);
        public Task PushModalAsync(Page page) => PushModalAsync(page, true);
        public Task PushModalAsync(Page page, bool animated) => App.PushModal(page, animated);
        public void RemovePage(Page page) => RequireNav("RemovePage").RemovePageInternal(page);
    }

    // Host contract: a dialog waiting for the user's answer. Answer(buttonText) completes it.
    public sealed class DialogRequest
    {
        public static ObservableCollection<DialogRequest> Pending { get; } = new ObservableCollection<DialogRequest>();

        readonly TaskCompletionSource<string> tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Page Page { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public string[] Buttons { get; private set; }
        public Task<string> Task => tcs.Task;

        internal static Task<string> Show(Page page, string title, string message, string[] buttons)
        {
            var r = new DialogRequest
            {
                Page = page, Title = title, Message = message,
                Buttons = buttons ?? new string[0]
            };
            // No dialog is shown. The request waits in Pending until the host calls Answer,
            // whereas Xamarin.Forms has the platform display a native alert.
            if (Device.IsOnMainThread) Pending.Add(r); else Device.BeginInvokeOnMainThread(() => Pending.Add(r));
            return r.Task;
        }

        public void Answer(string buttonTextOrNull)
        {
            if (tcs.Task.IsCompleted) return;
            Pending.Remove(this);
            tcs.TrySetResult(buttonTextOrNull);
        }

        public override string ToString() => $"Alert: {Title} {Message} [{string.Join(" | ", Buttons)}]";
    }
}
