using System.Linq;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;

namespace PriteTro.Tests
{
    // The steps a user takes on the text screen, shared by the tests.
    static class UserSteps
    {
        // runs the commands one by one; no command may fail; returns the last screen
        public static string Run(Host host, params string[] commands)
        {
            // With no commands this stays null.
            string screen = null;
            foreach (var c in commands)
            {
                screen = host.Run(c);
                // A line starting with "! " anywhere on the screen counts as a failed command; the
                // failure message shows the command and that screen.
                Assert.False(screen.Contains("\n! ") || screen.StartsWith("! "), $"> {c}\n{screen}");
            }
            return screen;
        }

        // taps the button with that text, then the back key while its page closes (a quick second press)
        public static void TapThenBack(Host host, string text) => host.Invoke(() =>
        {
            // Taken before the tap, so the back press goes to the page being closed, not whatever
            // is on top afterwards.
            var page = Screen.TopPage(out _);
            // Only the first match is tapped.
            Screen.TapAction(Screen.Find(text, Screen.TapAction).First())();
            page.SendBackButtonPressed();
        });

        // logs in on the settings page; returns the screen after the load
        public static string Login(Host host, string url, string login = "anna", string password = "anna123") => Run(host, "menu", "tap " + Language.Menu_Settings,
            "type " + Language.Server + " " + url, "type " + Language.Login + " " + login, "type " + Language.Password + " " + password, "tap " + Language.LoginButton, "wait");
    }
}
