/*
 * Drives the app host through the Forms folder as a logged-in user, then checks both the screen
 * text and what the shared server stored. Each test builds its own Host over a temporary
 * directory. The constructor seeds that directory with a text file and an image file, which the
 * "file" steps hand to the file picker. Stored reads the server's submission list with basic
 * authentication. Tests compare its count before and after a send to tell whether anything reached
 * the server, since earlier tests in the class leave their submissions behind. Dispose resets the
 * static permission answer that one test sets to Denied, then removes the directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PriteTro.Example;
using PriteTro.Resources;
using Xunit;
using static PriteTro.Tests.UserSteps;

namespace PriteTro.Tests
{
    // Issue 7 through the host as a user: action forms, their fields and files, the catalog dialog, the template form.
    public class FormTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// One fixture is shared by every test in the class, so submissions accumulate and
        /// assertions are made relative to a count taken beforehand.
        /// </summary>
        readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory. The "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pritetro-forms-" + Guid.NewGuid().ToString("N"));
        readonly string notes, photo;

        public FormTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(dir);
            // File.WriteAllText writes UTF-8 without a BOM, so "hello\nworld\n" is 5+1+5+1 = 12
            // bytes. This is the size the send test expects the server to report.
            File.WriteAllText(notes = Path.Combine(dir, "notes.txt"), "hello\nworld\n");
            // The image bytes come from the inline Base64 text. Their size is not computed here;
            // the send test asserts the value the server reports.
            File.WriteAllBytes(photo = Path.Combine(dir, "dot.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGMQTT0AAAHNATvfECYpAAAAAElFTkSuQmCC"));
        }

        public void Dispose()
        {
            // Permissions.Answer is static and outlives this instance, so a Denied answer set by
            // the picking test would carry into later tests unless it is put back to Granted.
            Xamarin.Essentials.Permissions.Answer = Xamarin.Essentials.PermissionStatus.Granted;
            // Cleanup failures are swallowed so that a file still held open does not fail an
            // otherwise passing test.
            try { Directory.Delete(dir, true); } catch { }
        }

        // logs in as anna and opens the form item from the Forms folder
        string Open(Host host, string item)
        {
            // Login returns the screen after logging in, and the welcome pages it leads to are
            // closed with close_gray before the folder is opened.
            Login(host, server.Url);
            // The final "wait" lets the form finish loading from the server before its screen text
            // is returned.
            return Run(host, "tap close_gray", "tap Forms", "tap " + item, "wait");
        }

        // what the server stored for anna
        JsonArray Stored()
        {
            using var http = new HttpClient();
            // The Basic scheme takes "user:password" encoded as UTF-8 and then Base64, here for
            // the same test account the host logs in with.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:anna123")));
            // The call blocks on .Result because the tests are synchronous. Last() on the array is
            // taken as the newest submission.
            return JsonNode.Parse(http.GetStringAsync(server.Url + "mobileservice/forms/submissions").Result).AsArray();
        }

        [Fact]
        public void AFormItemOpensWithTitleMessageAndEachFieldWithItsServerValue()
        {
            using var host = new Host(dir);
            var form = Open(host, "Leave request");
            Assert.StartsWith("== ActionFormPage \"Leave request\"", form);
            Assert.Contains("Hello, Anna Petrova. Fill in the request for HR.", form);
            // Each line is matched as a substring of the rendered screen, so this checks presence
            // only, not the order of the fields.
            foreach (var line in new[] { "Label \"Subject *\"", "Entry \"\"", "Label \"Days *\"", "Entry \"5\"", "Entry \"12.5\"", "Editor \"Back on Monday\"",
                "Picker \"Vacation\"", "CheckBox [x]", "Label \"Paid leave\"", "DatePicker 2024-06-03", "Label \"Attachment *\"", "Label \"Photo\"",
                "Label \"Destination\"", "Entry \"Bern\"", "Button \"Send\"", "Button \"Close\"" })
                Assert.Contains(line, form);
        }

        [Fact]
        public void FilledInFieldsFilesAndACatalogEntryAreStoredExactlyAndTheAnswerIsShown()
        {
            using var host = new Host(dir);
            Open(host, "Leave request");
            // Entry[2] and Entry[3] are the numeric fields and Entry[4] and Entry[5] are the file
            // fields. The file steps answer the picks those taps start; as the empty-field test
            // shows, an answer may also be given before its tap.
            Run(host, "type Entry[2] 3", "type Entry[3] 20.75", "type Editor Back on Tuesday", "pick Picker Sick leave", "pick CheckBox false",
                "pick DatePicker 2024-07-01", "tap Entry[4]", "file " + notes, "file " + photo, "tap Entry[5]");
            // Entry[6] is the catalog field; tapping it opens the selection dialog, whose first
            // page is awaited.
            var dialog = Run(host, "tap Entry[6]", "wait");
            Assert.StartsWith("== ActionFormDbSelectDialog", dialog);
            // Only the first page of 50 rows is loaded, and Zurich lies beyond it, so its absence
            // shows that paging is in effect.
            Assert.Contains("(50 items)", dialog);
            Assert.DoesNotContain("Zurich", dialog);
            int ui = 0, offThread = 0;   // the bound list and its threshold change on the UI thread only
            // Invoke runs the lambda on the host's UI thread, so ui records that thread's id. The
            // two handlers then count every property or collection change raised from any other
            // thread.
            host.Invoke(() =>
            {
                ui = Environment.CurrentManagedThreadId;
                var catalog = (ActionForm.Views.ActionFormDbSelectDialog)Screen.TopPage(out _);
                catalog.PropertyChanged += (s, e) => offThread += Environment.CurrentManagedThreadId == ui ? 0 : 1;
                catalog.Source.CollectionChanged += (s, e) => offThread += Environment.CurrentManagedThreadId == ui ? 0 : 1;
            });
            Assert.Contains("Label \"Zurich\"", Run(host, "scroll ActionFormCollection", "wait"));   // the next page
            // Searching replaces the list with matching rows; three rows match "ber", and Zurich
            // from the earlier page must be gone.
            var found = Run(host, "type SearchBar ber", "wait");
            Assert.Contains("(3 items)", found);
            Assert.DoesNotContain("Zurich", found);
            // No change was raised off the UI thread during the page load or the search.
            Assert.Equal(0, offThread);
            Run(host, "tap Berlin");
            // The choice of Berlin is confirmed with the Yes answer before returning to the form.
            TapThenBack(host, Language.Yes);
            var form = Run(host, "wait");
            Assert.Contains("Entry \"Berlin\"", form);
            Assert.Contains("Entry \"notes.txt\"", form);
            Assert.Contains("Entry \"dot.png\"", form);
            // The count is taken right before sending, because the expected request number and the
            // later Last() both depend on it.
            int before = Stored().Count;
            var answer = Run(host, "type Entry[1] Printer broken", "tap Send", "wait");   // Send right after typing
            Assert.StartsWith("== ActionFormPage \"Request saved\"", answer);
            // The expected number is one past the stored count, and the date comes back as the ISO
            // local time of the picked day.
            Assert.Contains($"Request #{before + 1} saved: Printer broken, sick, 3 days from 2024-07-01T00:00:00. Files: notes.txt (12 bytes), dot.png (69 bytes).", answer);

            var s = Stored().Last();
            // Numbers stay JSON numbers and the check box stays a boolean. "dept" is stored
            // although no field was typed for it. The catalog field is stored as "5" while the
            // form shows Berlin.
            Assert.Equal("{\"dept\":\"HR\",\"subject\":\"Printer broken\",\"days\":3,\"allowance\":20.75,\"comment\":\"Back on Tuesday\",\"kind\":\"sick\","
                + "\"paid\":false,\"from\":\"2024-07-01T00:00:00\",\"city\":\"5\"}", s["values"].ToJsonString());
            Assert.Equal("notes.txt", (string)s["files"]["attachment"]["name"]);
            Assert.Equal(12, (int)s["files"]["attachment"]["size"]);
            Assert.Equal("dot.png", (string)s["files"]["photo"]["name"]);
            // The answer page's Close button leads back to the Forms folder, not to the leave
            // request.
            Assert.StartsWith("== ItemsPage \"Forms\"", Run(host, "tap Close"));
        }

        [Fact]
        public void ACatalogPageThatFailedToLoadIsAskedForAgainOnTheNextScroll()
        {
            using var host = new Host(dir);
            int port;
            // A private server is used so that stopping it leaves the class fixture running; its
            // port is kept so a replacement can answer at the same address.
            using (var first = new ServerFixture(null))
            {
                port = new Uri(first.Url).Port;
                Login(host, first.Url);
                // The first catalog page loads while this server is alive.
                Assert.Contains("(50 items)", Run(host, "tap close_gray", "tap Forms", "tap Leave request", "wait", "tap Entry[6]", "wait"));
            }
            // After the using block the server is disposed, so the next page request fails with an
            // error alert.
            Assert.Contains("-- alert \"" + Language.Error + "\"", host.Run("scroll ActionFormCollection"));   // the server is gone
            // Listening on the same port means the address the app has stored reaches the new
            // server.
            using var again = new ServerFixture(null, port);
            // Scrolling again after dismissing the alert asks for the failed page once more, and
            // Zurich from that page appears.
            Assert.Contains("Label \"Zurich\"", Run(host, "tap OK", "scroll ActionFormCollection", "wait"));
        }

        [Fact]
        public void AnEmptyNonemptyFieldIsNamedAndNothingIsSent()
        {
            using var host = new Host(dir);
            Open(host, "Leave request");
            int before = Stored().Count;
            // The attachment is filled, so Subject is the only required field left empty and the
            // client refuses before sending.
            var screen = Run(host, "file " + notes, "tap Entry[4]", "tap Send", "wait");
            // ActionForm_EmptyField is a format string whose placeholder receives the field label
            // without its asterisk.
            Assert.Contains("-- alert \"" + Language.Error + "\": " + string.Format(Language.ActionForm_EmptyField, "Subject"), screen);
            Assert.StartsWith("== ActionFormPage \"Leave request\"", Run(host, "tap OK"));
            Assert.Equal(before, Stored().Count);
        }

        [Fact]
        public void CancelClosesTheFormAndTheTemplateFormsButtonsSendTheirFieldsValues()
        {
            using var host = new Host(dir);
            Open(host, "Leave request");
            Assert.StartsWith("== ItemsPage \"Forms\"", Run(host, "tap Close"));

            // The template form shows text built from server data and offers its own buttons
            // instead of Send.
            var card = Run(host, "tap Order to confirm", "wait");
            Assert.StartsWith("== ActionFormPage", card);
            Assert.Contains("Label \"Order A-17: 3 chairs, 1 table\"", card);
            Assert.Contains("Label \"Total: 420.00\"", card);
            Assert.DoesNotContain("Button \"Send\"", card);
            Assert.Contains("-- alert \"" + Language.Info + "\": Delivery on Friday", Run(host, "tap Details"));   // ALERT=… runs in the app
            int before = Stored().Count;
            var done = Run(host, "tap OK", "tap Confirm", "wait");                                               // ACTION=… goes to the server
            Assert.Contains($"Order A-17 confirmed (#{before + 1})", done);
            // "aux" carries the values bound to the pressed button, not a regular form submission.
            Assert.Equal("{\"order\":\"A-17\",\"confirmed\":\"1\"}", Stored().Last()["aux"].ToJsonString());
            Assert.StartsWith("== ItemsPage \"Forms\"", Run(host, "tap OK"));                                   // and CLOSE
        }

        [Fact]
        public void TheServerRejectsAMissingMandatoryFileTheClientDoesNotCheck()
        {
            using var host = new Host(dir);
            Open(host, "Leave request");
            int before = Stored().Count;
            // Subject is filled but no attachment is picked. The client sends anyway, and the
            // server answers with error 21 and stores nothing.
            var screen = Run(host, "type Entry[1] No file", "tap Send", "wait");
            Assert.Contains("[21] Attachment: a file is needed", screen);
            Assert.Equal(before, Stored().Count);
            Assert.StartsWith("== ActionFormPage \"Leave request\"", Run(host, "tap OK"));
        }

        [Fact]
        public void ACancelledPickLeavesTheFieldEmptyAndAFailedPickOrDeniedAccessIsShown()
        {
            using var host = new Host(dir);
            Open(host, "Leave request");
            // Tapping a file field starts a pick, shown as a pending line on the screen until it
            // is answered.
            Assert.Contains("-- picking a file", Run(host, "tap Entry[4]"));
            var screen = Run(host, "file cancel");
            Assert.DoesNotContain("-- picking a file", screen);
            // After a cancelled pick, the empty entry follows directly under its label in the
            // indented screen dump.
            Assert.Contains("Label \"Attachment *\"\n    Entry \"\"", screen);
            // The replaced pick handler fails every pick, and the exception message is shown
            // inside the field after the error word.
            Xamarin.Essentials.FilePicker.PickHandler = _ => Task.FromException<Xamarin.Essentials.FileResult>(new IOException("The file could not be read"));
            Assert.Contains($"Entry \"{Language.Error} The file could not be read\"", Run(host, "tap Entry[4]"));
            // With access denied, the attachment field shows the denial. The photo field instead
            // shows only the error word, with a separate label naming the photo access.
            Xamarin.Essentials.Permissions.Answer = Xamarin.Essentials.PermissionStatus.Denied;
            Assert.Contains($"Entry \"{Language.Error} {Language.AccessDenied}\"", Run(host, "tap Entry[4]"));
            screen = Run(host, "tap Entry[5]");
            Assert.Contains($"Entry \"{Language.Error}\"", screen);
            Assert.Contains($"Label \"{Language.AccessDeniedFoto}\"", screen);
        }
    }
}
