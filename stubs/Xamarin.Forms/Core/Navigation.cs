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

    public enum DialogKind { Alert, ActionSheet, Prompt }

    // Host contract: a dialog waiting for the user's answer. Answer(buttonText) completes it; prompts answer with the
    // accept button (result = Text), the cancel button or null (result = null), or any other string (the typed text).
    public sealed class DialogRequest
    {
        public static ObservableCollection<DialogRequest> Pending { get; } = new ObservableCollection<DialogRequest>();

        readonly TaskCompletionSource<string> tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public DialogKind Kind { get; private set; }
        public Page Page { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public string[] Buttons { get; private set; }
        public string Accept { get; private set; }
        public string Cancel { get; private set; }
        public string Destruction { get; private set; }
        public string Placeholder { get; private set; }
        public string Text { get; set; }
        public Task<string> Task => tcs.Task;

        internal static Task<string> Show(Page page, DialogKind kind, string title, string message, string accept, string cancel, string destruction, string[] buttons, string text = null, string placeholder = null)
        {
            var r = new DialogRequest
            {
                Kind = kind, Page = page, Title = title, Message = message, Accept = accept, Cancel = cancel, Destruction = destruction,
                Buttons = buttons ?? new string[0], Text = text, Placeholder = placeholder
            };
            if (Device.IsOnMainThread) Pending.Add(r); else Device.BeginInvokeOnMainThread(() => Pending.Add(r));
            return r.Task;
        }

        public void Answer(string buttonTextOrNull)
        {
            if (tcs.Task.IsCompleted) return;
            string result = buttonTextOrNull;
            if (Kind == DialogKind.Prompt)
                result = buttonTextOrNull == null || buttonTextOrNull == Cancel ? null : buttonTextOrNull == Accept ? Text : buttonTextOrNull;
            Pending.Remove(this);
            tcs.TrySetResult(result);
        }

        public override string ToString() => $"{Kind}: {Title} {Message} [{string.Join(" | ", Buttons)}]";
    }
}
