/*
 * Drives the host through login, the loaded feed, folder browsing, favorites and the welcome pages
 * against the shared ServerFixture, asserting on the host's text dump of each screen. Each test
 * uses a fresh temporary directory. The first test opens a second Host on that same directory to
 * show that login and loaded data survive a restart. InOrder checks that several texts all occur,
 * in the given order, in one screen. Login and Run come from the statically imported UserSteps and
 * return the screen text after their steps.
 */
using System;
using System.IO;
using System.Linq;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 3 through the host as a user: log in, load the feed, browse, favorites, welcome pages, CSS, restart.
    public class LoginTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        /// <summary>
        /// A new GUID per test instance keeps each test's database and files apart.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-login-" + Guid.NewGuid().ToString("N"));

        public LoginTests(ServerFixture server) => this.server = server;

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        static void InOrder(string screen, params string[] texts)
        {
            // IndexOf with Ordinal gives each text's first position, or -1 when it is missing.
            var at = texts.Select(t => screen.IndexOf(t, StringComparison.Ordinal)).ToList();
            // Positions must all exist and be non-decreasing. For example, 10, 40, 25 sorts to 10,
            // 25, 40, which differs from the original, so the check fails. The message lists the
            // texts and the whole screen.
            Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(", ", texts) + " in order in\n" + screen);
        }

        [Fact]
        public void LoginLoadsTheFeedShowsWelcomePagesOnceThenHomeMenuOrderAndCssAndStaysLoggedInAfterARestart()
        {
            // The first host is disposed at the end of this block, before the second one opens the
            // same directory.
            using (var host = new Host(dir))
            {
                var welcome = Login(host, server.Url);
                Assert.StartsWith("== WelcomePage", welcome);
                // "1/2" is the counter of the two welcome pages, and the first one is showing.
                Assert.Contains("1/2", welcome);
                Assert.Contains("Welcome to PriteTro", welcome);
                // Next moves to the second welcome page.
                Assert.Contains("Browse", Run(host, "tap Next"));
                var home = Run(host, "tap " + Language.StartUsing);
                Assert.StartsWith("== ItemsPage", home);
                InOrder(home, "\"Company\"", "\"Documents\"", "\"News\"");
                Assert.DoesNotContain("Vacation rules", home);                       // not at the root
                Assert.Contains("Label \"Company\" color=#FF0D47A1", home);           // .Text { color: #0d47a1; } of the Items section

                // order_menu: d_news, default, favorites, about, onboarding, review, settings
                InOrder(Run(host, "menu"), "\"News\"", "\"" + Language.Home + "\"", "\"" + Language.Menu_Favorites + "\"", "\"" + Language.Menu_About + "\"",
                    "\"" + Language.onboarding + "\"", "\"" + Language.Review + "\"", "\"" + Language.Menu_Settings + "\"");
                Assert.Contains("The canteen opens", Run(host, "tap News"));        // a menu entry from the feed opens its item

                // closed once, the welcome pages don't come back with the next load; Onboarding shows them all
                Assert.StartsWith("== ItemsPage", Run(host, "menu", "tap " + Language.Refresh, "wait"));
                Assert.Contains("1/2", Run(host, "menu", "tap " + Language.onboarding));
                // Closing the welcome pages opened from the menu returns to the items page.
                Assert.StartsWith("== ItemsPage", Run(host, "tap close_gray"));
            }
            using (var host = new Host(dir))
            {
                // No login is done here, so the home screen has to come from what the first host
                // stored in the directory.
                var home = host.Show();
                Assert.StartsWith("== ItemsPage", home);
                InOrder(home, "\"Company\"", "\"Documents\"", "\"News\"");
                Assert.Contains("\"News\"", Run(host, "menu"));
                // Back closes the menu before opening folders, and nested items load without
                // contacting the login page.
                Assert.Contains("Vacation rules", Run(host, "back", "tap Company", "tap HR"));
                Assert.DoesNotContain("anna123", File.ReadAllText(Path.Combine(dir, AppConstants.DatabaseFilename)));   // the password is kept in SecureStorage
                Assert.DoesNotContain("-- alert", Run(host, "menu", "tap " + Language.Refresh, "wait"));                 // and read from there
            }
        }

        [Fact]
        public void EmptyAddressWrongPasswordAndConfirmationStayOnTheSettingsPage()
        {
            using var host = new Host(dir);
            // Logging in with the server field left empty raises an error alert and stays on
            // Settings.
            var empty = Run(host, "menu", "tap " + Language.Menu_Settings, "tap Log in");
            Assert.StartsWith("== SettingsPage", empty);
            Assert.Contains("-- alert \"" + Language.Error + "\": Enter the server address", empty);
            // An address that is not a URL also ends in an alert.
            Assert.Contains("-- alert", Run(host, "tap OK", "type Server no address", "tap Log in"));

            Run(host, "tap OK");
            // The server refuses the wrong password with error 40 and the app keeps the settings
            // page open.
            var wrong = Login(host, server.Url, "anna", "wrong");
            Assert.StartsWith("== SettingsPage", wrong);
            Assert.Contains("[40] wrong login or password", wrong);
            // a load with the wrong password: error 40 leads back to the settings page, which shows it once
            var back = Run(host, "tap OK", "menu", "tap " + Language.Refresh, "wait");
            Assert.StartsWith("== SettingsPage", back);
            Assert.Contains("Label#ErrorLabel \"[40] wrong login or password\"", back);
            // Opening Settings again no longer shows the error label, so it is shown only for the
            // load that caused it.
            Assert.DoesNotContain("ErrorLabel", Run(host, "menu", "tap " + Language.Menu_Settings));

            // a user the server marks: the confirmation is asked; No stays here, Yes logs in
            var ask = Login(host, server.Url, "boris", "boris123");
            // For the account the server marks, a question alert asks whether to continue.
            Assert.Contains("-- alert \"" + Language.Question + "\": This account is in use on another device", ask);
            Assert.StartsWith("== SettingsPage", Run(host, "tap " + Language.No));
            // After No, no alert stays open on the settings page.
            Assert.DoesNotContain("-- alert", host.Show());
            // Logging in again and answering Yes proceeds to the welcome pages.
            Assert.StartsWith("== WelcomePage", Run(host, "tap Log in", "tap " + Language.Yes, "wait"));
            // check_access hides HR and News for him; no favorites entry
            var home = Run(host, "tap close_gray");
            Assert.Contains("\"Company\"", home);
            Assert.DoesNotContain("News", home);
            var menu = Run(host, "menu");
            Assert.DoesNotContain("News", menu);
            Assert.DoesNotContain(Language.Menu_Favorites, menu);
            // Back closes the menu. Company then lists its children without the HR folder.
            Assert.DoesNotContain("\"HR\"", Run(host, "back", "tap Company"));
        }

        [Fact]
        public void BrowseFoldersOpenADocumentAndItsFilesAndToggleTheFavorite()
        {
            using var host = new Host(dir);
            Login(host, server.Url);
            Run(host, "tap close_gray");
            var company = Run(host, "tap Company");
            Assert.StartsWith("== ItemsPage \"Company\"", company);
            // Inside a subfolder the toolbar offers arrow_up to go to the parent folder.
            Assert.Contains("toolbar: [arrow_up]", company);
            Assert.Contains("Vacation rules", Run(host, "tap HR"));
            var up = Run(host, "tap arrow_up");
            Assert.StartsWith("== ItemsPage \"Company\"", up);
            // After going up, Company's children are listed in server order.
            InOrder(up, "\"HR\"", "\"About the company\"");

            var doc = Run(host, "tap About the company");
            Assert.StartsWith("== ItemDetailPage \"About the company\"", doc);
            Assert.Contains("We make things.", doc);
            Assert.Contains("WTXBlobz/dot.png", doc);                               // the inline picture, from the server
            // Attached files are rendered as buttons named after the files, in the order given.
            InOrder(doc, "Button \"notes.txt\"", "Button \"vacation-form.csv\"");
            var opened = Run(host, "tap notes.txt");
            // Exactly one "-- opened: " line must appear. Substring(11) drops that 11-character
            // prefix and leaves the path of the file the app wrote.
            var path = opened.Split('\n').Single(l => l.StartsWith("-- opened: ")).Substring(11);
            Assert.Equal("Notes of the company.\nSecond line.\n", File.ReadAllText(path));

            // Tapping the empty star marks the document as favorite and swaps the toolbar icon to
            // the filled star.
            Assert.Contains("toolbar: [star.png]", Run(host, "tap star_empty.png"));
            var favorites = Run(host, "menu", "tap " + Language.Menu_Favorites);
            Assert.Contains("(1 items)", favorites);
            Assert.Contains("\"About the company\"", favorites);
            Assert.Contains("toolbar: [star.png]", Run(host, "tap About the company"));
            Assert.Contains("toolbar: [star_empty.png]", Run(host, "tap star.png"));
            // Removing the favorite and going back shows the favorites list now empty.
            Assert.Contains("(0 items)", Run(host, "back"));
            var home = Run(host, "menu", "tap " + Language.Home);                   // left inside Company: Home shows the top level
            // The top-level page has no quoted title, so the header line ends right after
            // "ItemsPage".
            Assert.StartsWith("== ItemsPage\n", home);
            Assert.Contains("\"Documents\"", home);
        }

        [Fact]
        public void ADeclinedOrRefusedLoginLeavesTheStoredUserInUse()
        {
            using var host = new Host(dir);
            Login(host, server.Url);
            Run(host, "tap close_gray");
            Login(host, server.Url, "boris", "boris123");
            // After declining the other account's confirmation, a refresh still loads with the
            // stored account, whose feed includes News.
            Assert.Contains("\"News\"", Run(host, "tap " + Language.No, "menu", "tap " + Language.Refresh, "wait"));   // anna's feed, not boris's
            // A refused login with the wrong password also keeps the stored account's credentials
            // in use for the next load.
            Login(host, server.Url, "anna", "wrong");
            var home = Run(host, "tap OK", "menu", "tap " + Language.Refresh, "wait");
            Assert.StartsWith("== ItemsPage", home);
            Assert.Contains("\"News\"", home);
        }
    }
}
