using PriteTro.Example;
using Xunit;

namespace PriteTro.Tests
{
    // The steps a user takes on the text screen, shared by the tests.
    static class UserSteps
    {
        // runs the commands one by one; no command may fail; returns the last screen
        public static string Run(Host host, params string[] commands)
        {
            string screen = null;
            foreach (var c in commands)
            {
                screen = host.Run(c);
                Assert.False(screen.Contains("\n! ") || screen.StartsWith("! "), $"> {c}\n{screen}");
            }
            return screen;
        }
    }
}
