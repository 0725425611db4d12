/*
 * Prepares the welcome carousel pages and tracks whether the current position is the last page.
 * InitPages takes pages from Storage.GetWelcome or from the constructor list and may drop
 * already-seen ones with CullWelcomes. It then wraps each page in a viewport HTML page and fills
 * in pictures concurrently, before publishing WelcomePages and resetting Position to 0.
 * CullWelcomes is static, so LoadDataViewModel calls it too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using PriteTro.Models;
using PriteTro.Data;
using PriteTro.Services;

namespace PriteTro.ViewModels
{
    public class WelcomeViewModel : BaseViewModel
    {
        List<Item> welcomePages;
        int position;

        public List<Item> WelcomePages
        {
            get => welcomePages;

            set => SetProperty(ref welcomePages, value);
        }

        /// <summary>
        /// With 4 pages, position 3 or above sets IsLastPage and lower positions set IsNotLastPage.
        /// An empty or null list forces IsLastPage.
        /// </summary>
        public int Position
        {
            get => position;
            set
            {
                SetProperty(ref position, value);
                var count = welcomePages?.Count;
                if ((count ?? 0) == 0)
                {
                    IsNotLastPage = false;
                    IsLastPage = true;
                    return;
                }

                bool b = position >= ((count - 1) ?? 0);
                if (b != isLast) IsLastPage = b;
                var bb = !b;
                if (bb != isNotLast) IsNotLastPage = bb;
            }
        }
        public bool isLast, isNotLast;

        public bool IsLastPage { get => isLast; set => SetProperty(ref isLast, value); }

        public bool IsNotLastPage { get => isNotLast; set => SetProperty(ref isNotLast, value); }

        List<Item> WelcomePagesKeep;
        readonly bool Cull;

        public WelcomeViewModel(List<Item> welcomepages = null, bool cull = true)
        {
            WelcomePagesKeep = welcomepages;
            Cull = cull;
        }

        public async void InitPages()
        {
            IsBusy = true;
            List<Item> lWelcome;
            // With no supplied list, Storage.GetWelcome receives the Cull flag; a supplied list is
            // culled here only when Cull is true.
            if (WelcomePagesKeep is null)
                lWelcome = await Storage.GetWelcome(Cull);
            else if (Cull)
                lWelcome = CullWelcomes(WelcomePagesKeep);
            else
                lWelcome = WelcomePagesKeep;
            WelcomePagesKeep = null;

            List<Task> tasks = new List<Task>();
            lWelcome?.ForEach((i) =>
        {
            // Each page is processed on the thread pool and all are awaited together; pages are
            // changed in place, so list order is kept.
            var tsk = Task.Run(async () =>
            {
                var itmText = i.Text;
                if (!itmText.Contains("<html"))
                    itmText = "<html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1\"></head><body>" + itmText + "</body></html>";

                i.Text = await Tools.FillHtmlWithPictures(itmText);
            });
            tasks.Add(tsk);
        });
            await Task.WhenAll(tasks).ConfigureAwait(false);

            if (Device.RuntimePlatform == Device.Android)// iOS OK, Android need
                await Task.Delay(100);
            // An empty list is not published, leaving WelcomePages as it was.
            if (lWelcome.Count != 0)
            {
                //Предположительный случай для Андроида и прочих с таймингом прогрузки контента.
                WelcomePages = lWelcome;
            }
            IsBusy = false;

            Position = 0;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(IsLastPage));
            OnPropertyChanged(nameof(IsNotLastPage));
        }

        public static List<Item> CullWelcomes(List<Item> welcomepages)
        {
            // The seen list is one stored string. A page is removed when its ID is found anywhere
            // in that string with IndexOf, and an empty or missing setting returns the input list
            // unchanged.
            string welcomedList = Storage.Setting(SettingType.welcomedlist);
            if (!string.IsNullOrEmpty(welcomedList)) // Проверяем, что welcomedlist не пустой
            {
                welcomepages = welcomepages
                .Where(p => welcomedList.IndexOf(p.ID) < 0) // Фильтруем список
                .ToList();
            }
            return welcomepages;
        }
    }
}
