/*
 * Drives a Host through UserSteps commands such as tap, type, pick and wait, and asserts on the
 * text dump each command returns. The tests cover the Planner folder's calendar, checklist,
 * meeting and view cards, plus two direct checks on style registration and idiom toolbar items.
 * Each UI test builds its own Host over the instance's temporary directory and logs in against the
 * shared ServerFixture URL through Open. Expected calendar events are recomputed from today's
 * date, so the assertions follow the same relative days as the server's data. Listed polls because
 * the calendar fetches its events some time after a tap.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PriteTro.Controls;
using PriteTro.Example;
using PriteTro.Resources;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 10 through the host as a user: the calendar card and the cards with an accordion, date and time entries, a button panel.
    public class CalendarTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// The fixture comes from IClassFixture, so one server and its URL serve every test of the
        /// class.
        /// </summary>
        readonly ServerFixture server;
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own GUID-named
        /// folder, and Dispose removes it recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-calendar-" + Guid.NewGuid().ToString("N"));

        public CalendarTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Errors from deletion are swallowed, for example a file still held open, so cleanup can
        /// never fail a test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // logs in as anna and opens a card of the Planner folder
        string Open(Host host, string card)
        {
            // The commands after login close the welcome page, enter the folder, tap the card by
            // its text and wait. The dump after the last command is returned.
            Login(host, server.Url);
            return Run(host, "tap close_gray", "tap Planner", "tap " + card, "wait");
        }

        // the events of data/calendar.json: day d of the m-th month from now, or weekday w of the n-th week from now
        static readonly DateTime Today = DateTime.Today, Monday = Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7));
        /// <summary>
        /// Monday is the start of the current week: (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday
        /// to 6, so on a Sunday it steps back 6 days. Each event pairs its title with the day it
        /// should appear on.
        /// </summary>
        static readonly (string Title, DateTime Day)[] Events = new[] {
            ("Planning meeting", Month(0, 3)), ("Quarter report", Month(0, 20)), ("New year party", Month(1, 9)), ("Safety training", Month(1, 21)),
            ("Stand-up", Monday), ("Demo day", Monday.AddDays(3)), ("Code review", Monday.AddDays(8)) };
        /// <summary>
        /// Today.AddDays(1 - Today.Day) is the 1st of this month. Months are added from the 1st,
        /// then d - 1 days, so there is no month-end clamping. Example: on 17 March, Month(1, 9)
        /// goes to 1 March, then 1 April, then 9 April.
        /// </summary>
        static DateTime Month(int m, int d) => Today.AddDays(1 - Today.Day).AddMonths(m).AddDays(d - 1);

        /// <summary>
        /// The range is half-open, from inclusive and to exclusive. Titles are sorted by day so
        /// they compare directly with the on-screen order checked in Listed.
        /// </summary>
        static string[] In(DateTime from, DateTime to) => Events.Where(e => e.Day >= from && e.Day < to).OrderBy(e => e.Day).Select(e => e.Title).ToArray();

        // the calendar asks the server a second after a tap: waits until the event list under the calendar is the expected one
        static string Listed(Host host, params string[] titles)
        {
            // The dump is kept outside the loop so a failure message can show the last screen
            // seen.
            string screen = null;
            // Polls every 200 ms for up to 15 seconds before failing.
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; Thread.Sleep(200))
            {
                screen = host.Show();
                // Only the text after the events list marker is searched, so titles shown
                // elsewhere on the calendar do not count.
                var events = screen.Substring(screen.IndexOf("StackLayout#Events", StringComparison.Ordinal));
                // Each known title is found in its quoted form, and ordering by position gives the
                // display order. SequenceEqual needs the exact titles in the exact order, so an
                // extra or missing event keeps the loop waiting.
                var shown = Events.Select(e => (e.Title, At: events.IndexOf("\"" + e.Title + "\"", StringComparison.Ordinal)))
                    .Where(x => x.At >= 0).OrderBy(x => x.At).Select(x => x.Title);
                if (shown.SequenceEqual(titles)) return screen;
            }
            // Assert.Fail throws, so the return below it is not reached.
            Assert.Fail("expected " + string.Join(", ", titles) + " in\n" + screen);
            return null;
        }

        [Fact]
        public void TheCalendarCardListsTheServersEventsOfTheWeekDayAndMonthShownAndOfTheNextOnes()
        {
            using var host = new Host(dir);
            // The week header is expected as Monday to Sunday in dd.MM form.
            Assert.Contains("Label#difDay \"" + Monday.ToString("dd.MM") + " - " + Monday.AddDays(6).ToString("dd.MM") + "\"", Open(host, "Calendar"));
            Assert.Contains("Demo day", Listed(host, In(Monday, Monday.AddDays(7))));
            Run(host, "tap ImageButton[2]");                                    // the next arrow
            Assert.Contains("Code review", Listed(host, In(Monday.AddDays(7), Monday.AddDays(14))));
            Run(host, "tap ImageButton[1]", "tap День");                       // back a week, then its Monday
            // After switching to the day tab, day4 shows Monday's date and the list holds only
            // Monday's events.
            Assert.Contains("Label#day4 \"" + Monday.ToString("dd") + "\"", Listed(host, In(Monday, Monday.AddDays(1))));
            Assert.Contains("Stand-up", host.Show());
            Run(host, "tap ImageButton[2]");
            // In the day view the next arrow moves one day, to Tuesday, so the Monday event must
            // leave the list.
            Assert.DoesNotContain("Stand-up", Listed(host, In(Monday.AddDays(1), Monday.AddDays(2))));

            // Subtracting Day - 1 gives the 1st of Tuesday's month. For example, a Tuesday on the
            // 31st gives the 1st of that same month.
            var shown = Monday.AddDays(1).AddDays(-Monday.AddDays(1).Day + 1);   // the month tab shows the month of the day shown
            var month = Today.AddDays(1 - Today.Day);
            Run(host, "tap Месяц");
            // These two loops step the month view from Tuesday's month to the current one, one
            // arrow tap per month. At most one of them runs, and neither runs when Tuesday falls
            // in this month.
            for (; shown < month; shown = shown.AddMonths(1)) Run(host, "tap ImageButton[2]");
            for (; shown > month; shown = shown.AddMonths(-1)) Run(host, "tap ImageButton[1]");
            var now = Listed(host, In(month, month.AddMonths(1)));
            // The expected label is the current culture's "Y" year-month pattern, title-cased with
            // the test process's culture.
            Assert.Contains("Label#month2 \"" + System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(month.ToString("Y")) + "\"", now);
            Assert.Contains("Planning meeting", now);
            // The event from Month(1, 9) belongs to next month, so it is absent now and shown
            // after one more arrow tap. The event from Month(0, 20) drops out at that point.
            Assert.DoesNotContain("New year party", now);
            Run(host, "tap ImageButton[2]");
            var next = Listed(host, In(month.AddMonths(1), month.AddMonths(2)));
            Assert.Contains("New year party", next);
            Assert.DoesNotContain("Quarter report", next);
        }

        [Fact]
        public void AnAccordionClosesAndOpensItsPanelAndACollapsedOneBuildsItsRowsOnTheFirstOpen()
        {
            using var host = new Host(dir);
            var card = Open(host, "Checklist");
            Assert.Contains("Label#AccordionTitleText \"Today\"", card);
            Assert.Contains("Call the movers", card);
            Assert.DoesNotContain("Hang the pictures", card);                 // "Later" starts collapsed
            Assert.Contains("PumpedLabel \"Call the movers\"", card);         // the RigidCollectionView of all tasks
            var closed = Run(host, "tap AccordionImg");
            // The leading space in " Label" excludes matches inside "PumpedLabel". So only the
            // accordion's own row must vanish, while the collection view below keeps its copy.
            Assert.DoesNotContain(" Label \"Call the movers\"", closed);
            Assert.Contains("PumpedLabel \"Call the movers\"", closed);
            var open = Run(host, "tap AccordionImg");
            // The reopened panel must list "Pack the books" before "Call the movers"; the whole
            // dump is passed as the failure message.
            Assert.True(open.IndexOf("Label \"Pack the books\"") < open.IndexOf("Label \"Call the movers\""), open);
            // Image[2] is the header image of the second accordion. Its rows appear on the first
            // open, and a second tap removes them again.
            var later = Run(host, "tap Image[2]");
            Assert.Contains("Label \"Hang the pictures\"", later);
            Assert.Contains("Label \"Send the new address\"", later);
            Assert.DoesNotContain("Hang the pictures", Run(host, "tap Image[2]"));
        }

        [Fact]
        public void DateAndTimeEntriesTakeATypedValueMarkABadOneAndShowThePickersValue()
        {
            using var host = new Host(dir);
            var card = Open(host, "Meeting");
            // PumpedEntry[2] and [3] are the date and time entries, and each typed value is copied
            // to its picker. The time is written back as "09:05", and the trailing newline in the
            // expected text means no bg= marker follows.
            var typed = Run(host, "type PumpedEntry[2] 24.12.2026", "type PumpedEntry[3] 9:05");
            Assert.Contains("PumpedEntry#entry \"24.12.2026\"\n", typed);
            Assert.Contains("DatePicker#datePicker 2026-12-24", typed);
            Assert.Contains("PumpedEntry#entry \"09:05\"\n", typed);
            Assert.Contains("TimePicker#timePicker 09:05", typed);
            // 31 February and 25:99 do not parse. The entries turn red and keep the text, while
            // the pickers keep the earlier values.
            var bad = Run(host, "type PumpedEntry[2] 31.02.2026", "type PumpedEntry[3] 25:99");
            Assert.Contains("PumpedEntry#entry \"31.02.2026\" bg=#FFFF0000", bad);  // BadColor; the date stays
            Assert.Contains("DatePicker#datePicker 2026-12-24", bad);
            Assert.Contains("PumpedEntry#entry \"25:99\" bg=#FFFF0000", bad);
            var picked = Run(host, "tap date_black.png", "pick DatePicker 2027-01-15", "tap time_black.png", "pick TimePicker 16:45");   // the markup's images
            // Picker values come back into the entries as dd.MM.yyyy and HH:mm.
            Assert.Contains("PumpedEntry#entry \"15.01.2027\"\n", picked);
            Assert.Contains("PumpedEntry#entry \"16:45\"\n", picked);
            // the toggle button's Toggled drives its visual states (ToggledOn / ToggledOff set the text); the markup sets it on
            Assert.Contains("ToggleButton#Remind \"Reminder on\" [on]", card);
            // Tapping the toggle turns it off, giving the text "Remind me" with no [on] marker.
            // Tapping it again by that new text turns it back on.
            Assert.Contains("ToggleButton#Remind \"Remind me\"\n", Run(host, "tap Remind"));
            Assert.Contains("ToggleButton#Remind \"Reminder on\" [on]", Run(host, "tap Remind me"));
        }

        [Fact]
        public void AButtonPanelTogglesTheTappedButtonAlone()
        {
            using var host = new Host(dir);
            // The newline and indentation in the expected text make the three buttons consecutive
            // siblings in the dump. After each tap, only the tapped button carries [on].
            Assert.Contains("ToggleButton \"Day\" [on]\n      ToggleButton \"Week\"\n      ToggleButton \"Month\"\n", Open(host, "Views"));
            Assert.Contains("ToggleButton \"Day\"\n      ToggleButton \"Week\" [on]\n      ToggleButton \"Month\"\n", Run(host, "tap Week"));
            Assert.Contains("ToggleButton \"Day\"\n      ToggleButton \"Week\"\n      ToggleButton \"Month\" [on]\n", Run(host, "tap Month"));
            Assert.Contains("ToggleButton \"Day\" [on]\n      ToggleButton \"Week\"\n      ToggleButton \"Month\"\n", Run(host, "tap Day"));
        }

        // ---- the rules under the jobs

        [Fact]
        public void RegisterStyleLetsAStyleSheetSetTheRegisteredProperty()
        {
            // The tuple gives the CSS property name, the target type and the property name. The
            // test then checks that a style sheet in an ancestor's resources reaches the button
            // through its style class.
            ShamelessCSSing.RegisterStyle(new[] { Tuple.Create("-pritetro-tint-color", typeof(PumpedImageButton), "TintColor") });
            var button = new PumpedImageButton { StyleClass = new[] { "Tinted" } };
            var view = new ContentView { Content = button };
            view.Resources.Add(StyleSheet.FromString(".Tinted { -pritetro-tint-color: #ff0000; }"));
            // #ff0000 in the sheet must arrive as Color.Red.
            Assert.Equal(Color.Red, button.TintColor);
        }

        [Fact]
        public void OnIdiomToobarItemsAddsTheItemsOfTheIdiomOrOfThePlatform()
        {
            // Builds a fresh behavior with one item in each idiom or platform list and lets the
            // caller adjust it. It then attaches the behavior to a new page and returns the
            // resulting toolbar texts.
            string[] Items(Action<OnIdiomToobarItems> set)
            {
                var b = new OnIdiomToobarItems();
                b.Phones.Add(new ToolbarItem { Text = "phone" });
                b.Desktop.Add(new ToolbarItem { Text = "desktop" });
                b.Droid.Add(new ToolbarItem { Text = "droid" });
                b.iOS.Add(new ToolbarItem { Text = "ios" });
                set(b);
                var page = new ContentPage();
                page.Behaviors.Add(b);
                return page.ToolbarItems.Select(t => t.Text).ToArray();
            }
            // With no changes, the default phone idiom picks the phone list. StickToPlatform
            // switches to the platform list, here the droid one, and Enable = false adds nothing.
            Assert.Equal(new[] { "phone" }, Items(b => { }));
            Assert.Equal(new[] { "droid" }, Items(b => b.StickToPlatform = true));
            Assert.Empty(Items(b => b.Enable = false));
            try
            {
                // Device.Idiom is static and applies to the whole process, so finally restores
                // Phone for every later test.
                Device.Idiom = TargetIdiom.Desktop;
                Assert.Equal(new[] { "desktop" }, Items(b => { }));
            }
            finally { Device.Idiom = TargetIdiom.Phone; }
        }
    }
}
