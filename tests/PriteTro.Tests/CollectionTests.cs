/*
 * Exercises collection pages through a Host. Each test instance logs in via UserSteps, closes any
 * welcome pages and opens the Lists folder, so every test starts from the same screen. Tests send
 * user commands and match the returned dumps with Contains or regular expressions. Some reach into
 * the running app through host.Invoke to read view-model rows or run commands on the UI thread.
 * Others count basic-list POSTs in the server log to tell server work from local work. Because the
 * fixture's server is shared by the whole class, tests that change rows on it put them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PriteTro.CollectionStuff.Data;
using PriteTro.CollectionStuff.Views;
using PriteTro.Example;
using PriteTro.Resources;
using Xamarin.Forms;
using Xunit;
using static PriteTro.CollectionStuff.Data.Collection;

namespace PriteTro.Tests
{
    // Issues 5 and 6 through the host as a user: collection pages, cards, flex and card pages, images, offline lists,
    // search, tabs, filters, filter dialogs and the command language, against the stand-in server's collections.
    public class CollectionTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-coll-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One Host per test instance, created in the constructor and disposed in Dispose.
        /// </summary>
        readonly Host host;

        public CollectionTests(ServerFixture server)   // logged in as anna, on the Lists folder
        {
            this.server = server;
            host = new Host(dir);
            var screen = UserSteps.Login(host, server.Url);
            // Takes at most 20 steps to reach the ItemsPage, tapping close_gray when it is shown
            // and waiting otherwise. If the page never appears, the constructor still goes on to
            // tap Lists.
            for (int i = 0; i < 20 && !screen.StartsWith("== ItemsPage"); i++)   // the welcome pages come after the load: close them
                screen = host.Run(screen.Contains("close_gray") ? "tap close_gray" : "wait");
            Run("tap Lists");
        }

        public void Dispose()
        {
            // Runs on the UI thread, answering every pending dialog with null. ToList takes a
            // snapshot, so the loop does not walk the collection while answers are given.
            host.Invoke(() => { foreach (var d in DialogRequest.Pending.ToList()) d.Answer(null); });   // no alert stays open for the next test
            // The host is disposed before the folder is deleted, so its files are closed by then.
            host.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        string Run(params string[] commands) => UserSteps.Run(host, commands);

        /// <summary>
        /// Taps by visible text and then waits, so the dump reflects the loaded page.
        /// </summary>
        string Open(string name) => Run("tap " + name, "wait");

        /// <summary>
        /// Cuts the dump at the list view, so row assertions ignore the header, search field and
        /// tabs above it.
        /// </summary>
        static string List(string screen) => screen.Substring(screen.IndexOf("ListView#CollectionList"));
        /// <summary>
        /// Reads the top page's binding context as a CollectionViewModel on the UI thread and
        /// returns its first row; the cast fails if another page is on top.
        /// </summary>
        DataElement FirstRow() => host.Invoke(() => ((ViewModels.CollectionViewModel)Screen.TopPage(out _).BindingContext).Data[0]);
        /// <summary>
        /// The 300 ms sleep lets requests in flight reach the log. The count covers the whole log,
        /// so callers compare values taken before and after.
        /// </summary>
        int Requests() { Thread.Sleep(300); return Regex.Matches(server.Log, "POST /mobileservice/web/basic-list.xml").Count; }

        // ---- issue 5 ----

        [Fact]
        public void ListShowsTheServerRowsByColumnsOrByTheListTemplateAndTheEmptySign()
        {
            var tasks = Open("Tasks");
            Assert.StartsWith("== CollectionPage \"Tasks\"", tasks);
            Assert.Contains("ListView#CollectionList (4 items)", tasks);
            // The regex fixes the field order of the first row: title, status, flag, image, arrow,
            // then the action button.
            Assert.Matches("Label \"Write report\"\\s+Label \"Open\"\\s+Label \"\\+\"\\s+Image \\(image 69 bytes\\)\\s+ImageButton arrow_right.png\\s+Button \"Finish\"", tasks);
            var team = Run("back", "tap Team", "wait");
            Assert.Matches("Image#photo \\(image 69 bytes\\)\\s+Label \"Maria Lopez\"\\s+Label \"Manager\"\\s+Button \"Card\"\\s+Button \"Boss\"", team);
            // The image height as a percentage of the main page height must be 5.5 to three
            // decimal places.
            Assert.Equal(5.5, host.Invoke(() => Screen.Nodes(Screen.TopPage(out _)).Select(n => n.Element).OfType<Image>().First().HeightRequest * 100 / Application.Current.MainPage.Height), 3);   // height_5:5
            var archive = Run("back", "tap Archive", "wait");
            // An empty collection shows the Language.Empty text and zero items.
            Assert.Contains("Label \"" + Language.Empty + "\"", archive);
            Assert.Contains("(0 items)", archive);
        }

        [Fact]
        public void RowCardShowsTheRowsFieldsWithEditorsOrTheCardTemplate()
        {
            Open("Tasks");
            var card = Run("tap ImageButton[2]");   // the first row's arrow (the first image button is the filter)
            Assert.StartsWith("== CollectionDetailPage \"Tasks\"", card);
            // Each field type gets its own editor: an entry for text, a picker for a select, a
            // checkbox for a flag.
            Assert.Matches("Label \"Task\"\\s+Entry \"Write report\"\\s+Label \"Status\"\\s+Picker \"Open\"\\s+Label \"Urgent\"\\s+CheckBox \\[x\\]", card);
            Assert.Contains("DatePicker 2024-06-10", card);
            // Number fields are shown as read-only labels.
            Assert.Matches("Label \"Hours\"\\s+Label \"2.5\"\\s+Label \"Priority\"\\s+Label \"1\"", card);
            Assert.Contains("OBRELINWebView html \"Quarterly numbers\"", card);
            // A multi-part field is shown as label and checkbox pairs.
            Assert.Matches("Label \"Intro\"\\s+CheckBox \\[x\\]\\s+Label \"Tables\"\\s+CheckBox \\[ \\]", card);
            // The first Entry on the card is the title editor, and it takes the typed text.
            Assert.Contains("Entry \"Write the summary\"", Run("type Entry Write the summary"));
            var person = Run("back", "back", "tap Team", "wait", "tap Card");
            Assert.StartsWith("== CollectionDetailPage \"Team\"", person);
            Assert.Matches("Label \"Maria Lopez\"\\s+Label \"Manager\"\\s+Image#avatar \\(image 69 bytes\\)\\s+Image#star star_off.png", person);
        }

        [Fact]
        public void FlexPageDrawsThreeRowsThenMoreOnScrollAndCardPageShowsTheFirstRow()
        {
            var flex = Open("Gallery");
            Assert.StartsWith("== FlexCollectionPage \"Gallery\"", flex);
            // The page starts with three frames and each scroll adds more: six after the first and
            // seven after the second.
            Assert.Equal(3, Regex.Matches(flex, "Frame \\(tap\\)").Count);
            Assert.Contains("Label \"Morning at the lake\"", flex);
            Assert.Contains("Label \"Label: nature/outdoor\"", flex);   // the template's text as written
            var more = Run("scroll mainScroll");
            Assert.Equal(6, Regex.Matches(more, "Frame \\(tap\\)").Count);
            Assert.Contains("Label \"Sea at noon\"", more);
            Assert.Equal(7, Regex.Matches(Run("scroll mainScroll"), "Frame \\(tap\\)").Count);
            // Tapping a frame raises an info alert carrying that row's title.
            Assert.Contains("-- alert \"" + Language.Info + "\": Forest", Run("tap Forest"));
            var card = Run("tap OK", "back", "tap Profile", "wait");
            Assert.StartsWith("== CollectionCardPage \"Profile\"", card);
            Assert.Matches("Label \"" + Language.Login + "\"\\s+Label \"Anna Petrova\"\\s+Label \"anna@example.org\"\\s+Image#photo \\(image 69 bytes\\)", card);   // main:Word in the template
            Assert.DoesNotContain("Second Row", card);
            var refused = Run("back", "tap Old card", "wait");   // a card whose collection the server refuses
            // The server's error code and message come through in the alert, and the card then
            // shows its fixed no-records text.
            Assert.Contains("-- alert \"" + Language.Error + "\": [10] unknown collection 'c_old'", refused);
            Assert.Contains("Label \"Нет записей\"", refused);
        }

        [Fact]
        public void ImagesComeFromTheServerAndOnesThatFailOrAreTooLargeShowNothing()
        {
            // Splitting on the action button gives one chunk per row, in list order.
            var rows = List(Open("Tasks")).Split("Button \"Finish\"");
            Assert.Contains("Image (image 69 bytes)", rows[0]);          // small: cached and shown
            Assert.DoesNotContain("Image (", rows[1]);                    // 404
            Assert.DoesNotContain("Image (", rows[2]);                    // over 10 MiB: not loaded
            Assert.Contains("Image (image 2097152 bytes)", rows[3]);    // 1-10 MiB: shown, not cached
            // ImageButton[4] is the third row's arrow, the row whose image is over 10 MiB.
            var card = Run("tap ImageButton[4]");
            Assert.Contains("Image (no image)", card);                  // the card's 10 MiB cap
            Assert.Contains("Image#photo (no image)", Run("back", "back", "tap Team", "wait"));
        }

        [Fact]
        public void OfflineCollectionOpensFromTheStoredFeedWithoutAServerCall()
        {
            // The count before opening must equal the count after, since the offline list reads
            // stored rows.
            int before = Requests();
            var phones = Open("Phone book");
            Assert.Matches("Label \"Reception\"\\s+Label \"100-100\"\\s+Label \"Help desk\"", phones);
            Assert.Equal(before, Requests());
        }

        // ---- issue 6 ----

        [Fact]
        public void SearchOnlineThroughTheServerAndOfflineOnTheStoredRows()
        {
            Open("Tasks");
            int before = Requests();
            // An online search goes to the server and the list shrinks to the one match. Clearing
            // the field brings back all four rows.
            var found = List(Run("type Search printer"));
            Assert.Contains("(1 items)", found);
            Assert.Contains("Fix the printer", found);
            Assert.True(Requests() > before);
            Assert.Contains("(4 items)", Run("type Search"));
            Run("back", "tap Phone book", "wait");
            // In the offline list the same search filters locally, and the request count stays
            // fixed.
            before = Requests();
            var desk = Run("type Search desk");
            Assert.Contains("(1 items)", desk);
            Assert.Contains("Help desk", desk);
            Assert.Contains("(4 items)", Run("type Search"));
            Assert.Equal(before, Requests());
        }

        [Fact]
        public void TabsShowTheirRows()
        {
            Assert.Contains("Button \"All\"", Open("Tasks"));
            // Each tab reloads the list with its own rows, and All restores the full four.
            var open = List(Run("tap Open", "wait"));
            Assert.Contains("Write report", open);
            Assert.DoesNotContain("Buy milk", open);
            var done = List(Run("tap Done", "wait"));
            Assert.Contains("Buy milk", done);
            Assert.DoesNotContain("Write report", done);
            Assert.Contains("(4 items)", Run("tap All", "wait"));
        }

        [Fact]
        public void FiltersDrawerSendsSelectMultiAndDateAndShowsTheServersRowsAndCountThenResets()
        {
            Open("Tasks");
            // Label[19] is the drawer's date field, and picking today's date must be accepted and
            // shown as dd.MM.yyyy.
            var today = Run("tap filter.png", "tap Label[19]", "pick DatePicker " + DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.Contains("Label \"" + DateTime.Today.ToString("dd.MM.yyyy") + "\"", today);   // the picker's own date can be chosen
            var drawer = Run("tap filter.png", "tap Still open", "tap Work", "tap Home");   // opened again: nothing chosen
            // After the multi-choice taps, exactly two check marks are shown.
            Assert.Equal(2, Regex.Matches(drawer, "check_mark.png").Count);
            Assert.Contains("Label \"15.06.2024\"", Run("tap Label[19]", "pick DatePicker 2024-06-15"));   // the date field under "Due from"
            var filtered = Run("tap Показать", "wait");
            // With the filters applied, the counter badge reads 3 and the server returns a single
            // row.
            Assert.Contains("Label#filterNumberControl \"3\"", filtered);
            Assert.Contains("(1 items)", filtered);
            Assert.Contains("Archive 2023", List(filtered));
            // Resetting and showing again restores all rows and removes the badge.
            var all = Run("tap filter.png", "tap Сбросить", "tap Показать", "wait");
            Assert.Contains("(4 items)", all);
            Assert.DoesNotContain("filterNumberControl \"", all);
            // a filter set that the server gives through @filter_action
            var team = Run("back", "tap Team", "wait", "tap filter.png", "tap Developers", "tap Показать", "wait");
            Assert.Contains("(1 items)", team);
            Assert.Contains("Oleg Sidorov", team);
        }

        [Fact]
        public void ADrawerLeftOpenOnAnotherListDoesNotOpenThisOneWhenThePhoneTurns()
        {
            Open("Tasks");
            // ImageButton[5] is the fourth row's arrow; its card opens the second list with an
            // alert. Its filter drawer is opened and then left by going back twice to the first
            // list.
            Run("tap ImageButton[5]", "tap Team", "wait", "tap OK", "tap filter.png", "back", "back");   // Team's drawer open when it closed
            // Laying out the page at 800×400 and then 400×800 turns the phone to landscape and
            // back. The dump is taken while the phone is turned.
            host.Invoke(() => Application.Current.MainPage.Layout(new Rectangle(0, 0, 800, 400)));
            var turned = Run("wait");
            host.Invoke(() => Application.Current.MainPage.Layout(new Rectangle(0, 0, 400, 800)));
            Assert.StartsWith("== CollectionPage \"Tasks\"", turned);
            // The first list must show no drawer backdrop after the turn.
            Assert.DoesNotContain("Backdrop", turned);
        }

        [Fact]
        public void ConfirmActionReloadChangesTheRowNoDoesNothingAndARefusalShowsTheError()
        {
            Open("Tasks");
            Assert.Contains("-- alert \"" + Language.Question + "\": Mark the task done?", Run("tap Button[5]"));   // the second row's Finish
            // Answering No keeps the row unchanged.
            Assert.Matches("Fix the printer\"\\s+Label \"Late\"", Run("tap " + Language.No, "wait"));
            Run("tap Button[5]", "tap " + Language.Yes, "wait");
            // The extra wait lets the reload finish; the row then shows its new status and the
            // alert appears once.
            var done = Run("wait");
            Assert.Matches("Fix the printer\"\\s+Label \"Done\"", done);
            Assert.Contains("-- alert \"" + Language.Info + "\": Task finished", done);   // RELOAD;ALERT=...: the rest runs once
            Assert.DoesNotContain("-- alert", Run("tap " + Language.OK));
            // Button[7] is the fourth row's action button. The server refuses it, so its error is
            // shown and the row keeps its status.
            var refused = Run("tap Button[7]", "tap " + Language.Yes, "wait");
            Assert.Contains("[21] The task is locked", refused);
            Assert.Matches("Archive 2023\"\\s+Label \"Open\"", refused);
        }

        [Fact]
        public void OpenCardByValueSyncFormActionAndOpenDocContinuingTheChain()
        {
            Open("Team");
            var boss = Run("tap Button[6]");   // Ivan's "Boss": OPENCARDBYVALUE=person,id,m1
            Assert.StartsWith("== CollectionDetailPage", boss);
            Assert.Contains("Label \"Maria Lopez\"", boss);
            // Opens the third row's card, edits its title and first checkbox, then saves.
            Run("back", "back", "tap Tasks", "wait", "tap ImageButton[4]", "type Entry Buy milk and bread", "tap CheckBox[1]");
            var saved = List(Run("tap Save", "wait"));   // SYNCFORM;ACTION=task_save;RELOAD
            Assert.Matches("Label \"Buy milk and bread\"\\s+Label \"Done\"\\s+Label \"\\+\"", saved);
            // The server log shows the action name, collection, row id and the fields sent.
            Assert.Contains("action task_save on c_tasks/t3: title,status,urgent,due", server.Log);
            // The row object is taken before the card is edited, and the later assertion reads the
            // saved list from this same object.
            var first = FirstRow();
            Run("tap ImageButton[2]", "tap CheckBox[3]", "tap Save", "wait");   // the card's list: Tables checked
            Assert.Contains("\"value\":true", first.GetValue("parts"));      // SYNCFORM puts the edited list in data_json
            Run("tap ImageButton[2]", "tap CheckBox[3]", "tap Save", "wait");   // as it was, for the other tests
            var doc = Run("tap ImageButton[2]", "tap Manual", "wait");   // OPENDOC=d_manual;ALERT=...
            Assert.StartsWith("== ItemDetailPage \"Quick start\"", doc);
            Assert.Contains("-- alert \"" + Language.Info + "\": Back from the manual", Run("back"));
        }

        [Fact]
        public void CardTemplateCommandSenderTogglesAnImageAndAVisiblePart()
        {
            Open("Team");
            var card = Run("tap Card");
            Assert.DoesNotContain("Label \"100-200\"", card);
            // Each tap on the star swaps its image, and each tap on More shows or hides the
            // details block.
            Assert.Contains("Image#star star_on.png", Run("tap star"));
            Assert.Contains("Image#star star_off.png", Run("tap star"));
            Assert.Matches("StackLayout#details\\s+Label \"100-200\"", Run("tap More"));
            Assert.DoesNotContain("Label \"100-200\"", Run("tap More"));
            Assert.Contains("Label#noteLabel \"Marked\"", Run("tap Mark"));   // setColor + setField
            Assert.DoesNotContain("Works since 2019", Run("tap Fold"));         // accordion + animation
            // Opening a tel: link is reported in the dump as "-- opened".
            Assert.Contains("-- opened: tel:100-200", Run("tap More", "tap Call"));
            // Close returns to the list once its alert is confirmed.
            Assert.StartsWith("== CollectionPage \"Team\"", Run("tap Close", "tap OK"));
        }

        [Fact]
        public void OpenDocWithInitialCommandsKeepsTheItemsParametersAndOtherCommands()
        {
            Open("Tasks");
            var team = Run("tap ImageButton[5]", "tap Team", "wait");   // OPENDOC=c_team,INITIALCOMMANDS=ALERT=Team loaded
            Assert.Contains("-- alert \"" + Language.Info + "\": Team loaded", team);
            // A search typed in the list opened this way is still sent to the server.
            Assert.Contains("(1 items)", Run("tap OK", "type Search Oleg", "wait"));   // cparams kept: the search is sent
            // Three backs return to the Lists folder before the third row's card is opened.
            Run("back", "back", "back", "tap Tasks", "wait", "tap ImageButton[3]");
            Assert.Contains("Hello, Anna Petrova", Run("tap Help page", "wait"));     // a row field as a web page
            Assert.Contains("Back from help", Run("back"));
            Assert.StartsWith("== CollectionCardPage \"Team\"", Run("tap OK", "back", "tap ImageButton[4]", "tap Team card", "wait"));   // OPENDETAIL
        }

        [Fact]
        public void FiltersGivenByACommandReplaceTheOnesGivenBefore()
        {
            Open("Tasks");
            var first = FirstRow();
            // %3D decodes to '=', so the command opens the collection with the preset filter
            // who=Anna. The first row serves as the command's context.
            host.Invoke(() => CollectionTools.ProcessCommand("OPENDOC=c_tasks,filters%3Dwho%3DAnna", first));   // as a row's command would
            Run("wait");
            // Dismissing the drawer through the backdrop and reopening it keeps the preset value
            // in the entry.
            Assert.Contains("Entry \"Anna\"", Run("tap filter.png", "tap Backdrop", "tap filter.png"));   // the preset stays until the user applies his own
            // Choosing Home, clearing the entry and applying replaces the preset, so the row it
            // hid comes back.
            Assert.Contains("Fix the printer", List(Run("tap Home", "type Entry", "tap Показать", "wait")));
            // A reload that carries its own filters takes the place of those the user set.
            host.Invoke(() => CollectionTools.ProcessCommand("RELOAD=filters%3Dstatus%3Dopen", first));   // the user's filters go with the reload
            var open = List(Run("wait"));
            // Only the two open rows remain, and the drawer keeps no earlier choice.
            Assert.Contains("(2 items)", open);
            Assert.DoesNotContain("Fix the printer", open);
            Assert.DoesNotContain("check_mark.png", Run("tap filter.png"));   // nor does the drawer keep them
        }

        [Fact]
        public void FilterDialogsReturnWhatWasChosen()
        {
            // One column of each filter kind the dialog handles: select, multi and date.
            var filters = new List<CollectionColumn> {
                new CollectionColumn { Id = "status", Title = "Status", Type = CollectionType.Select, Entries = new List<KeyValuePair<string, string>> { new("open", "Open"), new("done", "Done") } },
                new CollectionColumn { Id = "tags", Title = "Tags", Type = CollectionType.Multi, Entries = new List<KeyValuePair<string, string>> { new("work", "Work"), new("home", "Home"), new("shop", "Shop") } },
                new CollectionColumn { Id = "due", Title = "Due", Type = CollectionType.Date },
            };
            Dictionary<string, string> result = null;
            host.Invoke(() =>
            {
                // The initial values use the key=title form for the multi column. Changed hands
                // back the chosen values, and the dialog is pushed modally on the UI thread.
                var dialog = new CollectionFilterDialog(filters, new Dictionary<string, string> { ["tags"] = "shop=Shop" }, "Filters");
                dialog.Changed += v => result = v;
                Application.Current.MainPage.Navigation.PushModalAsync(dialog);
            });
            // Picking Done for the select leaves the multi entry showing its initial Shop.
            Assert.Contains("Entry \"Shop\"", Run("pick Picker Done"));
            // Typing in the multi entry opens a modal choice page titled Language.Select followed
            // by the column title.
            var multi = Run("type Entry[1] x");
            Assert.Contains("(modal)", multi);
            Assert.Contains("Label \"" + Language.Select + " Tags\"", multi);
            // Tapping Work chooses it and tapping the already chosen Shop clears it, so the result
            // holds Work alone.
            Run("tap Work", "tap Shop");
            UserSteps.TapThenBack(host, Language.Yes);
            Assert.Contains("Entry \"Work\"", Run("wait"));
            // Typing in the date entry opens the date picker, and today's date must be accepted.
            Assert.Contains("Entry \"" + DateTime.Today.ToString("dd.MM.yyyy") + "\"", Run("type Entry[2] x", "pick DatePicker " + DateTime.Today.ToString("yyyy-MM-dd")));
            // A second pick, then Yes, confirms the dialog and raises Changed.
            Run("type Entry[2] x", "pick DatePicker 2024-06-15", "tap " + Language.Yes);
            // The select returns its key, the multi returns key=title pairs, and the date returns
            // dd.MM.yyyy.
            Assert.Equal("done", result["status"]);
            Assert.Equal("work=Work", result["tags"]);
            Assert.Equal("15.06.2024", result["due"]);
        }

        // ---- rules the jobs rest on ----

        [Fact]
        public void ACollectionReplyWithoutColumnsIsAParseErrorAndActionResultsAreRead()
        {
            // A reply without columns returns an error text naming the failed step. A valid reply
            // returns null and fills c, and a boolean cell reads back as "True".
            Assert.StartsWith("JSON parse error: Step [getting property: columns]", CollectionTools.ParseCollectionJSON("x", "{\"data\":[]}", false, out var c, out _));
            Assert.Null(CollectionTools.ParseCollectionJSON("x", "{\"columns\":[{\"data\":\"a\",\"type\":\"multi\",\"entries\":[{\"value\":\"k\",\"title\":\"K\"}]}],\"data\":[{\"a\":true}]}", true, out c, out _));
            Assert.Equal(CollectionType.Multi, c.Columns[0].Type);
            Assert.Equal("True", c.Data[0].GetValue("a"));
            // host.Await runs the asynchronous call. With no row given, the reply's status is "0".
            var ok = host.Await(() => CollectionTools.ExecuteActionResult("task_set", null));
            Assert.Equal("0", ok["status"]);   // no row: the server refuses
        }
    }
}
