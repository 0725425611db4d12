/*
 * Drives the app through a Host as a user would and checks the About, Debug, Favorites and Review
 * routes and the version checks made on start and resume. Most tests use the class's shared
 * ServerFixture, log in through LogIn and read the text screens that UserSteps.Run returns. Until
 * polls for pages that background work opens, and Debug reaches the debug page by tapping the
 * logo. The last two tests start their own servers with other feed files and open a second Host on
 * the same folder, so the app's stored data carries over as in a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 4, items 1-5, through the host as a user: About, Debug, Favorites, Review, the update check on start and resume.
    public class RouteTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// The text the About page shows for both the server name and the login while nobody is
        /// logged in; it is expected again after Sterilize clears the data.
        /// </summary>
        const string NotLoggedIn = "Пользователь не авторизован";
        readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own empty app
        /// folder, removed in Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-routes-" + Guid.NewGuid().ToString("N"));

        public RouteTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Failures are swallowed so that a folder that is missing or still in use does not fail a
        /// test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        static string LogIn(Host host, string url)
        {
            var screen = Login(host, url);
            // Login returns the screen after the load; when that is the welcome page, tapping
            // close_gray dismisses it, so callers always continue from the page behind it.
            return screen.StartsWith("== WelcomePage") ? Run(host, "tap close_gray") : screen;
        }

        // the update check runs off the UI thread: shows the screen until it starts with the page
        static string Until(Host host, string page)
        {
            var screen = host.Show();
            // Each round sleeps 200 ms and asks for the screen again with "wait", for up to 15 s;
            // the last screen is returned even on timeout, so the caller's StartsWith assert
            // reports the failure.
            for (var sw = Stopwatch.StartNew(); !screen.StartsWith("== " + page) && sw.ElapsedMilliseconds < 15000; screen = host.Run("wait")) Thread.Sleep(200);
            return screen;
        }

        /// <summary>
        /// Opens About from the menu and taps the logo seven times; the About test shows that
        /// exactly the seventh tap opens DebugPage.
        /// </summary>
        static string Debug(Host host) => Run(host, new[] { "menu", "tap " + Language.Menu_About }.Concat(Enumerable.Repeat("tap splashlogo.png", 7)).ToArray());

        [Fact]
        public void InDebugModeTheStartedWebserverServesAnUnpackedPackageOverLoopback()
        {
            using var host = new Host(dir);
            LogIn(host, server.Url);
            Debug(host);
            // Start Webserver appears in the menu only while debug mode is on.
            Run(host, "pick DebugModeChk true", "menu");
            var started = Run(host, "tap Start Webserver");
            // The address is read from the toast line; Single fails if no toast or more than one
            // carries it.
            var url = started.Split('\n').Single(l => l.StartsWith("-- toast: Web server: ")).Substring("-- toast: Web server: ".Length).Trim();
            Assert.StartsWith("http://127.0.0.1:", url);
            // Opens a zip package from the documents tree and confirms both prompts; in debug mode
            // it is unpacked and served instead of opened.
            Run(host, "menu", "tap " + Language.Home, "tap Documents", "tap Manuals", "tap Course", "tap course.zip", "tap Yep", "tap horosho");
            // The web view must point at the package's start page under the loopback address from
            // the toast.
            Assert.Contains("OBRELINWebView#ContentHtml " + url + "/1/start.html \"Course start\"", Run(host, "wait"));
            using var http = new HttpClient();
            Assert.Contains("Lesson 1", http.GetStringAsync(url + "/1/start.html").Result);
            // The log file, addressed above the package folder, must not be served.
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url + "/../pritetro.log").Result.StatusCode);
            Assert.Contains("-- opened: ", Run(host, "menu", "tap " + Language.Home, "tap Company", "tap About the company", "wait", "tap notes.txt"));   // not a zip: opened as without debug mode
        }

        [Fact]
        public void AboutShowsAppLoginAndServerNamePortalAndTuningAndSevenTapsOnTheLogoOpenDebug()
        {
            using var host = new Host(dir);
            // Before any login both fields show NotLoggedIn.
            var anonymous = Run(host, "menu", "tap " + Language.Menu_About);
            Assert.Contains("Имя сервера: " + NotLoggedIn, anonymous);
            Assert.Contains("Логин: " + NotLoggedIn, anonymous);

            LogIn(host, server.Url);
            var about = Run(host, "menu", "tap " + Language.Menu_About);
            Assert.StartsWith("== AboutPage \"" + Language.Menu_About + "\"", about);
            // Application name followed by version and build number.
            Assert.Contains("Label \"PriteTro 1.0 (1)\"", about);
            Assert.Contains("Имя сервера: Mirirel Demo Server", about);         // slip 14: aux_p sent once encoded, which the server reads
            Assert.Contains("Логин: anna", about);
            Assert.Contains("-- opened: https://portal.example/", Run(host, "tap Портал Компании"));
            Assert.Contains("-- app settings shown", Run(host, "tap " + Language.Tuning));

            // Six taps must keep the About page, so the switch happens on the seventh tap and no
            // earlier.
            for (int i = 0; i < 6; i++) Assert.StartsWith("== AboutPage", Run(host, "tap splashlogo.png"));
            Assert.StartsWith("== DebugPage", Run(host, "tap splashlogo.png"));
        }

        [Fact]
        public void DebugModeSwitchesTheLogAndMenuShowsTheServerAndSterilizeEmptiesTheDataAndGoesHome()
        {
            using var host = new Host(dir);
            // DebugMode and the logger are static app state; the finally block resets them on the
            // app's thread so that later tests in the same process start without debug mode or an
            // open log.
            try
            {
                LogIn(host, server.Url);
                var debug = Debug(host);
                Assert.StartsWith("== DebugPage", debug);
                Assert.Contains("Label \"ServerUrl:\"\n  Label \"" + server.Url + "\"", debug);   // slip 17
                // The instance id is read through the host on the app's side and must appear as a
                // label on the debug page.
                Assert.Contains("Label \"" + host.Await(() => PriteTro.Data.Storage.InstanceID()) + "\"", debug);
                Assert.Contains("CheckBox#DebugModeChk [ ]", debug);
                // OpenLog is offered only after debug mode is switched on.
                Assert.DoesNotContain("OpenLog", debug);

                var on = Run(host, "pick DebugModeChk true");
                Assert.Contains("Label \"Debug mode on\"", on);
                // Switching debug mode on creates the logger; switching it off at 106 clears
                // Logger.Get again.
                Assert.True(host.Invoke(() => PriteTro.Services.Logger.Get != null));
                // The log lives directly in the app folder.
                Assert.Contains("-- opened: " + Path.Combine(dir, "pritetro.log"), Run(host, "tap OpenLog"));
                Assert.Contains("-- toast: Done and done.", Run(host, "tap ClearLog"));
                // ClearLog empties the log file but leaves it in place, so ReadAllText succeeds.
                Assert.Equal("", File.ReadAllText(Path.Combine(dir, "pritetro.log")));
                Assert.Contains("Start Webserver", Run(host, "menu"));

                var off = Run(host, "back", "pick DebugModeChk false");
                Assert.Contains("Label \"Debug mode off\"", off);
                Assert.True(host.Invoke(() => PriteTro.Services.Logger.Get == null));
                Assert.DoesNotContain("Start Webserver", Run(host, "menu"));

                // Sterilization runs in the background; the following "wait" lets it finish and
                // land on the empty home page.
                Assert.Contains("-- toast: Sterilization started...", Run(host, "back", "tap Sterilize..."));
                var home = Run(host, "wait");
                Assert.StartsWith("== ItemsPage", home);
                Assert.DoesNotContain("ItemContainer", home);
                // GetFiles throws if the folder is gone, so the blob folder must still exist but
                // hold no files.
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "WTXBlobz")));
                var menu = Run(host, "menu");
                Assert.DoesNotContain("News", menu);
                Assert.DoesNotContain(Language.Menu_Favorites, menu);
                // Sterilize also logs the user out.
                Assert.Contains("Логин: " + NotLoggedIn, Run(host, "tap " + Language.Menu_About));
            }
            finally { host.Invoke(() => { PriteTro.RuntimeInfo.DebugMode = false; PriteTro.Services.Logger.CeaseLog(); }); }
        }

        [Fact]
        public void FavoritesListsWhatWasMarkedAndOpensItAndReviewRecordsTheStoreAddress()
        {
            using var host = new Host(dir);
            LogIn(host, server.Url);
            // A fresh login starts with no favorites.
            Assert.Contains("(0 items)", Run(host, "menu", "tap " + Language.Menu_Favorites));
            // Tapping the empty star on the document marks it as a favorite.
            Run(host, "menu", "tap " + Language.Home, "tap Documents", "tap Security policy", "tap star_empty.png");
            var favorites = Run(host, "menu", "tap " + Language.Menu_Favorites);
            Assert.StartsWith("== ContentPage \"" + Language.Menu_Favorites + "\"", favorites);
            Assert.Contains("(1 items)", favorites);
            Assert.Contains("Label \"Security policy\"", favorites);
            Assert.StartsWith("== ItemDetailPage \"Security policy\"", Run(host, "tap Security policy"));
            // Going back from the document returns to the favorites list, which still holds the
            // one item.
            Assert.Contains("(1 items)", Run(host, "back"));

            var review = Run(host, "menu", "tap " + Language.Review);
            Assert.Contains("-- opened: market://details?id=com.mirirel.pritetro", review);
            Assert.StartsWith("== ContentPage \"" + Language.Menu_Favorites + "\"", review);   // the store opens over the app
        }

        [Fact]
        public void ANewerAppOnTheServerOpensTheUpdatePageOnStartWhoseLastPageOpensTheStore()
        {
            // A second server whose feed announces a newer app; it is disposed when the test ends.
            using var newer = new ServerFixture("routes-newapp.json");
            using (var host = new Host(dir))
            {
                Assert.StartsWith("== ItemsPage", LogIn(host, newer.Url));      // the check runs on start and resume only
                // Sleeping and resuming triggers the check that the login itself did not.
                Run(host, "sleep", "resume");
                Assert.StartsWith("== UpdateAppPage", Until(host, "UpdateAppPage"));
            }
            // A new Host on the same folder acts as a restart, and the check on start opens the
            // update page again.
            using var again = new Host(dir);
            var update = Until(again, "UpdateAppPage");
            // The feed gives two pages; only the first has a Next button.
            Assert.Contains("1/2", update);
            Assert.Contains("Version 1.0.2 Documents open faster.", update);
            Assert.Contains("Button \"" + Language.Next + "\"", update);
            var last = Run(again, "tap " + Language.Next);
            Assert.Contains("2/2", last);
            Assert.DoesNotContain("Button \"" + Language.Next + "\"", last);
            // Refresh on the last page opens the store address.
            Assert.Contains("-- opened: https://play.example/store/apps/details?id=pritetro", Run(again, "tap " + Language.Refresh));
            // Pushes an update page built directly from one item, on the app's thread.
            again.Invoke(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new Views.UpdateAppPage(new() { new Models.UpdateAppItem { Text = "Offline maps" } })));
            Assert.Contains("Offline maps", Run(again, "wait"));   // pages handed to the page are shown
        }

        [Fact]
        public void ANewerDataVersionReloadsTheDataOnStartOnceAndTheSameVersionsDoNothing()
        {
            int port;
            // A null feed means the default data. Its port is kept so that the second server at
            // 178 answers on the address stored at login.
            using (var old = new ServerFixture(null))
            using (var host = new Host(dir))
            {
                port = new Uri(old.Url).Port;
                LogIn(host, old.Url);
                // Sleep and resume with unchanged versions must keep the old data.
                host.Run("sleep");
                var same = host.Run("resume");
                Assert.Contains("\"News\"", same);
                Assert.DoesNotContain("News of data 1.1", same);
            }
            using var newer = new ServerFixture("routes-newdata.json", port);
            using var again = new Host(dir);
            string home = again.Show();
            // Polls up to 50 times every 200 ms, about 10 s, for the reload to show the new data.
            for (int i = 0; i < 50 && !home.Contains("News of data 1.1"); i++) { Thread.Sleep(200); home = again.Run("wait"); }
            Assert.StartsWith("== ItemsPage", home);
            Assert.Contains("Label \"News of data 1.1\"", home);
            // The reload replaces the old items rather than adding to them.
            Assert.DoesNotContain("\"Company\"", home);
            Assert.DoesNotContain("News", Run(again, "menu"));                          // its menu entry went with the old data
            // Requests waits a second and then counts the server's GET and POST lines; after a
            // resume exactly one more request, the version check, shows that the data was not
            // loaded a second time.
            var requests = newer.Requests();
            Run(again, "back", "sleep", "resume", "wait");
            Assert.Equal(requests + 1, newer.Requests());                               // the check again, no second load
        }

    }
}
