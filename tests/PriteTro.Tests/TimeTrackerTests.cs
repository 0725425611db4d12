using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Xml.Linq;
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
        const string Green = "color=#FF90EE90", Gold = "color=#FFDAA520";
        readonly ServerFixture server;
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-tt-" + Guid.NewGuid().ToString("N"));

        public TimeTrackerTests(ServerFixture server) => this.server = server;

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // logs anna in, closes the welcome pages and opens the time tracker from its feed item
        string Open(Host host)
        {
            Run(host, "menu", "tap " + Language.Menu_Settings, "type Server " + server.Url, "type Login anna", "type Password anna123", "tap Log in", "wait", "tap close_gray");
            var screen = Run(host, "tap Time tracker", "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            return screen;
        }

        // the screen from the first line containing from up to the next line containing one of until
        static string Block(string screen, string from, params string[] until)
        {
            var lines = screen.Split('\n').SkipWhile(l => !l.Contains(from)).ToList();
            return string.Join("\n", lines.Take(1).Concat(lines.Skip(1).TakeWhile(l => !until.Any(l.Contains))));
        }

        // each text after the one before it
        static void InOrder(string screen, params string[] texts)
        {
            int at = 0;
            foreach (var t in texts)
            {
                at = screen.IndexOf(t, at, StringComparison.Ordinal);
                Assert.True(at >= 0, $"{string.Join(", ", texts)} in order ({t} missing) in\n{screen}");
                at += t.Length;
            }
        }

        static int Count(string s, string part) => s.Split(part).Length - 1;

        [Fact]
        public void OpensWithHistoryDayTotalsAndGaugeAndLoadMoreAddsEarlierDays()
        {
            using var host = new Host(dir);
            var screen = Open(host);
            InOrder(screen, Language.Time_Today, "Header grid", Language.Time_Yesterday, "02:30", "Website redesign", "Layout", "00:30", "13:00 - 13:30", "Footer",
                "Mobile app", "Login screen", "02:00", "09:00 - 11:00", "Password field", "02:15", "10:00 - 12:15", "Sales figures", Language.Time_LoadMore);
            var yesterday = Block(screen, Language.Time_Yesterday, DateTime.Today.AddDays(-2).ToString("dddd"));
            Assert.Equal(2, Count(yesterday, Green));                      // 09:00-11:00 and 13:00-13:30 in the working hours
            Assert.Contains(Gold, Block(screen, Language.Time_Today, Language.Time_Yesterday));   // 08:00-08:45 before them
            Assert.DoesNotContain("Smoke tests", screen);

            screen = Run(host, "tap " + Language.Time_LoadMore, "wait");
            InOrder(screen, "Sales figures", "Testing", "01:00", "14:00 - 15:00", "Smoke tests", "Writing", "00:30", "09:30 - 10:00", "Outline");
            Assert.Contains("Header grid", screen);
            Assert.Equal(screen, Run(host, "tap " + Language.Time_LoadMore, "wait"));   // nothing earlier: nothing added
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
            screen = Run(host, "type " + Language.SearchPlaceholder + " mob");
            Assert.Contains("Mobile app", screen);
            Assert.DoesNotContain("Annual report", screen);
            InOrder(Run(host, "tap Mobile app", "wait"), Language.Time_SelectTask, "Build", "Login screen", "QA", "Testing");
            Assert.Contains(Language.Time_Stopwatch, Run(host, "tap Testing"));
            screen = Run(host, "tap tt_play_white.png", "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            InOrder(screen, "Mobile app", "Testing", "tt_stop_white.png", "00:00:0");
            Thread.Sleep(2100);
            Assert.DoesNotContain("\"00:00:00\"", Run(host, "show"));     // the running panel counts

            screen = Run(host, "type " + Language.Description + " Checked the login", "tap tt_stop_white.png", "wait");
            Assert.DoesNotContain("tt_stop_white.png", screen);
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Mobile app", "Testing", "00:00", "Checked the login");
        }

        [Fact]
        public void AddsAnIntervalEntryAndRefusesAStartAfterTheEnd()
        {
            using var host = new Host(dir);
            Open(host);
            Run(host, "tap tt_add.png", "wait", "tap Website redesign", "wait", "tap Mockups", "tap " + Language.Time_Interval);
            var screen = Run(host, "pick TimePicker[1] 11:00", "pick TimePicker[2] 10:00", "tap " + Language.Time_AddEntry);
            Assert.Contains("-- alert \"" + Language.Error + "\": " + Language.Time_SDateGTEDate, screen);
            Assert.StartsWith("== TimeTrackerTasksPage", Run(host, "tap " + Language.OK));

            screen = Run(host, "pick TimePicker[1] 09:00", "pick TimePicker[2] 10:30", "type " + Language.Description + " Wireframes", "tap " + Language.Time_AddEntry, "wait");
            Assert.StartsWith("== TimeTrackerPage", screen);
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Website redesign", "Mockups", "01:30", "09:00 - 10:30", "Wireframes", "01:30");
        }

        [Fact]
        public void EditsAnEntrysTimesAndDescriptionThenDeletesIt()
        {
            using var host = new Host(dir);
            Open(host);
            Run(host, "tap tt_add.png", "wait", "tap Annual report", "wait", "tap Writing", "tap " + Language.Time_Interval,
                "pick TimePicker[1] 15:00", "pick TimePicker[2] 16:00", "type " + Language.Description + " Draft", "tap " + Language.Time_AddEntry, "wait");
            var screen = Run(host, "tap 15:00 - 16:00", "wait");
            Assert.Contains("== TimeTrackerTasksPage \"" + Language.Time_AddEntry, screen);
            InOrder(screen, "Writing", "\"Draft\"", "15:00", "16:00", Language.Time_AddEntry, Language.Time_DelEntry);
            screen = Run(host, "pick TimePicker[2] 16:45", "type " + Language.Description + " Second draft", "tap " + Language.Time_AddEntry, "wait");
            InOrder(Block(screen, Language.Time_Today, Language.Time_Yesterday), "Annual report", "Writing", "01:45", "15:00 - 16:45", "Second draft", "01:45");
            Assert.DoesNotContain("15:00 - 16:00", screen);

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

            screen = Run(host, "back", "tap Time tracker", "wait");
            InOrder(screen, row[0], row[1], "tt_stop_white.png", Language.Time_Today);
            Assert.DoesNotContain("tt_stop_white.png", Run(host, "tap tt_stop_white.png", "wait"));
        }

        // the server's side of the rules: paging by days, per user, the checks of tti/ttid/tts and a start that ends the running task
        [Fact]
        public void ServerPagesByDaysKeepsUsersApartAndChecksItsInput()
        {
            var first = Call("boris", "ttlte", ("date", ""));
            Assert.Equal("0", first.Element("info").Attribute("more").Value);
            Assert.Equal("Handbook", first.Element("task").Element("time_entry").Value);
            Assert.DoesNotContain(Call("anna", "ttlp").Elements("project"), p => p.Attribute("id").Value == "J4");
            Assert.Equal("21", Error(Call("anna", "ttlt", ("project_id", "J4"))));
            Assert.Equal("22", Error(Call("boris", "tti", ("t_id", "T8"), ("dfrom", "2024-01-02T10:00:00"), ("dto", "2024-01-02T09:00:00"), ("tdesc", ""), ("teid", ""))));
            Assert.Equal("23", Error(Call("boris", "tti", ("t_id", "T8"), ("dfrom", "2024-01-02T09:00:00"), ("dto", "2024-01-02T10:00:00"), ("tdesc", ""), ("teid", "E1"))));
            Assert.Equal("23", Error(Call("boris", "ttid", ("teid", "E1"))));     // anna's entry
            Assert.Equal("24", Error(Call("boris", "tts", ("tdesc", ""))));

            Assert.Null(Error(Call("boris", "tti", ("t_id", "T8"), ("dfrom", "2024-01-02T09:00:00"), ("dto", "2024-01-02T10:30:00"), ("tdesc", "Old"), ("teid", ""))));
            var older = Call("boris", "ttlte", ("date", DateTime.Today.AddDays(-1).ToUniversalTime().ToString("s")));
            var e = older.Descendants("time_entry").Single();
            Assert.Equal(("Old", "5400"), (e.Value, e.Attribute("duration").Value));
            Assert.Equal("2024-01-02", older.Element("info").Attribute("start_date").Value);

            Call("boris", "ttr", ("t_id", "T8"), ("tdesc", "first"));
            Assert.Equal("T8", Call("boris", "ttget").Element("progress").Element("task_id").Value);
            Call("boris", "ttr", ("t_id", "T8"), ("tdesc", "second"));       // the first one becomes an entry
            Assert.Contains(Call("boris", "ttlte", ("date", "")).Descendants("time_entry"), x => x.Value == "first");
            Assert.Null(Error(Call("boris", "tts", ("tdesc", ""))));
            Assert.Null(Call("boris", "ttget").Element("progress"));
            Assert.Null(Error(Call("boris", "ttid", ("teid", e.Attribute("id").Value))));
        }

        [Fact]
        public void DurationsAreSecondsOnScreen()
        {
            var c = new PriteTro.Converters.TimeDisplayConverter();
            Assert.Equal("01:30", c.Convert(5400, typeof(string), null, null));
            Assert.Equal("25:00", c.Convert(90000, typeof(string), null, null));
            Assert.Null(c.Convert(0, typeof(string), null, null));
        }

        static string Error(XElement r) => r.Element("error")?.Attribute("value")?.Value;

        XElement Call(string login, string m, params (string, string)[] fields)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + login + "123")));
            var form = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)).Prepend(new KeyValuePair<string, string>("m", m)));
            return XElement.Parse(http.PostAsync(server.Url + "mobileservice/service.xml", form).Result.Content.ReadAsStringAsync().Result);
        }
    }
}
