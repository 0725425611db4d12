/*
 * Starts the app in a Host over a fresh folder and checks the first screen, the menu entries and
 * the About page, none showing a failed command. It then checks that the instance id is written to
 * the database file and comes back unchanged when a new Host opens the same folder. The assembly
 * attribute makes all tests in the assembly run one at a time, since hosts in one process share
 * static app state such as Storage.
 */
using System;
using System.IO;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriteTro.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsThroughMegaActivityAndKeepsItsDataAcrossRestarts()
        {
            // A unique folder so that no earlier run's database can supply the id.
            var dir = Path.Combine(Path.GetTempPath(), "pritetro-start-" + Guid.NewGuid().ToString("N"));
            try
            {
                string id;
                using (var host = new Host(dir))
                {
                    var first = host.Show();
                    Assert.StartsWith("== ", first);
                    // A line beginning "! " marks a command that failed.
                    Assert.DoesNotContain("! ", first);

                    var menu = host.Run("menu");
                    Assert.StartsWith("== MenuPage", menu);
                    foreach (var entry in new[] { Language.Home, Language.Menu_Settings, Language.Menu_About, Language.onboarding, Language.Review })
                        Assert.Contains(entry, menu);

                    var about = host.Run("tap " + Language.Menu_About);
                    Assert.DoesNotContain("! ", about);
                    Assert.StartsWith("== AboutPage", about);

                    id = host.Await(() => PriteTro.Data.Storage.InstanceID());
                    Assert.False(string.IsNullOrEmpty(id));
                }
                // The database file must exist once the host is disposed.
                Assert.True(File.Exists(Path.Combine(dir, AppConstants.DatabaseFilename)));

                // a start on another folder in between makes Storage read the file anew, as a new process would
                using (var other = new Host(dir + "-other"))
                    Assert.NotEqual(id, other.Await(() => PriteTro.Data.Storage.InstanceID()));
                using (var host = new Host(dir))
                {
                    Assert.StartsWith("== ", host.Show());
                    // The same folder must yield the id stored at the first start.
                    Assert.Equal(id, host.Await(() => PriteTro.Data.Storage.InstanceID()));
                }
            }
            finally
            {
                foreach (var d in new[] { dir, dir + "-other" })
                    try { Directory.Delete(d, true); } catch { }
            }
        }
    }
}
