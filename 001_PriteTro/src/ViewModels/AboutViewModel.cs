/*
 * Exposes one command that opens a fixed web address in the system browser through
 * Xamarin.Essentials.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace PriteTro.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            OpenWebCommand = new Command(async () => await Browser.OpenAsync("https://portal.example/"));
        }

        public ICommand OpenWebCommand { get; }
    }
}
