/*
 * Base for view models. SetProperty stores a value and raises PropertyChanged only when the value
 * differs. The page reports appearing through TriggerPageAppeared, so a model can defer work until
 * its page is visible, as ActionFormViewModel does for its first form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PriteTro.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        // Set by the page on appearing/disappearing; PageAppearedDlgEvent fires when it turns true.
        public bool PageAppeared { get; private set; }
        public event Action PageAppearedDlgEvent;

        public void TriggerPageAppeared(bool appeared)
        {
            var was = PageAppeared;
            PageAppeared = appeared;
            // Fires only on a change from false to true, so repeated appearing calls do not raise
            // the event twice.
            if (appeared && !was) PageAppearedDlgEvent?.Invoke();
        }

        // Busy state from any thread.
        protected void doViewModelThrobber(bool on) => Device.BeginInvokeOnMainThread(() => IsBusy = on);

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            // An equal value returns false without running onChanged or notifying.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;
            backingStore = value;
            // onChanged runs before PropertyChanged, so listeners already see its side effects.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
