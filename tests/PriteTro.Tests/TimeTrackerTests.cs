/*
 * Opens the time tracker as the logged-in user and checks its history, day totals, colour marks,
 * Load more, the project and task picker, the stopwatch, and adding, editing and deleting interval
 * entries. Open logs in, closes the welcome pages and reaches TimeTrackerPage. Block cuts one
 * day's part out of a screen, InOrder checks that texts follow each other, and Count counts
 * occurrences. Some steps read or change the page's TimeTrackerViewModel through the host on the
 * app's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 9 through the host as a user: the time tracker opened from its command item, against the stand-in server.
    // The tests share one server (anna's entries): each one stops what it starts and looks only at what it made or at the seeded days.
    public class TimeTrackerTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// Colour marks in the screen text; the tests expect Green on entries inside working hours
        /// and Gold on one before them.
        /// </summary>
        const string Green = "color=#FF90EE90", Gold = "color=#FFDAA520";
        readonly ServerFixture server;
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-tt-" + Guid.NewGuid().ToString("N"));

        public TimeTrackerTests(ServerFixture server) => this.server = server;

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // logs anna in, closes the welcome pages and opens the time tracker from its feed item
        string Open(Host host)
        {
            // Login's own result is not checked here; the later assert on the page heading covers
            // it.
            Login(host, server.Url);
            Run(host, "tap close_gray");
            var screen = Run(host, "tap Time tracker", "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            return screen;
        }

        // the screen from the first line containing from up to the next line containing one of until
        static string Block(string screen, string from, params string[] until)
        {
            // Keeps the first line containing from and every line after it up to, but not
            // including, the next line containing any until text; if from never occurs the result
            // is empty. For lines "Today", "a", "Yesterday", "b" with from "Today" and until
            // "Yesterday" it returns "Today\na".
            var lines = screen.Split('\n').SkipWhile(l => !l.Contains(from)).ToList();
            return string.Join("\n", lines.Take(1).Concat(lines.Skip(1).TakeWhile(l => !until.Any(l.Contains))));
        }

        // each text after the one before it
        static void InOrder(string screen, params string[] texts)
        {
            // Each search starts just past the previous match, so ["a", "b"] passes on "a b" but
            // fails on "b a"; comparison is ordinal.
            int at = 0;
            foreach (var t in texts)
            {
                at = screen.IndexOf(t, at, StringComparison.Ordinal);
                Assert.True(at >= 0, $"{string.Join(", ", texts)} in order ({t} missing) in\n{screen}");
                at += t.Length;
            }
        }

        /// <summary>
        /// Splitting on the part gives one more piece than it has matches, e.g. "axbxa" split on
        /// "a" gives three pieces, so 2.
        /// </summary>
        static int Count(string s, string part) => s.Split(part).Length - 1;

        [Fact]
        public void OpensWithHistoryDayTotalsAndGaugeAndLoadMoreAddsEarlierDays()
        {
            using var host = new Host(dir);
            var screen = Open(host);
            // Yesterday's total 02:30 is its 00:30 and 02:00 entries added together.
            InOrder(screen, Language.Time_Today, "Header grid", Language.Time_Yesterday, "02:30", "Website redesign", "Layout", "00:30", "13:00 - 13:30", "Footer",
                "Mobile app", "Login screen", "02:00", "09:00 - 11:00", "Password field", "02:15", "10:00 - 12:15", "Sales figures", "Button");
            // The Load more button carries the oldest day shown, two days back, in the long date
            // format.
            Assert.Matches("Button \"[^\"]+ " + Regex.Escape(DateTime.Today.AddDays(-2).ToString("D")) + "\"", screen);   // Load more: the oldest day shown
            // Yesterday's block ends at the line naming the weekday of the day before.
            var yesterday = Block(screen, Language.Time_Yesterday, DateTime.Today.AddDays(-2).ToString("dddd"));
            Assert.Equal(2, Count(yesterday, Green));                      // 09:00-11:00 and 13:00-13:30 in the working hours
            Assert.Contains(Gold, Block(screen, Language.Time_Today, Language.Time_Yesterday));   // 08:00-08:45 before them
            Assert.DoesNotContain("Smoke tests", screen);
            // Reads the view model's LoadMore flag on the app's thread.
            bool LoadMore() => host.Invoke(() => ((ViewModels.TimeTrackerViewModel)Screen.TopPage(out _).BindingContext).LoadMore);
            Assert.True(LoadMore());   // the server has earlier days

            // The only plain Button is Load more; the earlier days are added after the oldest one
            // shown.
            screen = Run(host, "tap Button", "wait");
            InOrder(screen, "Sales figures", "Testing", "01:00", "14:00 - 15:00", "Smoke tests", "Writing", "00:30", "09:30 - 10:00", "Outline");
            Assert.Contains("Header grid", screen);
            // A second tap with nothing earlier leaves the screen exactly as it was.
            Assert.Equal(screen, Run(host, "tap Button", "wait"));   // nothing earlier: nothing added
            Assert.False(LoadMore());
        }

        [Fact]
        public void AProjectOrTaskTitleInTheHistoryOpensThePickerAtIt()
        {
            using var host = new Host(dir);
            Open(host);
            // A project title opens the picker at that project's tasks.
            InOrder(Run(host, "tap Mobile app", "wait"), Language.Time_SelectTask, "Build", "Login screen", "QA", "Testing");
            // A task title opens the entry page for that task.
            var entry = Run(host, "back", "tap Login screen", "wait");
            Assert.Contains("== TimeTrackerTasksPage \"" + Language.Time_AddEntry, entry);
            Assert.Contains("Label \"Login screen\"", entry);
        }

        [Fact]
        public void PicksAProjectWithSearchAndATaskStartsTheStopwatchAndStopsItWithADescription()
        {
            using var host = new Host(dir);
            Open(host);
            var screen = Run(host, "tap tt_add.png", "wait");
            Assert.Contains("== TimeTrackerTasksPage \"" + Language.Time_SelectProject, screen);
            InOrder(screen, "Globex", "Annual report", "Acme Corp", "Mobile app", "Website redesign");
            Assert.DoesNotContain("Onboarding", screen);                  // boris's project
            // Typing in the search box filters the projects by the text typed.
            screen = Run(host, "type " + Language.SearchPlaceholder + " mob");
            Assert.Contains("Mobile app", screen);
            Assert.DoesNotContain("Annual report", screen);
            InOrder(Run(host, "tap Mobile app", "wait"), Language.Time_SelectTask, "Build", "Login screen", "QA", "Testing");
            Assert.Contains(Language.Time_Stopwatch, Run(host, "tap Testing"));
            screen = Run(host, "tap tt_play_white.png", "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            // The running panel shows the project, the task, the stop button and a timer still
            // under ten seconds.
            InOrder(screen, "Mobile app", "Testing", "tt_stop_white.png", "00:00:0");
            // Waits over two seconds so the timer must have moved past zero.
            Thread.Sleep(2100);
            Assert.DoesNotContain("\"00:00:00\"", Run(host, "show"));     // the running panel counts

            screen = Run(host, "type " + Language.Description + " Checked the login", "tap tt_stop_white.png", "wait");
            Assert.DoesNotContain("tt_stop_white.png", screen);
            // A run of a few seconds is stored as a 00:00 entry carrying the typed description.
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Mobile app", "Testing", "00:00", "Checked the login");
        }

        [Fact]
        public void AddsAnIntervalEntryAndRefusesAStartAfterTheEnd()
        {
            using var host = new Host(dir);
            Open(host);
            Run(host, "tap tt_add.png", "wait", "tap Website redesign", "wait", "tap Mockups", "tap " + Language.Time_Interval);
            // A start at 11:00 after an end at 10:00 is refused with an error alert; OK returns to
            // the entry page.
            var screen = Run(host, "pick TimePicker[1] 11:00", "pick TimePicker[2] 10:00", "tap " + Language.Time_AddEntry);
            Assert.Contains("-- alert \"" + Language.Error + "\": " + Language.Time_SDateGTEDate, screen);
            Assert.StartsWith("== TimeTrackerTasksPage", Run(host, "tap " + Language.OK));

            screen = Run(host, "pick TimePicker[1] 09:00", "pick TimePicker[2] 10:30", "type " + Language.Description + " Wireframes", "tap " + Language.Time_AddEntry, "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            // 09:00 to 10:30 is 01:30.
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Website redesign", "Mockups", "01:30", "09:00 - 10:30", "Wireframes", "01:30");
        }

        [Fact]
        public void EditsAnEntrysTimesAndDescriptionThenDeletesIt()
        {
            using var host = new Host(dir);
            Open(host);
            Run(host, "tap tt_add.png", "wait", "tap Annual report", "wait", "tap Writing", "tap " + Language.Time_Interval,
                "pick TimePicker[1] 15:00", "pick TimePicker[2] 16:00", "type " + Language.Description + " Draft", "tap " + Language.Time_AddEntry, "wait");
            // Tapping an entry's interval opens it for editing, with its times and description
            // filled in.
            var screen = Run(host, "tap 15:00 - 16:00", "wait");
            Assert.Contains("== TimeTrackerTasksPage \"" + Language.Time_AddEntry, screen);
            InOrder(screen, "Writing", "\"Draft\"", "15:00", "16:00", Language.Time_AddEntry, Language.Time_DelEntry);
            // Moving the end from 16:00 to 16:45 makes the entry 01:45.
            screen = Run(host, "pick TimePicker[2] 16:45", "type " + Language.Description + " Second draft", "tap " + Language.Time_AddEntry, "wait");
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Annual report", "Writing", "01:45", "15:00 - 16:45", "Second draft", "01:45");
            Assert.DoesNotContain("15:00 - 16:00", screen);

            // Deleting returns to the history without the entry.
            screen = Run(host, "tap 15:00 - 16:45", "wait", "tap " + Language.Time_DelEntry, "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            Assert.DoesNotContain("Second draft", screen);
        }

        [Fact]
        public void StartsFromAHistoryRowAndShowsTheRunningTaskWhenReopened()
        {
            using var host = new Host(dir);
            var screen = Open(host);
            // the first row's task: the two labels after its play button
            var row = screen.Split('\n').SkipWhile(l => !l.Contains("PumpedImageButton tt_play_white.png")).Skip(1).Take(2).Select(l => l.Split('"')[1]).ToList();
            screen = Run(host, "tap PumpedImageButton[1]", "wait");
            InOrder(screen, row[0], row[1], "tt_stop_white.png", "00:00:0", Language.Time_Today);
            // a task the server says was started more than a day ago: the hours go on past 24
            host.Invoke(() => ((ViewModels.TimeTrackerViewModel)Screen.TopPage(out _).BindingContext).RunningTask.Offset = TimeSpan.FromHours(26));
            // Gives the panel time to refresh with the new offset.
            Thread.Sleep(1500);
            Assert.Contains("\"26:00:0", host.Show());

            // Leaving and reopening the tracker must show the task still running.
            screen = Run(host, "back", "tap Time tracker", "wait");
            InOrder(screen, row[0], row[1], "tt_stop_white.png", Language.Time_Today);
            // Stopping ends the run, so no running task is left on the shared server for the other
            // tests.
            Assert.DoesNotContain("tt_stop_white.png", Run(host, "tap tt_stop_white.png", "wait"));
        }
    }
}
